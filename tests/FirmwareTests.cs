using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Windows.Forms;
using MTPPSCRAUtility;
using TelsaLio.MTPPSCRA;
using Xunit;

namespace Tests
{
    /// <summary>The firmware utility's upload (IPADUtility over IPAD) against the reader stand-in.</summary>
    [Collection("reader")]
    public class FirmwareTests
    {
        readonly ReaderFixture fixture;

        public FirmwareTests(ReaderFixture fixture)
        {
            this.fixture = fixture;
        }

        /// <summary>
        /// The same size and seed always give the same bytes, so each run uploads an identical
        /// image.
        /// </summary>
        static byte[] Image(int size, int seed)
        {
            byte[] image = new byte[size];
            new Random(seed).NextBytes(image);
            return image;
        }

        /// <summary>
        /// Builds the text the tests expect as the firmware version after an upload: the length,
        /// then the first four SHA-1 bytes as eight hex digits without dashes, e.g. "700 bytes SHA1
        /// " plus those digits.
        /// </summary>
        static string VersionOf(byte[] image)
        {
            return string.Format("{0} bytes SHA1 {1}", image.Length, BitConverter.ToString(SHA1.Create().ComputeHash(image), 0, 4).Replace("-", ""));
        }

        /// <summary>
        /// Reads a non-public instance field of the object's runtime type by name; a missing name
        /// makes GetField return null, so GetValue then throws.
        /// </summary>
        static T Field<T>(object owner, string name)
        {
            return (T)owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner);
        }

        [Theory]
        [InlineData("IP://127.0.0.1", 16000)]
        [InlineData("USB://", 700)]
        public void UtilityUploadsTheImageAndTheReopenedReaderReportsIt(string deviceOpenString, int size)
        {
            // The size doubles as the seed, so the two cases upload different content.
            byte[] image = Image(size, size);
            string file = Path.Combine(Path.GetTempPath(), "firmware.ie2");
            File.WriteAllBytes(file, image);

            // The form is built and shown on the fixture's UI thread, because WinForms controls
            // belong to the thread that creates them.
            Utility dialog = fixture.OnWindow(() =>
            {
                Utility form = new Utility(fixture.Demo, false, true, deviceOpenString);
                form.Show();
                return form;
            });
            try
            {
                IPADUtility utility = Field<IPADUtility>(dialog, "mIPADUtil");
                Assert.NotNull(utility);
                // The version must differ before the upload, otherwise the equality check after
                // reopening would prove nothing.
                Assert.NotEqual(VersionOf(image), utility.getFirmwareVersion());

                // a second upload is refused while the first one runs
                Assert.Equal(new[] { 0, -1 }, fixture.OnWindow(() => new[] { IPADUtility.FWResetType.FWUpdateReset, IPADUtility.FWResetType.FWUpdateNoReset }.Select(option => utility.UpdateIPAD((byte)option, file)).ToArray()));
                // the upload ends by closing the device
                Assert.True(SpinUntil(() => Field<IPADUtility>(dialog, "mIPADUtil") == null));
                // The maximum is expected to equal the image's byte count, and the value is read
                // on the UI thread.
                ProgressBar progress = Field<ProgressBar>(dialog, "prgbarUpdateFW");
                Assert.Equal(progress.Maximum, fixture.OnWindow(() => progress.Value));
                Assert.Equal(size, progress.Maximum);

                // The upload left the device closed, so Open must run before the version is read
                // again.
                fixture.OnWindow(() => { Field<Button>(dialog, "btnOpen").PerformClick(); Field<Button>(dialog, "btnGetFWVersion").PerformClick(); return 0; });
                Assert.Equal(VersionOf(image), fixture.OnWindow(() => Field<TextBox>(dialog, "txtFWVersion").Text));
            }
            finally
            {
                // Cleanup runs on the UI thread even after a failed assertion, so the shared
                // window is not left with an open device.
                fixture.OnWindow(() => { dialog.closeDevice(); dialog.Close(); return 0; });
            }
        }

        [Fact]
        public void UploadToAClosedDeviceSendsNothingAfterTheFailedPacket()
        {
            string file = Path.Combine(Path.GetTempPath(), "firmware.ie2");
            File.WriteAllBytes(file, Image(600, 2));
            // the link closed under the utility, or the utility let go of the device
            foreach (bool released in new[] { false, true })
            {
                Utility dialog = fixture.OnWindow(() =>
                {
                    Utility form = new Utility(fixture.Demo, false, true, "IP://127.0.0.1");
                    form.Show();
                    return form;
                });
                try
                {
                    IPADUtility utility = Field<IPADUtility>(dialog, "mIPADUtil");
                    if (released)
                        utility.Close();
                    else
                        Field<IPAD>(utility, "mIPAD").closeDevice();
                    // The upload call is still accepted, with 0, on a lost device; the failure has
                    // to show in the progress and in the utility being dropped.
                    Assert.Equal(0, fixture.OnWindow(() => utility.UpdateIPAD((byte)IPADUtility.FWResetType.FWUpdateReset, file)));
                    Assert.True(SpinUntil(() => Field<IPADUtility>(dialog, "mIPADUtil") == null));
                    ProgressBar progress = Field<ProgressBar>(dialog, "prgbarUpdateFW");
                    // With a 600-byte image, progress may not pass 60.
                    Assert.True(fixture.OnWindow(() => progress.Value) <= 60);
                }
                finally
                {
                    fixture.OnWindow(() => { dialog.closeDevice(); dialog.Close(); return 0; });
                }
            }
        }

        [Fact]
        public void IpadUpdateFirmwareSendsAWholeImageWithProgress()
        {
            byte[] image = Image(250, 1);
            IPAD ipad = new IPAD();
            Assert.Equal(IPAD.RET_OK, ipad.openDevice("IP://127.0.0.1"));
            List<double> progress = new List<double>();
            ipad.onProgressUpdated += (opStatus, item, value) => { if (item == (int)INST.ID.UPDATEFW) progress.Add(value); };
            int status = -1;
            // Status starts at -1, so reading 0 afterwards shows the call wrote it.
            Assert.Equal(IPAD.RET_OK, ipad.updateFirmware(image, ref status));
            Assert.Equal(0, status);
            // Only UPDATEFW items are counted: five reports for 250 bytes, the last being 1.0.
            Assert.Equal(5, progress.Count);
            Assert.Equal(1.0, progress.Last());
            Assert.Equal(VersionOf(image), ipad.deviceFirmwareVersion);

            // a commit without a whole image is refused
            Assert.Equal(IPAD.RET_OK, ipad.sendSpecialCommand("1101"));
            Assert.Equal(0x81, ipad.getStatusCode());
            ipad.closeDevice();
        }

        /// <summary>
        /// Polls every 50 ms for up to 30 seconds, a longer limit than ReaderFixture.Eventually's
        /// five. The condition is checked once more after the loop, so one that turns true at the
        /// deadline still counts.
        /// </summary>
        static bool SpinUntil(Func<bool> condition)
        {
            DateTime deadline = DateTime.Now.AddSeconds(30);
            while (!condition() && DateTime.Now < deadline)
                System.Threading.Thread.Sleep(50);
            return condition();
        }
    }
}
