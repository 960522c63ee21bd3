/*
 * Drives LxiMdnsAdaptor through an adapter leaving and coming back, using the ip tool to create
 * and delete a veth pair whose MAC matches s_mac, so the services registered with that MAC are
 * bound to it. The constructor builds the adapter and registers the host and services first, then
 * subscribes to the rename events and turns reregistration on. Dispose removes the adapter and
 * waits until the adaptor reports nothing registered.
 */
using System;
using System.Diagnostics;
using System.Threading;
using Xunit;

namespace Agilent.TMFramework.Connectivity.Tests
{
    /// <summary>
    /// Takes an adapter of its own (a veth pair, its address in the loopback range) away and back;
    /// needs root.
    /// </summary>
    public class LanConnectTests : IDisposable
    {
        /// <summary>
        /// Same bytes as the address given to ip link add, which is how RegisterLxiServices finds
        /// lxitest0.
        /// </summary>
        private static readonly byte[] s_mac = { 0x02, 0x4c, 0x58, 0x49, 0x00, 0x01 };
        private LxiMdnsHostNameChangedEventArgs m_hostNameChange;
        private LxiMdnsServiceNameChangedEventArgs m_serviceNameChange;

        private static void Ip(string arguments) {
            // UseShellExecute is false, so ip runs directly and its exit code can be read; any
            // nonzero code fails the test.
            using (Process ip = Process.Start(new ProcessStartInfo("ip", arguments) { UseShellExecute = false })) {
                ip.WaitForExit();
                Assert.Equal(0, ip.ExitCode);
            }
        }

        private static void AdapterBack() {
            Ip("link add lxitest0 address 02:4c:58:49:00:01 type veth peer name lxitest1");
            Ip("addr add 127.0.77.1/32 dev lxitest0");
            // The peer is brought up first, because a veth end only gets a carrier once both ends
            // are up.
            Ip("link set lxitest1 up");
            Ip("link set lxitest0 up");
        }

        private static void AdapterAway() {
            // Deleting one end of a veth pair also removes its peer, and the adaptor must withdraw
            // every service within ten seconds.
            Ip("link del lxitest0");
            Assert.True(SpinWait.SpinUntil(() => LxiMdnsAdaptor.RegisteredServices == LxiMdnsServiceType.None, 10000));
        }

        private void HostNameChanged(object sender, LxiMdnsHostNameChangedEventArgs args) { m_hostNameChange = args; }
        private void ServiceNameChanged(object sender, LxiMdnsServiceNameChangedEventArgs args) { m_serviceNameChange = args; }

        public LanConnectTests() {
            // Off while this test's adapter comes, so the last test's registrations stay away
            LxiMdnsAdaptor.EnableLanConnectReregister = false;
            AdapterBack();
            Assert.Equal(LxiMdnsError.NoError, LxiMdnsAdaptor.RegisterHostName(null, "lan-host", "127.0.77.1"));
            Assert.Equal(LxiMdnsError.NoError, LxiMdnsAdaptor.RegisterLxiServices(6, s_mac, LxiMdnsServiceType.Lxi, "lan-host", null,
                "Lan Instrument", "DMM", "34461A", "MY12345678", "1.0.0"));
            LxiMdnsAdaptor.LxiMdnsHostNameChanged += HostNameChanged;
            LxiMdnsAdaptor.LxiMdnsServiceNameChanged += ServiceNameChanged;
            LxiMdnsAdaptor.EnableLanConnectReregister = true;
        }

        public void Dispose() {
            LxiMdnsAdaptor.LxiMdnsHostNameChanged -= HostNameChanged;
            LxiMdnsAdaptor.LxiMdnsServiceNameChanged -= ServiceNameChanged;
            AdapterAway();
            LxiMdnsAdaptor.EnableLanConnectReregister = true;
        }

        [Fact]
        public void ComingBackRegistersAgainAndReportsRenames() {
            IntPtr rivalHost, rivalService;
            AdapterAway();
            Assert.Equal(LxiMdnsError.NoError, Rival.ClaimHostName("lan-host", out rivalHost));
            Assert.Equal(LxiMdnsError.NoError, Rival.ClaimServiceName("Lan Instrument", "_lxi._tcp", out rivalService));
            AdapterBack();
            // Only the service rename is waited for; the host-name change is read without a wait,
            // so the test relies on it arriving first.
            Assert.True(SpinWait.SpinUntil(() => m_serviceNameChange != null, 10000));
            // The rival now holds both names, so reregistration claims "-2" for the host and "
            // (2)" for the service, and the events carry the old and new names.
            Assert.Equal("lan-host-2", m_hostNameChange.NewHostName);
            Assert.Equal("lan-host", m_hostNameChange.OldHostName);
            Assert.Equal("Lan Instrument (2)", m_serviceNameChange.NewServiceName);
            Assert.Equal("Lan Instrument", m_serviceNameChange.OldServiceName);
            Assert.Equal(LxiMdnsServiceType.Lxi, LxiMdnsAdaptor.RegisteredServices);
            Rival.DNSServiceRefDeallocate(rivalHost);
            Rival.DNSServiceRefDeallocate(rivalService);
        }

        [Fact]
        public void WithReregisterOffNothingIsRegisteredAgain() {
            IntPtr rivalHost;
            LxiMdnsAdaptor.EnableLanConnectReregister = false;
            AdapterAway();
            AdapterBack();
            // Nothing can be waited for when nothing is supposed to happen, so the test lets a
            // fixed three seconds pass before it checks.
            Thread.Sleep(3000);
            Assert.Equal(LxiMdnsServiceType.None, LxiMdnsAdaptor.RegisteredServices);
            // The host name was released when the adapter went away and has not been claimed
            // again.
            Assert.Equal(LxiMdnsError.NoError, Rival.ClaimHostName("lan-host", out rivalHost));
            Rival.DNSServiceRefDeallocate(rivalHost);
            // Registered again by hand, so Dispose waits until the adapter's deletion is handled and
            // it releases nothing of the next test's
            Assert.Equal(LxiMdnsError.NoError, LxiMdnsAdaptor.RegisterLxiServices(6, s_mac, LxiMdnsServiceType.Lxi, "lan-host", null,
                "Lan Instrument", "DMM", "34461A", "MY12345678", "1.0.0"));
        }
    }
}
