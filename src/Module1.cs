/*
 * Static helpers work on unmanaged service list elements through raw pointers.
 * InitializeServiceListElement clears an element's link, handle, descriptor, error and type; the
 * accessors read or write one field each; and ReleaseServiceListElement frees an element's handle
 * and every element linked after it. Native callbacks get an element through their untyped context
 * pointer, which RegisterReply and RegisterRecordReply cast back to record a name or an error
 * code. The remaining declarations import native functions for service connections, socket
 * polling, interface and address tables, global memory, allocation and string copying.
 */
using System.Runtime.InteropServices;
using System.Security;
using Agilent.TMFramework.Connectivity;

internal unsafe class Module1
{
    /// <summary>
    /// Name is left as it was. Returning the same pointer lets a caller initialize an element in
    /// the same expression that supplies it.
    /// </summary>
    internal static unsafe LxiMdnsServiceListElement* InitializeServiceListElement(LxiMdnsServiceListElement* element)
    {
        element->Next = null;
        element->ServiceRef = null;
        element->Fd = 0;
        element->Error = 0;
        element->ServiceType = LxiMdnsServiceType.None;
        return element;
    }

    /// <summary>
    /// Frees this element's handle, then recursively releases and deletes each later element. For a
    /// chain A→B→C, B and C end up deleted but A stays allocated, because the caller keeps
    /// ownership of the element it passes in. Recursion depth grows with the chain length.
    /// </summary>
    internal static unsafe void ReleaseServiceListElement(LxiMdnsServiceListElement* element)
    {
        if (element->ServiceRef != null)
        {
            DNSServiceRefDeallocate(element->ServiceRef);
            // Nulling the handle after deallocation stops a second call on the same element from
            // deallocating it again.
            element->ServiceRef = null;
        }
        if (element->Next != null)
        {
            LxiMdnsServiceListElement* next = element->Next;
            // The successor is released before it is deleted, because its handle and its own
            // successors can only be reached through it.
            ReleaseServiceListElement(next);
            delete(next);
            // Clearing the link leaves the head as a standalone element, so releasing it again
            // touches no freed memory.
            element->Next = null;
        }
    }

    internal static unsafe LxiMdnsServiceListElement* GetNext(LxiMdnsServiceListElement* element)
    {
        return element->Next;
    }

    internal static unsafe void SetNext(LxiMdnsServiceListElement* element, LxiMdnsServiceListElement* service)
    {
        element->Next = service;
    }

    internal static unsafe int GetFd(LxiMdnsServiceListElement* element)
    {
        return element->Fd;
    }

    internal static unsafe void SetFd(LxiMdnsServiceListElement* element, int fd)
    {
        element->Fd = fd;
    }

    internal static unsafe sbyte* GetName(LxiMdnsServiceListElement* element)
    {
        return element->Name;
    }

    internal static unsafe void SetName(LxiMdnsServiceListElement* element, sbyte* name)
    {
        // A null pointer and an empty string both give an empty name. Otherwise strncpy copies at
        // most 64 bytes and pads the rest with zeros. A three-character name therefore fills bytes
        // 0–2 and zeroes bytes 3–63.
        if (name != null && *name != 0)
        {
            strncpy(element->Name, name, 64u);
        }
        else
        {
            element->Name[0] = 0;
        }
    }

    internal static unsafe int GetError(LxiMdnsServiceListElement* element)
    {
        return element->Error;
    }

    internal static unsafe void SetError(LxiMdnsServiceListElement* element, int error)
    {
        element->Error = error;
    }

    internal static unsafe LxiMdnsServiceType GetServiceType(LxiMdnsServiceListElement* element)
    {
        return element->ServiceType;
    }

    internal static unsafe void SetServiceType(LxiMdnsServiceListElement* element, LxiMdnsServiceType serviceType)
    {
        element->ServiceType = serviceType;
    }

    /// <summary>
    /// Service registration callback: the context carries the element that receives the registered
    /// service name; flags, errorCode, regtype and domain are not used.
    /// </summary>
    internal static unsafe void RegisterReply(_DNSServiceRef_t* sdRef, uint flags, int errorCode, sbyte* name, sbyte* regtype, sbyte* domain, void* context)
    {
        // A null context is ignored, so a reply with no element attached changes nothing.
        if (context != null)
        {
            SetName((LxiMdnsServiceListElement*)context, name);
        }
    }

    /// <summary>
    /// Unlike RegisterReply, this casts the context without a null check, so the context must point
    /// to a live element.
    /// </summary>
    internal static unsafe void RegisterRecordReply(_DNSServiceRef_t* sdRef, _DNSRecordRef_t* recordRef, uint flags, int errorCode, void* context)
    {
        ((LxiMdnsServiceListElement*)context)->Error = errorCode;
    }

    [SuppressUnmanagedCodeSecurity]
    [DllImport("KERNEL32.DLL", CallingConvention = CallingConvention.StdCall, SetLastError = true)]
    public static extern void Sleep(uint milliseconds);

    [SuppressUnmanagedCodeSecurity]
    [DllImport("Eromedmsvcdll64.dll", CallingConvention = CallingConvention.StdCall)]
    public static extern unsafe int DNSServiceCreateConnection(_DNSServiceRef_t** sdRef);

    [SuppressUnmanagedCodeSecurity]
    [DllImport("WS2_32.dll", CallingConvention = CallingConvention.StdCall, SetLastError = true)]
    public static extern unsafe uint inet_addr(sbyte* address);

    [SuppressUnmanagedCodeSecurity]
    [DllImport("IPHLPAPI.DLL", CallingConvention = CallingConvention.StdCall, SetLastError = true)]
    public static extern unsafe uint GetIfTable(_MIB_IFTABLE* ifTable, uint* size, int order);

    [SuppressUnmanagedCodeSecurity]
    [DllImport("KERNEL32.DLL", CallingConvention = CallingConvention.StdCall, SetLastError = true)]
    public static extern unsafe void* GlobalFree(void* memory);

    [SuppressUnmanagedCodeSecurity]
    [DllImport("IPHLPAPI.DLL", CallingConvention = CallingConvention.StdCall, SetLastError = true)]
    public static extern unsafe uint GetIpAddrTable(_MIB_IPADDRTABLE* ipAddrTable, uint* size, int order);

    [SuppressUnmanagedCodeSecurity]
    [DllImport("KERNEL32.DLL", CallingConvention = CallingConvention.StdCall, SetLastError = true)]
    public static extern unsafe void* GlobalAlloc(uint flags, uint bytes);

    [SuppressUnmanagedCodeSecurity]
    [DllImport("Eromedmsvcdll64.dll", CallingConvention = CallingConvention.StdCall)]
    public static extern unsafe int DNSServiceProcessResult(_DNSServiceRef_t* sdRef);

    [SuppressUnmanagedCodeSecurity]
    [DllImport("WS2_32.dll", CallingConvention = CallingConvention.StdCall, SetLastError = true)]
    public static extern unsafe int __WSAFDIsSet(uint fd, fd_set* set);

    [SuppressUnmanagedCodeSecurity]
    [DllImport("WS2_32.dll", CallingConvention = CallingConvention.StdCall, SetLastError = true)]
    public static extern unsafe int select(int nfds, fd_set* readfds, fd_set* writefds, fd_set* exceptfds, timeval* timeout);

    [SuppressUnmanagedCodeSecurity]
    [DllImport("Eromedmsvcdll64.dll", CallingConvention = CallingConvention.StdCall)]
    public static extern unsafe int DNSServiceRefSockFD(_DNSServiceRef_t* sdRef);

    [SuppressUnmanagedCodeSecurity]
    [DllImport("MSVCP140_CLR0400.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "??2@YAPAXI@Z", SetLastError = true)]
    public static extern unsafe void* @new(uint size);

    [SuppressUnmanagedCodeSecurity]
    [DllImport("MSVCP140_CLR0400.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "??3@YAXPAX@Z", SetLastError = true)]
    public static extern unsafe void delete(void* pointer);

    /// <summary>
    /// These are declared Cdecl, unlike the StdCall system imports, because for C runtime functions
    /// the caller cleans up the stack.
    /// </summary>
    [SuppressUnmanagedCodeSecurity]
    [DllImport("ucrtbase.dll", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    public static extern unsafe sbyte* strncpy(sbyte* destination, sbyte* source, uint count);

    [SuppressUnmanagedCodeSecurity]
    [DllImport("Eromedmsvcdll64.dll", CallingConvention = CallingConvention.StdCall)]
    public static extern unsafe void DNSServiceRefDeallocate(_DNSServiceRef_t* sdRef);
}
