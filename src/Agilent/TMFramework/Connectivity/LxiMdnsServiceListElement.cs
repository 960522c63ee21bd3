/*
 * A node of a singly linked list of service entries, laid out sequentially so native code can
 * share it by pointer.
 */
using System.Runtime.InteropServices;

namespace Agilent.TMFramework.Connectivity
{
    [StructLayout(LayoutKind.Sequential)]
    internal unsafe struct LxiMdnsServiceListElement
    {
        internal LxiMdnsServiceListElement* Next;
        internal int Fd;
        /// <summary>
        /// The name is an inline 64-byte buffer stored inside the struct itself.
        /// </summary>
        internal fixed sbyte Name[64];
        internal int Error;
        internal LxiMdnsServiceType ServiceType;
        internal _DNSServiceRef_t* ServiceRef;
    }
}
