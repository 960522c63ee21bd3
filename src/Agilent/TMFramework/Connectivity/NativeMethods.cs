/*
 * Declares the DNS-SD entry points used to register a host record and services and to browse,
 * resolve and query, along with the delegate types their replies arrive through. These delegates
 * are passed straight into the calls, so the adaptor keeps them in static fields for as long as
 * the responder may call back.
 */
using System.Runtime.InteropServices;
using System.Security;

namespace Agilent.TMFramework.Connectivity
{
    /// <summary>
    /// The DNS-SD imports that Module1 does not declare, with the callback types the responder
    /// calls back through. Strings are passed as UTF-8/ANSI; the port is in network byte order.
    /// </summary>
    internal static unsafe class NativeMethods
    {
        /// <summary>
        /// Bit values for the flags argument. Add marks a browse reply as an appearance,
        /// NoAutoRename turns a name clash into an error, and Unique asks for a record no other
        /// host may hold.
        /// </summary>
        internal const uint kDNSServiceFlagsAdd = 0x2;
        internal const uint kDNSServiceFlagsNoAutoRename = 0x8;
        internal const uint kDNSServiceFlagsUnique = 0x20;
        /// <summary>
        /// Record type A and class IN, used together for IPv4 host records.
        /// </summary>
        internal const ushort kDNSServiceType_A = 1;
        internal const ushort kDNSServiceClass_IN = 1;

        /// <summary>
        /// Each callback type is StdCall so the function pointer marshalled from the delegate
        /// matches the native calling convention.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        internal delegate void DNSServiceRegisterRecordReply(_DNSServiceRef_t* sdRef, _DNSRecordRef_t* recordRef, uint flags, int errorCode, void* context);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        internal delegate void DNSServiceRegisterReply(_DNSServiceRef_t* sdRef, uint flags, int errorCode, sbyte* name, sbyte* regtype, sbyte* domain, void* context);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        internal delegate void DNSServiceBrowseReply(_DNSServiceRef_t* sdRef, uint flags, uint interfaceIndex, int errorCode, sbyte* serviceName, sbyte* regtype, sbyte* replyDomain, void* context);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        internal delegate void DNSServiceResolveReply(_DNSServiceRef_t* sdRef, uint flags, uint interfaceIndex, int errorCode, sbyte* fullname, sbyte* hosttarget,
            ushort port, ushort txtLen, byte* txtRecord, void* context);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        internal delegate void DNSServiceQueryRecordReply(_DNSServiceRef_t* sdRef, uint flags, uint interfaceIndex, int errorCode, sbyte* fullname, ushort rrtype,
            ushort rrclass, ushort rdlen, byte* rdata, uint ttl, void* context);

        /// <summary>
        /// SuppressUnmanagedCodeSecurity skips the security stack walk on each call. The string
        /// parameters are marshalled as ANSI, the DllImport default, and rdata points at rdlen
        /// bytes of record data.
        /// </summary>
        [SuppressUnmanagedCodeSecurity]
        [DllImport("Eromedmsvcdll64.dll", CallingConvention = CallingConvention.StdCall)]
        internal static extern int DNSServiceRegisterRecord(_DNSServiceRef_t* sdRef, _DNSRecordRef_t** recordRef, uint flags, uint interfaceIndex,
            string fullname, ushort rrtype, ushort rrclass, ushort rdlen, void* rdata, uint ttl, DNSServiceRegisterRecordReply callBack, void* context);

        /// <summary>
        /// txtRecord is passed as a pointer to the array's bytes for the duration of the call, and
        /// port must already be in network order.
        /// </summary>
        [SuppressUnmanagedCodeSecurity]
        [DllImport("Eromedmsvcdll64.dll", CallingConvention = CallingConvention.StdCall)]
        internal static extern int DNSServiceRegister(_DNSServiceRef_t** sdRef, uint flags, uint interfaceIndex, string name, string regtype,
            string domain, string host, ushort port, ushort txtLen, byte[] txtRecord, DNSServiceRegisterReply callBack, void* context);
    
        [SuppressUnmanagedCodeSecurity]
        [DllImport("Eromedmsvcdll64.dll", CallingConvention = CallingConvention.StdCall)]
        internal static extern int DNSServiceBrowse(_DNSServiceRef_t** sdRef, uint flags, uint interfaceIndex, string regtype, string domain,
            DNSServiceBrowseReply callBack, void* context);

        /// <summary>
        /// Name, type and domain are raw pointers so BrowseReply can pass on the strings it
        /// received without converting them.
        /// </summary>
        [SuppressUnmanagedCodeSecurity]
        [DllImport("Eromedmsvcdll64.dll", CallingConvention = CallingConvention.StdCall)]
        internal static extern int DNSServiceResolve(_DNSServiceRef_t** sdRef, uint flags, uint interfaceIndex, sbyte* name, sbyte* regtype,
            sbyte* domain, DNSServiceResolveReply callBack, void* context);

        /// <summary>
        /// fullname takes the host target from ResolveReply as a raw pointer, and the record asked
        /// for comes back through rdata and rdlen.
        /// </summary>
        [SuppressUnmanagedCodeSecurity]
        [DllImport("Eromedmsvcdll64.dll", CallingConvention = CallingConvention.StdCall)]
        internal static extern int DNSServiceQueryRecord(_DNSServiceRef_t** sdRef, uint flags, uint interfaceIndex, sbyte* fullname, ushort rrtype,
            ushort rrclass, DNSServiceQueryRecordReply callBack, void* context);
    }
}
