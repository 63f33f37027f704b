/*
 * Drives the SDK service classes directly. Joined routes each service's data reports and state
 * changes into two concurrent queues, and the test then calls connect, sendData and disconnect and
 * checks what arrived. SerialComesBack is the shared round trip: wait until connected, SET report
 * 1A to index 5, expect the acknowledgement, then GET it and expect the serial text. Other tests
 * cover host and port parsing and failed connects against a bare TcpListener, SLIP decoding across
 * split reads, HID listing and reconnecting, the device vanishing while open, and a device renamed
 * so its report 1A answers come from the HID service.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using FENLAFEN;
using TelsaLio.MTPPSCRA;
using Xunit;

namespace Tests
{
    /// <summary>The SDK transports against the reader stand-in, over TCP and over the HID stand-in.</summary>
    [Collection("reader")]
    public class TransportTests
    {
        const byte SET = MTPPSCRAConstants.OPERATION_SET, GET = MTPPSCRAConstants.OPERATION_GET, INFO = MTPPSCRAConstants.SCRA_REPORT_1A;
        readonly ReaderFixture fixture;
        /// <summary>
        /// Callbacks may fire on service threads, hence concurrent queues; xUnit creates a new
        /// instance for each test, so each test starts with empty queues.
        /// </summary>
        readonly ConcurrentQueue<byte[]> reports = new ConcurrentQueue<byte[]>();
        readonly ConcurrentQueue<MTServiceState> states = new ConcurrentQueue<MTServiceState>();

        public TransportTests(ReaderFixture fixture)
        {
            this.fixture = fixture;
        }

        /// <summary>
        /// Generic, so the caller keeps the concrete service type for setAddress and connect.
        /// </summary>
        T Joined<T>(T service) where T : MTPPBaseService
        {
            service.setCommandDataHandler(reports.Enqueue);
            service.setServiceStateHandler(states.Enqueue);
            return service;
        }

        /// <summary>
        /// Waits up to five seconds for a report whose first byte matches and takes the earliest
        /// such one. It then empties the whole queue, other reports included, so the next call only
        /// sees newer reports; if none arrived, the NotNull assertion fails.
        /// </summary>
        byte[] Next(byte first)
        {
            byte[] found = null;
            ReaderFixture.Eventually(() => reports.Any(r => r[0] == first));
            foreach (byte[] r in reports.ToArray())
                if (r[0] == first && found == null)
                    found = r;
            while (reports.TryDequeue(out byte[] _)) { }
            Assert.NotNull(found);
            return found;
        }

        /// <summary>Once connected, a SET is acknowledged and the GET after it answered.</summary>
        void SerialComesBack(MTPPBaseService service)
        {
            // LastOrDefault requires the current state to be connected, not just an earlier one.
            Assert.True(ReaderFixture.Eventually(() => states.LastOrDefault() == MTServiceState.STATE_CONNECTED));
            service.sendData(new byte[] { SET, INFO, 5 });
            Assert.Equal(new byte[] { 0x01, 0x00, INFO }, Next(0x01));
            service.sendData(new byte[] { GET, INFO });
            // The first two bytes of the answer are skipped before the ASCII payload is compared.
            Assert.Equal("98AE18020C13010C", Encoding.ASCII.GetString(Next(INFO).Skip(2).ToArray()));
        }

        [Fact]
        public void TcpCommandIsAcknowledgedAndAnsweredThroughTheDataHandler()
        {
            MTPPNETServicePCL service = Joined(new MTPPNETServicePCL());
            service.setAddress("ip://127.0.0.1:26/reader");
            service.connect();
            SerialComesBack(service);

            service.disconnect();
            // The first three states must come in exactly this order, and DETACHED must appear
            // later.
            Assert.Equal(new[] { MTServiceState.STATE_CONNECTING, MTServiceState.STATE_CONNECTED, MTServiceState.STATE_DISCONNECTING }, states.Take(3).ToArray());
            Assert.Contains(MTServiceState.STATE_DETACHED, states);
        }

        [Fact]
        public void TcpSetAddressTakesHostAndPortAndAFailedConnectDetaches()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            MTPPNETServicePCL service = Joined(new MTPPNETServicePCL());
            service.setAddress("IP://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port + "/path");
            service.connect();
            Assert.True(ReaderFixture.Eventually(listener.Pending));
            service.disconnect();
            Assert.True(ReaderFixture.Eventually(() => states.Contains(MTServiceState.STATE_DISCONNECTED)));

            // nothing listens there any more; disconnect after the failed connect still ends it
            listener.Stop();
            // Cleared so the checks below see only the second attempt.
            while (states.TryDequeue(out MTServiceState _)) { }
            service.connect();
            Assert.True(ReaderFixture.Eventually(() => states.Contains(MTServiceState.STATE_DETACHED)));
            service.disconnect();
            // Even after a failed connect, disconnect must leave DETACHED as the final state.
            Assert.Equal(MTServiceState.STATE_DETACHED, states.Last());
        }

        [Fact]
        public void SlipDecoderUndoesEscapesAcrossReads()
        {
            List<byte[]> frames = new List<byte[]>();
            MTSlipperIn input = new MTSlipperIn();
            input.OnDataReady += (s, frame) => frames.Add(frame);
            // The first frame holds 192 and 219, the SLIP END and ESC bytes, so the encoder must
            // escape them; two encoded frames are sent back to back.
            byte[] wire = new MTSliperOut().Convert(new byte[] { 2, 192, 219, 7 }).Concat(new MTSliperOut().Convert(new byte[] { 3 })).ToArray();
            // Feeding the wire in two pieces cuts the first frame, so the decoder has to keep its
            // state between Add calls.
            input.Add(wire.Take(3).ToArray());
            input.Add(wire.Skip(3).ToArray());
            Assert.Equal(new[] { new byte[] { 2, 192, 219, 7 }, new byte[] { 3 } }, frames);
        }

        [Fact]
        public void HidServiceFindsTheReaderByNameAndCarriesCommandsAndInputReports()
        {
            List<MTDeviceInformation> listed = null;
            // The device list arrives through a callback, hence the wait below.
            MTPPHIDServicePCL.requestDeviceList((type, list) => listed = list);
            Assert.True(ReaderFixture.Eventually(() => listed != null));
            // Exactly one HID device, named "PIN Pad", must be listed.
            Assert.Equal("PIN Pad", Assert.Single(listed).Name);
            MTPPNETServicePCL.requestDeviceList((type, list) => listed = list);
            Assert.StartsWith(MTPPNETServicePCL.TCP_HEADER, Assert.Single(listed).Address);

            MTPPHIDServicePCL service = Joined(new MTPPHIDServicePCL());
            service.setAddress("USB://PIN Pad");
            service.connect();
            SerialComesBack(service);
            // disconnected and connected again, the same service still hands on input reports
            service.disconnect();
            // A new SerialComesBack after reconnecting shows the same instance still delivers
            // reports.
            Assert.Equal(MTServiceState.STATE_DETACHED, states.Last());
            service.connect();
            SerialComesBack(service);

            // an input report: the card swiped after a card request
            service.sendData(new byte[] { SET, (byte)INST.ID.REQUEST_CARD, 10, 0, 0 });
            // The EVT_CARD report's payload after two bytes must start with this track text.
            Assert.StartsWith("%B4012345678909", Encoding.ASCII.GetString(Next((byte)INST.ID.EVT_CARD).Skip(2).ToArray()));

            service.disconnect();
            Assert.Equal(MTServiceState.STATE_DETACHED, states.Last());

            // the device goes away while open
            service = Joined(new MTPPHIDServicePCL());
            // No address is set on this new service.
            service.connect();
            Assert.True(ReaderFixture.Eventually(() => states.LastOrDefault() == MTServiceState.STATE_CONNECTED));
            fixture.Reader.Dispose();
            try
            {
                Assert.True(ReaderFixture.Eventually(() => states.LastOrDefault() == MTServiceState.STATE_DISCONNECTED));
            }
            finally
            {
                fixture.Reader.Start();
            }
        }

        [Fact]
        public void HidDeviceNamedIpadAnswersReport1ALocally()
        {
            // The finally block restores "PIN Pad", since other tests look the device up by that
            // name.
            fixture.Reader.Device.Settings.Name = "IPAD SC Reader";
            try
            {
                // without an address, connect takes the first device and its name
                MTPPHIDServicePCL service = Joined(new MTPPHIDServicePCL());
                service.connect();
                Assert.True(ReaderFixture.Eventually(() => states.LastOrDefault() == MTServiceState.STATE_CONNECTED));

                service.sendData(new byte[] { SET, INFO, 2 });
                // Only the first three bytes are compared because this acknowledgement may carry
                // more.
                Assert.Equal(new byte[] { 0x01, 0x00, INFO }, Next(0x01).Take(3));
                service.sendData(new byte[] { GET, INFO, 2 });
                byte[] answer = Next(INFO);
                // The answer is a full 64-byte report, whose text runs from byte 2 over the
                // remaining 62 bytes.
                Assert.Equal(64, answer.Length);
                Assert.StartsWith("SC=1,UDE=2", Encoding.UTF8.GetString(answer, 2, 62));

                // the serial (index 5) has no local answer: the payload stays zero
                service.sendData(new byte[] { SET, INFO, 5 });
                Next(0x01);
                service.sendData(new byte[] { GET, INFO, 5 });
                // Every payload byte after the first two must be zero.
                Assert.All(Next(INFO).Skip(2), b => Assert.Equal(0, b));
                service.disconnect();
            }
            finally
            {
                fixture.Reader.Device.Settings.Name = "PIN Pad";
            }
        }
    }
}
