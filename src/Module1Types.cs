using System.Runtime.InteropServices;

/// <summary>
/// The responder's opaque handles; only pointers to them are passed around.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 1)]
internal struct _DNSServiceRef_t { }

[StructLayout(LayoutKind.Sequential, Size = 1)]
internal struct _DNSRecordRef_t { }

/// <summary>
/// Winsock's layout: a count, then the sockets to wait on.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
internal unsafe struct fd_set
{
    internal uint fd_count;
    internal fixed uint fd_array[64];
}

[StructLayout(LayoutKind.Sequential)]
internal struct timeval
{
    internal int tv_sec;
    internal int tv_usec;
}

/// <summary>
/// Declared for Module1's IP Helper signatures only; adapters are looked up through
/// System.Net.NetworkInformation.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 1)]
internal struct _MIB_IFTABLE { }

[StructLayout(LayoutKind.Sequential, Size = 1)]
internal struct _MIB_IPADDRTABLE { }
