/*
 * Checks the service side of LxiMdnsAdaptor: default service names, advertising several types
 * under one name, renaming on a conflict, a MAC that matches no adapter, and the background job
 * with its cancel. As in the host-name tests, the constructor routes RegisterLxiServicesComplete
 * into m_completed and m_done, and Dispose waits for the worker to go idle. Register advertises on
 * the first up adapter that Rival.AdapterMac finds.
 */
using System;
using System.Diagnostics;
using System.Threading;
using Xunit;

namespace Agilent.TMFramework.Connectivity.Tests
{
    public class ServiceTests : IDisposable
    {
        /// <summary>
        /// ScpiRawControl is left out because it does not appear among the registered services,
        /// even when it is requested.
        /// </summary>
        private const LxiMdnsServiceType AllTypes = LxiMdnsServiceType.Lxi | LxiMdnsServiceType.Http | LxiMdnsServiceType.ScpiRaw |
            LxiMdnsServiceType.ScpiTelnet | LxiMdnsServiceType.Vxi11;
        private readonly byte[] m_mac = Rival.AdapterMac();
        private RegisterLxiServicesCompleteEventArgs m_completed;
        private readonly ManualResetEventSlim m_done = new ManualResetEventSlim();

        public ServiceTests() {
            LxiMdnsAdaptor.RegisterLxiServicesComplete = (sender, args) => { m_completed = args; m_done.Set(); };
        }

        public void Dispose() {
            LxiMdnsAdaptor.RegisterLxiServicesComplete = null;
            // The worker clears its busy flag just after the event
            SpinWait.SpinUntil(() => !LxiMdnsAdaptor.RegisterLxiServicesIsBusy, 5000);
        }

        private LxiMdnsError Register(LxiMdnsServiceType serviceTypes, string serviceName) {
            return (LxiMdnsAdaptor.RegisterLxiServices((uint)m_mac.Length, m_mac, serviceTypes, "svc-host", null, serviceName,
                "DMM", "34461A", "MY12345678", "1.0.0"));
        }

        [Fact]
        public void DefaultServiceNameKeepsTheLastDigitsOfTheSerial() {
            Assert.Equal("Agilent 34461A DMM - MY12345678", LxiMdnsAdaptor.BuildLxiDefaultServiceName("DMM", "34461A", "MY12345678"));
            // A serial of 47 characters keeps only its last 42 characters in the name.
            Assert.Equal("Agilent 34461A DMM - " + new string('9', 42),
                LxiMdnsAdaptor.BuildLxiDefaultServiceName("DMM", "34461A", "12345" + new string('9', 42)));
        }

        [Fact]
        public void RegisterLxiServicesAdvertisesEveryTypeUnderOneName() {
            IntPtr rival;
            Assert.Equal(LxiMdnsError.NoError, Register(AllTypes | LxiMdnsServiceType.ScpiRawControl, "Advertised Instrument"));
            Assert.Equal("Advertised Instrument", LxiMdnsAdaptor.ResolvedServiceName);
            Assert.Equal(AllTypes, LxiMdnsAdaptor.RegisteredServices);
            // The completion event fires for the synchronous call too, and reports the same mask.
            Assert.Equal(AllTypes, m_completed.RegisteredServices);
            // The conflict on the telnet type shows that the one name is held for each advertised
            // type.
            Assert.Equal(LxiMdnsError.NameConflict, Rival.ClaimServiceName("Advertised Instrument", "_scpi-telnet._tcp", out rival));
            Rival.DNSServiceRefDeallocate(rival);
        }

        [Fact]
        public void ServiceNameHeldByAnotherHostIsRenamed() {
            IntPtr rival;
            Assert.Equal(LxiMdnsError.NoError, Rival.ClaimServiceName("Taken Instrument", "_vxi-11._tcp", out rival));
            Assert.Equal(LxiMdnsError.NoError, Register(LxiMdnsServiceType.Lxi | LxiMdnsServiceType.Vxi11, "Taken Instrument"));
            // A rival holding the name on the Vxi11 type alone is enough to rename the service for
            // every type.
            Assert.Equal("Taken Instrument (2)", LxiMdnsAdaptor.ResolvedServiceName);
            Assert.Equal(LxiMdnsServiceType.Lxi | LxiMdnsServiceType.Vxi11, LxiMdnsAdaptor.RegisteredServices);
            Rival.DNSServiceRefDeallocate(rival);
        }

        [Fact]
        public void NoAdapterWithTheMacGivesBadInterfaceIndex() {
            byte[] mac = { 0xfe, 0xfe, 0xfe, 0xfe, 0xfe, 0xfe };
            // The MAC is matched against the adapters, and no other adapter has this address.
            Assert.Equal(LxiMdnsError.BadInterfaceIndex, LxiMdnsAdaptor.RegisterLxiServices(6, mac, AllTypes, "svc-host", null,
                "No Adapter", "DMM", "34461A", "MY12345678", "1.0.0"));
        }

        [Fact]
        public void RegisterLxiServicesAsyncAdvertisesInTheBackground() {
            Assert.Equal(LxiMdnsError.NoError, LxiMdnsAdaptor.RegisterLxiServicesAsync((uint)m_mac.Length, m_mac, AllTypes, "svc-host",
                null, "Background Instrument", "DMM", "34461A", "MY12345678", "1.0.0"));
            Assert.True(LxiMdnsAdaptor.RegisterLxiServicesIsBusy);
            // While the job runs, a synchronous registration is refused rather than made to wait.
            Assert.Equal(LxiMdnsError.Refused, Register(AllTypes, "Other Instrument"));
            Assert.True(m_done.Wait(10000));
            Assert.Equal(LxiMdnsError.NoError, m_completed.RegisterError);
            Assert.Equal("Background Instrument", m_completed.ServiceName);
            Assert.Equal(AllTypes, m_completed.RegisteredServices);
        }

        [Fact]
        public void CancelEndsTheServicesJobEarlyAndReleasesThem() {
            IntPtr rival;
            Stopwatch watch = Stopwatch.StartNew();
            Assert.Equal(LxiMdnsError.NoError, LxiMdnsAdaptor.RegisterLxiServicesAsync((uint)m_mac.Length, m_mac, AllTypes, "svc-host",
                null, "Cancelled Instrument", "DMM", "34461A", "MY12345678", "1.0.0"));
            // Gives the job time to get under way, so the cancel stops a registration that is
            // already in progress.
            Thread.Sleep(300);
            Assert.Equal(LxiMdnsError.NoError, LxiMdnsAdaptor.RegisterLxiServicesAsyncCancel());
            // The cancel must not wait for the job to finish: start, pause and cancel together
            // stay within one second.
            Assert.InRange(watch.ElapsedMilliseconds, 0, 1000);
            // BadState is already set when the cancel returns.
            Assert.Equal(LxiMdnsError.BadState, m_completed.RegisterError);
            Assert.Equal(LxiMdnsServiceType.None, LxiMdnsAdaptor.RegisteredServices);
            // The cancelled job released its name, so the rival's claim succeeds.
            Assert.Equal(LxiMdnsError.NoError, Rival.ClaimServiceName("Cancelled Instrument", "_lxi._tcp", out rival));
            Rival.DNSServiceRefDeallocate(rival);
        }
    }
}
