/*
 * Runs device-level and session commands from the demo window against the reader held by the
 * shared fixture and checks the text each one logs. A theory covers most commands over TCP, one
 * test repeats a command over USB, and the last test checks failures with the device closed, with
 * an unparsable address and after the reader itself is stopped. That last test disposes the
 * fixture's reader and restarts it in a finally block, so the other tests of the collection find
 * it running again.
 */
using Xunit;

namespace Tests
{
    /// <summary>The device and session commands, run from the demo window against the reader stand-in.</summary>
    [Collection("reader")]
    public class DeviceCommandTests
    {
        readonly ReaderFixture fixture;

        public DeviceCommandTests(ReaderFixture fixture)
        {
            this.fixture = fixture;
        }

        [Theory]
        [InlineData("getDeviceConfig", "status=0, data=53433D312C5544453D322C534E3D39384145313830323043313330313043")]
        [InlineData("getIPADInfoData", "Serial:98AE18020C13010C")]
        [InlineData("getDeviceConnectedState", "Connection State=True")]
        [InlineData("getSessionState", "Session State=0")]
        [InlineData("requestDeviceStatus", "SessionState=0, DeviceState=1,  DeviceStatus=0, DevCertStatus=1, HWStatus=0")]
        [InlineData("getDeviceInfo", "Capability: SC=1,UDE=2, opStatus:0")]
        [InlineData("getProductId", "ProductId: 3004")]
        [InlineData("getKeyInfo", "PIN DUKPT KSN=FFFF9876543210E")]
        [InlineData("getAMKInfo", "Status=0, KSN=FFFF9876543210E00000")]
        [InlineData("requestKernelInfo", "EMV L2 Kernel 4.3")]
        [InlineData("endSession", "endSession : retCode = 0")]
        [InlineData("cancelOperation", "cancelOperation : retCode = 0")]
        [InlineData("requestChallengeAndSessionKey", "98AE18020C13010CFFFF9876543210E")]
        public void CommandPrintsWhatTheReaderReportedOverTcp(string command, string printed)
        {
            // Each case opens its own link, since no constructor does here.
            fixture.Open(tcp: true);
            string log = fixture.Run(command);
            // Uses Assert.True with the log as message so a failure shows all the command printed.
            Assert.True(log.Contains(printed), log);
        }

        [Fact]
        public void CommandsRunOverUsbToo()
        {
            fixture.Open(tcp: false);
            string log = fixture.Run("getIPADInfoData");
            Assert.Contains("Model:PIN Pad", log);
            Assert.Contains("Serial:98AE18020C13010C", log);
        }

        [Fact]
        public void CommandWithTheReaderClosedOrStoppedPrintsItsFailure()
        {
            fixture.Open(tcp: true);
            fixture.OnWindow(() => { fixture.Demo.closeDevice(); return 0; });
            // With the device closed the call still returns retCode 0, and the failure shows only
            // as opStatus 1.
            Assert.Contains("getDeviceInfo done: retCode=0, opStatus=1", fixture.Run("getDeviceInfo"));

            // An address the transport cannot parse is logged, and Open can be pressed again
            fixture.OnWindow(() => fixture.Demo.txtAddress.Text = "127.0.0.1:");
            // OnWindow hands back the openDevice task, and waiting on it lets the failed open
            // finish before the address is changed.
            fixture.OnWindow(fixture.Demo.openDevice).Wait();
            // Restores a usable address for the Open calls that follow.
            fixture.OnWindow(() => fixture.Demo.txtAddress.Text = "127.0.0.1");
            // Polls until the failed open has re-enabled the Open button.
            Assert.True(ReaderFixture.Eventually(() => fixture.OnWindow(() => fixture.Demo.btnOpen.Enabled)));
            Assert.Contains("openDevice(IP://127.0.0.1:) failed", fixture.OnWindow(() => fixture.Demo.txtLog.Text));

            fixture.Open(tcp: true);
            // Stops the reader while the link is open, so the window must notice the lost
            // connection.
            fixture.Reader.Dispose();
            try
            {
                Assert.True(ReaderFixture.Eventually(() => fixture.OnWindow(() => fixture.Demo.txtLog.Text).Contains("link was lost")));
                Assert.Contains("endSession : retCode = 1", fixture.Run("endSession"));
            }
            finally
            {
                // Restarts the reader even when an assertion above fails, since every test of the
                // collection shares it.
                fixture.Reader.Start();
            }
        }
    }
}
