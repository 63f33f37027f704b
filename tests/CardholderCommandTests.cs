/*
 * Runs the cardholder-facing commands of the demo window through the shared ReaderFixture over TCP
 * and checks the callbacks they log and the state the reader device keeps. Each test first writes
 * what the cardholder side will supply (card, PIN, key, signature, digits) into the device's
 * settings object. It then runs a command by name with Run, or with Start when the command's
 * fields must be set first, and reads back the log, Device.Screen or the device's private storage.
 * The constructor opens the link and ends any session before each test. Dispose resets the
 * settings afterwards, so one test's values do not reach the next. PIN results are checked end to
 * end by decrypting the returned block with DecryptClient.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Text.RegularExpressions;
using DecryptService;
using Xunit;

namespace Tests
{
    /// <summary>The cardholder commands, run from the demo window over TCP/IP against the reader stand-in.</summary>
    [Collection("reader")]
    public class CardholderCommandTests : System.IDisposable
    {
        /// <summary>
        /// The one fixture of the "reader" collection; xUnit runs that collection's tests one after
        /// another, which is what lets each test change the shared device settings.
        /// </summary>
        readonly ReaderFixture fixture;
        /// <summary>
        /// A reference to the device's own settings object (its fields are assigned through a
        /// readonly field, so it is a class), so assignments here change what the next command
        /// receives.
        /// </summary>
        readonly Reader.ReaderSettings cardholder;

        public CardholderCommandTests(ReaderFixture fixture)
        {
            this.fixture = fixture;
            cardholder = fixture.Reader.Device.Settings;
            // Reopens over TCP for every test, which also undoes a closeDevice left by the test
            // before.
            fixture.Open(tcp: true);
            // Ends whatever session an earlier test or command left open, so each test starts from
            // the same session state.
            fixture.Run("endSession");
        }

        public void Dispose()
        {
            // Copies every public field of a fresh ReaderSettings with Delay 50 onto the shared
            // object; this runs even when an assertion failed midway, unlike a reset at the end of
            // a test body.
            foreach (System.Reflection.FieldInfo field in typeof(Reader.ReaderSettings).GetFields())
                field.SetValue(cardholder, field.GetValue(new Reader.ReaderSettings { Delay = 50 }));
        }

        [Fact]
        public void RequestCardAndGetCardDataPrintTheCardSwiped()
        {
            // Two cards in turn, so the second pass shows both requestCard and getCardData report
            // the newly set card and not the first one.
            foreach (string card in new[] { "%B4012345678909^ONE/CARD^2512?;4012345678909=2512?", "%B5413330089020011^TWO/CARD^2706?;5413330089020011=2706?" })
            {
                cardholder.Card = card;
                Assert.Contains("onCardRequestComplete : card data=" + card, fixture.Run("requestCard"));
                Assert.Contains("card data=" + card, fixture.Run("getCardData"));
            }
            // Manual entry is read from its own setting, and getCardData then reports that keyed
            // value as the card data.
            cardholder.Manual = "5413330089020011=2706";
            Assert.Contains("card data=5413330089020011=2706", fixture.Run("requestManualCard"));
            Assert.Contains("card data=5413330089020011=2706", fixture.Run("getCardData"));
        }

        [Fact]
        public void RequestPinSendsTheKeyedPinEncryptedUnderTheDukptKeyOfItsKsn()
        {
            string previous = null;
            foreach (string pin in new[] { "1234", "98765" })
            {
                cardholder.Pin = pin;
                string log = fixture.Run("requestPIN");
                // Captures a 20-hex-digit KSN and a 16-hex-digit encrypted PIN block, and requires
                // status 0 after them; the log is the failure message.
                Match result = Regex.Match(log, "KSN,EPB,status=([0-9A-F]{20}),([0-9A-F]{16}),0");
                Assert.True(result.Success, log);
                // getPinData must report the same KSN and block that the requestPIN callback
                // logged.
                Assert.Contains(result.Groups[1].Value + "," + result.Groups[2].Value + ",0", fixture.Run("getPinData"));

                // ISO 9564 format 0 of the PIN and PAN 4012345678909
                DecryptResponse clear = new DecryptClient().DecryptData(new DecryptRequest { KSN = result.Groups[1].Value, EncryptedData = result.Groups[2].Value, KeyType = KeyVariantEnum.Pin });
                // Builds the format 0 PIN field: for PIN 1234 this gives "041234" padded to
                // "041234FFFFFFFFFF"; for 98765 it gives "0598765FFFFFFFFF".
                string pinField = ("0" + pin.Length + pin).PadRight(16, 'F');
                // The PAN field is 0000 followed by the 12 digits left of the check digit of
                // 4012345678909, that is 401234567890; for 1234 the XOR gives 041274EDCBA9876F.
                ulong expected = System.Convert.ToUInt64(pinField, 16) ^ 0x0000401234567890UL;
                Assert.Equal(expected.ToString("X16"), clear.DecryptedData);
                // On the first pass previous is null, so only the second block is really compared
                // with the first.
                Assert.NotEqual(previous, result.Groups[2].Value);
                previous = result.Groups[2].Value;
            }
        }

        [Fact]
        public void PinAndAmountScreensUseTheAmountSent()
        {
            // Without an amount sent, requestPIN with message 1 refuses, and confirmAmount returns
            // opStatus 139 while still reporting retCode 0.
            Assert.Contains("Error: Please SetAmount then click this RequestPIN.", fixture.Start("requestPIN", c => c.MESSAGE_ID = 1));
            Assert.Contains("confirmAmount: retCode=0, opStatus=139", fixture.Run("confirmAmount"));

            Assert.Contains("sendAmount done: retCode=0, opStatus=0", fixture.Start("sendAmount", c => c.AMOUNT = "12.34"));
            Assert.Contains("onKeyInput : status=0", fixture.Run("confirmAmount"));
            Assert.Equal("Amount $12.34 OK?", fixture.Reader.Device.Screen);
            Assert.Contains("KSN,EPB,status=", fixture.Start("requestPIN", c => c.MESSAGE_ID = 1));
            Assert.Equal("Amount $12.34 Enter PIN", fixture.Reader.Device.Screen);

            // A PAN holding letters is refused with opStatus 129 even though the call itself
            // returns retCode 0.
            Assert.Contains("setPAN done: retCode=0, opStatus=129", fixture.Start("setPAN", c => c.PAN = "12AB"));
            // requestPIN sets its PAN first: a refused one is not kept, so no PIN block comes back
            Assert.DoesNotContain("KSN,EPB", fixture.Start("requestPIN", c => c.PAN = "4012345678ABC9"));

            // with the reader closed setPAN fails, and requestPIN ends at once
            fixture.OnWindow(() => { fixture.Demo.closeDevice(); return 0; });
            // The device was closed just above; the next test's constructor reopens it.
            string closed = fixture.Run("requestPIN");
            Assert.Contains("setPAN: retCode=1", closed);
            Assert.DoesNotContain("no callback ended it", closed);
        }

        [Theory]
        [InlineData("requestResponse", "Accept Debit $555.00?")]
        [InlineData("displayCustomMessage", "Accept Debit $555.00?")]
        [InlineData("selectCreditDebit", "Credit or Debit?")]
        public void PromptsEndOnTheKeyPressed(string command, string screen)
        {
            // The cardholder side will press key 3, and each prompt must report that key in
            // onKeyInput.
            cardholder.Key = 3;
            Assert.Contains("onKeyInput : status=0, key=3", fixture.Run(command));
            // EndsWith lets the screen hold other text ahead of the prompt.
            Assert.EndsWith(screen, fixture.Reader.Device.Screen);
            cardholder.Key = 1;
        }

        [Fact]
        public void SignatureAndUserEntryBringWhatTheCardholderGave()
        {
            cardholder.Signature = "1,2;300,4";
            // Each coordinate becomes two big-endian bytes: 1, 2, 300 and 4 give 0001, 0002, 012C
            // and 0004.
            Assert.Contains("onSignatureArrived : status=0, data=00010002012C0004", fixture.Run("requestSignature"));
            cardholder.Digits = "24680";
            Assert.Contains("onUserDataEntry : Status=0, MessageId=2, Data=24680", fixture.Start("requestUserDataEntry", c => c.MESSAGE_ID = 2));
        }

        [Fact]
        public void DisplayMessagesEndOnTheDisplayEvent()
        {
            Assert.Contains("onDisplayRequestComplete : status=0", fixture.Start("setDisplayMessage", c => c.MESSAGE_ID = 3));
            Assert.Equal("Message 3", fixture.Reader.Device.Screen);
            Assert.Contains("onDisplayRequestComplete : status=0", fixture.Run("sendBigBlockData"));
            Assert.Equal("Contoso - Welcome", fixture.Reader.Device.Screen);
        }

        [Fact]
        public void SendBitmapSendsThePixelsOfThePickedFileAndEndsOnProgress()
        {
            // a bitonal 16 x 8 bitmap (libgdiplus converts no other format to the reader's), rows of 4 bytes
            string file = Path.Combine(Path.GetTempPath(), "reader-test.bmp");
            // Eight rows of 4 bytes: the first two bytes of a row hold its 16 pixels, and the last
            // two are zero stride padding; for example i = 0, 1, 4 give A5, A6, A9.
            byte[] pixels = new byte[32];
            for (int i = 0; i < pixels.Length; i++)
                pixels[i] = (byte)(i % 4 < 2 ? 0xA5 + i : 0);
            using (Bitmap bitmap = new Bitmap(16, 8, PixelFormat.Format1bppIndexed))
            {
                BitmapData data = bitmap.LockBits(new Rectangle(0, 0, 16, 8), ImageLockMode.WriteOnly, PixelFormat.Format1bppIndexed);
                // Copies all 32 bytes straight to Scan0, which matches the bitmap only because a
                // 16-pixel 1-bit row rounds up to a 4-byte stride.
                System.Runtime.InteropServices.Marshal.Copy(pixels, 0, data.Scan0, pixels.Length);
                bitmap.UnlockBits(data);
                bitmap.Save(file, ImageFormat.Bmp);
            }

            // mBitmapFile is a non-public instance field, so it is set through reflection in place
            // of the file the user would pick.
            string log = fixture.Start("sendBitmap", c => { c.MESSAGE_ID = 2; FieldInfoOf("mBitmapFile").SetValue(c, file); });
            Assert.Contains("progress=2", log);
            Assert.Equal("Bitmap of 32 bytes in slot 2", fixture.Reader.Device.Screen);
            // Reads the device's private per-slot store, keyed by slot number, to compare the
            // exact bytes received with the pixel array, padding included.
            var stored = (System.Collections.Generic.Dictionary<byte, byte[]>)typeof(Reader.ReaderDevice).GetField("bitmaps", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(fixture.Reader.Device);
            Assert.Equal(pixels, stored[2]);

            // slot 0 sends nothing
            Assert.DoesNotContain("onDataReady", fixture.Start("sendBitmap", c => { c.MESSAGE_ID = 0; c.WAIT_TIME = 1; FieldInfoOf("mBitmapFile").SetValue(c, file); }));
        }

        /// <summary>
        /// Looks up a non-public instance field of MTPPSCRACS_Demo.TSendBitmap in the demo
        /// assembly; a wrong name gives null, and the SetValue call on it then throws.
        /// </summary>
        static System.Reflection.FieldInfo FieldInfoOf(string name)
        {
            return typeof(MTPPSCRACS_Demo.TEST_MTPPSCRA).Assembly.GetType("MTPPSCRACS_Demo.TSendBitmap").GetField(name, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
        }
    }
}
