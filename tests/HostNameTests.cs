/*
 * Checks the host-name side of LxiMdnsAdaptor: the default-name builder, synchronous and
 * background claims, renaming when Rival already holds a name, and cancelling. The constructor
 * routes RegisterHostNameComplete into m_completed and m_done, so a test reads the outcome of
 * either kind of call from those fields. Dispose unhooks the handler and waits up to five seconds
 * for the background worker to go idle, so the next test is not refused.
 */
using System;
using System.Threading;
using Xunit;

namespace Agilent.TMFramework.Connectivity.Tests
{
    public class HostNameTests : IDisposable
    {
        /// <summary>
        /// Set by the completion handler; the tests read it straight after a synchronous call or a
        /// cancel returns, without waiting.
        /// </summary>
        private RegisterHostNameCompleteEventArgs m_completed;
        private readonly ManualResetEventSlim m_done = new ManualResetEventSlim();

        public HostNameTests() {
            // Assigned with =, so it replaces whatever handler the previous test left.
            LxiMdnsAdaptor.RegisterHostNameComplete = (sender, args) => { m_completed = args; m_done.Set(); };
        }

        public void Dispose() {
            LxiMdnsAdaptor.RegisterHostNameComplete = null;
            // The worker clears its busy flag just after the event
            SpinWait.SpinUntil(() => !LxiMdnsAdaptor.RegisterHostNameIsBusy, 5000);
        }

        /// <summary>
        /// Both cases give a 15-character name: "MY12345678" keeps its last six digits, while
        /// cutting "ABCDEFGHIJK" to nine letters leaves room for only the last three digits of
        /// "12345".
        /// </summary>
        [Theory]
        [InlineData("34461A", "MY12345678", "A-34461A-345678")]
        [InlineData("ABCDEFGHIJK", "12345", "A-ABCDEFGHI-345")]
        public void DefaultHostNameKeepsTheLastDigitsOfTheSerial(string model, string serial, string hostName) {
            Assert.Equal(hostName, LxiMdnsAdaptor.BuildLxiDefaultHostName(model, serial));
        }

        [Fact]
        public void RegisterHostNameHoldsTheName() {
            IntPtr rival;
            Assert.Equal(LxiMdnsError.NoError, LxiMdnsAdaptor.RegisterHostName(null, "claimed-host", "127.0.0.1"));
            Assert.Equal("claimed-host", LxiMdnsAdaptor.ResolvedHostName);
            Assert.Equal("claimed-host", m_completed.HostName);
            // The rival's unique claim fails, which shows the adaptor still holds the name after
            // the call returned.
            Assert.Equal(LxiMdnsError.NameConflict, Rival.ClaimHostName("claimed-host", out rival));
            Rival.DNSServiceRefDeallocate(rival);
        }

        [Fact]
        public void HostNameHeldByAnotherHostIsRenamed() {
            IntPtr rival;
            Assert.Equal(LxiMdnsError.NoError, Rival.ClaimHostName("taken-host", out rival));
            Assert.Equal(LxiMdnsError.NoError, LxiMdnsAdaptor.RegisterHostName(null, "taken-host", "127.0.0.1"));
            // The name is taken, so the adaptor claims it with "-2" appended and reports that
            // name.
            Assert.Equal("taken-host-2", LxiMdnsAdaptor.ResolvedHostName);
            Rival.DNSServiceRefDeallocate(rival);
        }

        [Fact]
        public void AddressThatIsNoIpv4GivesBadParam() {
            Assert.Equal(LxiMdnsError.BadParam, LxiMdnsAdaptor.RegisterHostName(null, "bad-address", "no-address"));
        }

        [Fact]
        public void RegisterHostNameAsyncClaimsInTheBackground() {
            Assert.Equal(LxiMdnsError.NoError, LxiMdnsAdaptor.RegisterHostNameAsync(null, "background-host", "127.0.0.1"));
            Assert.True(LxiMdnsAdaptor.RegisterHostNameIsBusy);
            // While the background job runs, another host-name registration is turned away rather
            // than queued.
            Assert.Equal(LxiMdnsError.Refused, LxiMdnsAdaptor.RegisterHostName(null, "other-host", "127.0.0.1"));
            Assert.True(m_done.Wait(5000));
            Assert.Equal(LxiMdnsError.NoError, m_completed.RegisterError);
            Assert.Equal("background-host", m_completed.HostName);
        }

        [Fact]
        public void CancelEndsTheHostNameJobAndReleasesTheName() {
            IntPtr rival;
            Assert.Equal(LxiMdnsError.NoError, LxiMdnsAdaptor.RegisterHostNameAsync(null, "cancelled-host", "127.0.0.1"));
            Assert.Equal(LxiMdnsError.NoError, LxiMdnsAdaptor.RegisterHostNameAsyncCancel());
            // The cancel raises the completion with BadState before it returns, and afterwards the
            // name is free for the rival.
            Assert.Equal(LxiMdnsError.BadState, m_completed.RegisterError);
            Assert.Equal(LxiMdnsError.NoError, Rival.ClaimHostName("cancelled-host", out rival));
            Rival.DNSServiceRefDeallocate(rival);
        }
    }
}
