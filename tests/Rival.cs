/*
 * Registers names through its own connections to the same responder library the adaptor uses, so
 * the adaptor sees them as held by another host, and returns the responder's answer as an
 * LxiMdnsError. Each claim blocks in DNSServiceProcessResult until the reply callback has stored
 * its code in s_error. The caller owns the returned ref and must deallocate it to release the
 * name. Every test class drives the static LxiMdnsAdaptor and this one responder, so the assembly
 * attribute runs the tests one at a time.
 */
using System;
using System.Linq;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Agilent.TMFramework.Connectivity.Tests
{
    /// <summary>
    /// "Another host" on the stand-in LAN of stubs/: what it registers through its own refs, the
    /// library sees as held by someone else.
    /// </summary>
    internal static class Rival
    {
        [DllImport("libdnssdstub.so")]
        private static extern int DNSServiceCreateConnection(out IntPtr sdRef);
        [DllImport("libdnssdstub.so")]
        private static extern int DNSServiceRegisterRecord(IntPtr sdRef, out IntPtr recordRef, uint flags, uint interfaceIndex, string fullname,
            ushort rrtype, ushort rrclass, ushort rdlen, byte[] rdata, uint ttl, RecordReply callBack, IntPtr context);
        [DllImport("libdnssdstub.so")]
        private static extern int DNSServiceRegister(out IntPtr sdRef, uint flags, uint interfaceIndex, string name, string regtype, string domain,
            string host, ushort port, ushort txtLen, byte[] txtRecord, RegisterReply callBack, IntPtr context);
        [DllImport("libdnssdstub.so")]
        private static extern int DNSServiceProcessResult(IntPtr sdRef);
        [DllImport("libdnssdstub.so")]
        internal static extern void DNSServiceRefDeallocate(IntPtr sdRef);

        private delegate void RecordReply(IntPtr sdRef, IntPtr recordRef, uint flags, int errorCode, IntPtr context);
        private delegate void RegisterReply(IntPtr sdRef, uint flags, int errorCode, string name, string regtype, string domain, IntPtr context);
        /// <summary>
        /// Shared by both callbacks; it holds a valid answer only right after the
        /// DNSServiceProcessResult of the claim that set it.
        /// </summary>
        private static int s_error;
        /// <summary>
        /// Kept in static fields so the garbage collector keeps the delegates alive while native
        /// code holds pointers to them.
        /// </summary>
        private static readonly RecordReply s_recordReply = (sdRef, recordRef, flags, errorCode, context) => s_error = errorCode;
        private static readonly RegisterReply s_registerReply = (sdRef, flags, errorCode, name, regtype, domain, context) => s_error = errorCode;

        /// <summary>
        /// Asks for hostName.local. as a unique A record; returns the responder's answer and the ref
        /// to deallocate.
        /// </summary>
        internal static LxiMdnsError ClaimHostName(string hostName, out IntPtr connection) {
            IntPtr record;
            Assert.Equal(0, DNSServiceCreateConnection(out connection));
            Assert.Equal(0, DNSServiceRegisterRecord(connection, out record, 0x20, 0, hostName + ".local.", 1, 1, 4,
                new byte[] { 127, 0, 0, 9 }, 120, s_recordReply, IntPtr.Zero));
            // Runs the reply callback on this thread, so s_error is set by the time it returns.
            Assert.Equal(0, DNSServiceProcessResult(connection));
            return ((LxiMdnsError)s_error);
        }

        internal static LxiMdnsError ClaimServiceName(string serviceName, string regtype, out IntPtr service) {
            // Advertises port 80 with an empty TXT record on a fixed host; the tests expect a name
            // that is already held to come back as NameConflict.
            Assert.Equal(0, DNSServiceRegister(out service, 0x8, 0, serviceName, regtype, null, "rival.local.", 80, 0, new byte[0],
                s_registerReply, IntPtr.Zero));
            Assert.Equal(0, DNSServiceProcessResult(service));
            return ((LxiMdnsError)s_error);
        }

        /// <summary>
        /// The MAC of an adapter of this machine that is up.
        /// </summary>
        internal static byte[] AdapterMac() {
            // First throws if no adapter that is up has a physical address; adapters whose address
            // is empty or all zeros are skipped.
            return (NetworkInterface.GetAllNetworkInterfaces().First(nic => nic.OperationalStatus == OperationalStatus.Up &&
                nic.GetPhysicalAddress().GetAddressBytes().Any(b => b != 0)).GetPhysicalAddress().GetAddressBytes());
        }
    }
}
