using System;
using System.Runtime.InteropServices;

namespace Agilent.TMFramework.Connectivity
{
    /// <summary>
    /// Native list node of a found service while it is being resolved. The static instance list
    /// of LxiMdnsAdaptor links the nodes through next.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal unsafe struct LxiMdnsServiceInstance
    {
        internal LxiMdnsServiceInstance* next;
        internal _DNSServiceRef_t* serviceRef;
        internal int socketDescriptor;
        internal uint interfaceIndex;
        /// <summary>
        /// GCHandle of the LxiMdnsService that the resolve and the address query fill in.
        /// </summary>
        internal IntPtr service;
    }
}
