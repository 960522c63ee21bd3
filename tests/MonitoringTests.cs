/*
 * Checks service browsing. The tests advertise services through LxiMdnsAdaptor under watched-host,
 * set the MAC and service mask with ConfigureServiceMonitoring, and collect LxiMdnsServiceChanged
 * events in a blocking queue. Adding the first handler starts a browse and removing the last one
 * stops it, so each test unsubscribes in a finally block and leaves no browse running for the next
 * test.
 */
using System.Collections.Concurrent;
using System.Linq;
using Xunit;

namespace Agilent.TMFramework.Connectivity.Tests
{
    public class MonitoringTests
    {
        /// <summary>
        /// The MAC of an adapter on this machine that is up, so monitoring and advertising work on
        /// a real interface.
        /// </summary>
        private readonly byte[] m_mac = Rival.AdapterMac();
        /// <summary>
        /// A thread-safe queue, because the events come from the adaptor's side while the test
        /// waits in Next.
        /// </summary>
        private readonly BlockingCollection<LxiMdnsServiceChangedEventArgs> m_heard = new BlockingCollection<LxiMdnsServiceChangedEventArgs>();

        public MonitoringTests() {
            // xUnit creates a new instance for each test, so the host name is registered again
            // before every test.
            Assert.Equal(LxiMdnsError.NoError, LxiMdnsAdaptor.RegisterHostName(null, "watched-host", "127.0.0.1"));
        }

        private void Heard(object sender, LxiMdnsServiceChangedEventArgs args) {
            m_heard.Add(args);
        }

        private void Advertise(LxiMdnsServiceType serviceTypes, string serviceName) {
            Assert.Equal(LxiMdnsError.NoError, LxiMdnsAdaptor.RegisterLxiServices((uint)m_mac.Length, m_mac, serviceTypes, "watched-host",
                null, serviceName, "DMM", "34461A", "MY12345678", "2.0.0"));
        }

        /// <summary>
        /// The next event heard for serviceName within three seconds, else null.
        /// </summary>
        private LxiMdnsServiceChangedEventArgs Next(string serviceName) {
            LxiMdnsServiceChangedEventArgs args;
            // Each TryTake waits up to three seconds, so the wait starts over after every event
            // for another service; those events are dropped.
            while (m_heard.TryTake(out args, 3000)) {
                if (args.Service.ServiceName == serviceName) {
                    return (args);
                }
            }
            return (null);
        }

        [Fact]
        public void WatchingReportsServicesThatComeAndGo() {
            Advertise(LxiMdnsServiceType.Http, "Watched Instrument");
            // Vxi11 is already in the mask before it is advertised, so the later switch to it is
            // heard too.
            LxiMdnsAdaptor.ConfigureServiceMonitoring((uint)m_mac.Length, m_mac, LxiMdnsServiceType.Http | LxiMdnsServiceType.Vxi11);
            LxiMdnsAdaptor.LxiMdnsServiceChanged += Heard;
            try {
                LxiMdnsServiceChangedEventArgs found = Next("Watched Instrument");
                Assert.True(found.Added);
                Assert.Equal(LxiMdnsServiceType.Http, found.Service.ServiceType);
                Assert.Equal((ushort)80, found.Service.Port);
                // The space in the instance name appears as \032, the decimal escape DNS-SD uses
                // in full names.
                Assert.Equal("Watched\\032Instrument._http._tcp.local.", found.Service.FullDnsName);
                Assert.Equal("local.", found.Service.Domain);
                Assert.Equal("watched-host.local.", found.Service.HostName);
                Assert.Equal("127.0.0.1", found.Service.HostIpAddress);
                Assert.Contains(found.Service.TxtFields, field => field.Name == "path" && field.Value == "/");
                // The value comes from the firmware argument that Advertise passes last.
                Assert.Contains(found.Service.TxtFields, field => field.Name == "FirmwareVersion" && field.Value == "2.0.0");

                // Advertising Vxi11 instead withdraws Http, then the new service arrives
                Advertise(LxiMdnsServiceType.Vxi11, "Watched Instrument");
                LxiMdnsServiceChangedEventArgs gone = Next("Watched Instrument");
                Assert.False(gone.Added);
                Assert.Equal(LxiMdnsServiceType.Http, gone.Service.ServiceType);
                found = Next("Watched Instrument");
                Assert.True(found.Added);
                // Port 111 here, against 80 for Http, shows that the port follows the service
                // type.
                Assert.Equal((ushort)111, found.Service.Port);
            } finally {
                LxiMdnsAdaptor.LxiMdnsServiceChanged -= Heard;
            }
        }

        [Fact]
        public void RemovingTheLastHandlerStopsBrowsing() {
            Advertise(LxiMdnsServiceType.ScpiRaw, "Stopped Instrument");
            LxiMdnsAdaptor.ConfigureServiceMonitoring((uint)m_mac.Length, m_mac, LxiMdnsServiceType.ScpiRaw);
            LxiMdnsAdaptor.LxiMdnsServiceChanged += Heard;
            Assert.NotNull(Next("Stopped Instrument"));
            LxiMdnsAdaptor.LxiMdnsServiceChanged -= Heard;
            Advertise(LxiMdnsServiceType.ScpiRaw, "Later Instrument");
            System.Threading.Thread.Sleep(500);
            // Nothing at all may be queued after unsubscribing, not even a late event for the
            // earlier service.
            Assert.Empty(m_heard);

            // A new first handler browses afresh, once: the stopped browse adds nothing
            LxiMdnsAdaptor.LxiMdnsServiceChanged += Heard;
            try {
                Assert.True(Next("Later Instrument").Added);
                // A second Added event within three seconds would mean the stopped browse is still
                // reporting.
                Assert.Null(Next("Later Instrument"));
            } finally {
                LxiMdnsAdaptor.LxiMdnsServiceChanged -= Heard;
            }
        }
    }
}
