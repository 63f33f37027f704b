/*
 * Checks the DecryptService client and the ZaldaFen crypto routines against fixed DUKPT, DES and
 * CMAC results and against data encrypted here with the platform's DES and TripleDES. Local
 * helpers rebuild the expected keys: Xor applies an 8-byte variant to both halves of a 16-byte
 * key, DataKey derives the data key from a current key, and RetailMac computes the expected MAC.
 * The DecryptClient tests give it a KSN and ciphertext or data and compare its hex output with
 * what these helpers produce. The ZaldaFen tests call the static routines directly with
 * caller-supplied output buffers and length references, and check their status codes as well as
 * their output.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using DecryptService;
using JalleTro;
using CipherMode = JalleTro.CipherMode;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The DecryptService jobs, checked against the ANSI X9.24-1 test vectors (BDK 0123456789ABCDEFFEDCBA9876543210)
    /// and against data encrypted here with .NET's own DES and TripleDES.
    /// </summary>
    public class DecryptServiceTests
    {
        const string BDK = "0123456789ABCDEFFEDCBA9876543210";
        /// <summary>
        /// Same device prefix as the initial KSN used below, with transaction counter 1.
        /// </summary>
        const string KSN1 = "FFFF9876543210E00001";
        // published current key of counter 1, and its PIN variant
        const string CURRENT_KEY1 = "042666B49184CFA368DE9628D0397BC9";
        /// <summary>
        /// The current key of counter 1 with the last byte of each half XORed with FF: A3 becomes
        /// 5C and C9 becomes 36.
        /// </summary>
        const string PIN_KEY1 = "042666B49184CF5C68DE9628D0397B36";

        /// <summary>
        /// Two hex digits per byte, either case; an odd final digit is ignored because of the
        /// integer division.
        /// </summary>
        internal static byte[] Hex(string hex) => Enumerable.Range(0, hex.Length / 2).Select(i => Convert.ToByte(hex.Substring(i * 2, 2), 16)).ToArray();
        /// <summary>
        /// Uppercase hex with no separators, the form every comparison here uses.
        /// </summary>
        internal static string Hex(byte[] data) => BitConverter.ToString(data).Replace("-", "");

        /// <summary>
        /// Repeats the 8-byte variant to 16 bytes and XORs it byte by byte, so it fits keys of up
        /// to 16 bytes only.
        /// </summary>
        static byte[] Xor(byte[] key, string variant) => key.Select((b, i) => (byte)(b ^ Hex(variant + variant)[i])).ToArray();

        /// <summary>
        /// JalleTro's CBC maps to .NET CBC; any other mode falls back to ECB.
        /// </summary>
        static System.Security.Cryptography.CipherMode Mode(CipherMode mode) =>
            mode == CipherMode.CBC ? System.Security.Cryptography.CipherMode.CBC : System.Security.Cryptography.CipherMode.ECB;

        /// <summary>
        /// Zero IV and no padding, so data must be whole 8-byte blocks, or TransformFinalBlock
        /// throws; a 16-byte key gives two-key triple DES.
        /// </summary>
        static byte[] Tdes(byte[] key, byte[] data, bool encrypt, CipherMode mode = CipherMode.ECB)
        {
            using (TripleDES tdes = TripleDES.Create())
            {
                tdes.Key = key; tdes.Mode = Mode(mode); tdes.IV = new byte[8]; tdes.Padding = PaddingMode.None;
                ICryptoTransform t = encrypt ? tdes.CreateEncryptor() : tdes.CreateDecryptor();
                return t.TransformFinalBlock(data, 0, data.Length);
            }
        }

        static byte[] Des(byte[] key, byte[] data, bool encrypt, CipherMode mode = CipherMode.ECB, byte[] iv = null)
        {
            using (DES des = DES.Create())
            {
                des.Key = key; des.Mode = Mode(mode); des.IV = iv ?? new byte[8]; des.Padding = PaddingMode.None;
                ICryptoTransform t = encrypt ? des.CreateEncryptor() : des.CreateDecryptor();
                return t.TransformFinalBlock(data, 0, data.Length);
            }
        }

        /// <summary>
        /// Applies the data variant to both halves, then encrypts each half under the whole variant
        /// key in ECB, giving the 16-byte data encryption key.
        /// </summary>
        static byte[] DataKey(byte[] currentKey)
        {
            byte[] variant = Xor(currentKey, "0000000000FF0000");
            return Tdes(variant, variant.Take(8).ToArray(), true).Concat(Tdes(variant, variant.Skip(8).ToArray(), true)).ToArray();
        }

        /// <summary>
        /// CBC-MACs the data under the left key, then decrypts the last block with the right key
        /// and re-encrypts it with the left.
        /// </summary>
        static string RetailMac(byte[] key, byte[] data)
        {
            // Zero-pads to whole blocks only when needed: 16 bytes get (8 - 0) % 8 = 0 extra, 17
            // bytes would get 7.
            byte[] padded = data.Concat(new byte[(8 - data.Length % 8) % 8]).ToArray();
            byte[] cbc = Des(key.Take(8).ToArray(), padded, true, CipherMode.CBC);
            byte[] last = cbc.Skip(cbc.Length - 8).ToArray();
            return Hex(Des(key.Take(8).ToArray(), Des(key.Skip(8).ToArray(), last, false), true));
        }

        [Fact]
        public void DecryptDataWithPinKeyGivesThePublishedPinBlock()
        {
            // The expected clear block is 041234FFFFFFFFFF XOR 0000401234567890.
            DecryptResponse r = new DecryptClient().DecryptData(new DecryptRequest { KSN = KSN1, EncryptedData = "1B9C1845EB993A7A", KeyType = KeyVariantEnum.Pin });
            // PIN 1234, PAN 4012345678909, ISO format 0
            Assert.Equal("041274EDCBA9876F", r.DecryptedData);
        }

        [Fact]
        public void DecryptDataWithDataKeyUndoesTripleDesCbc()
        {
            // Exactly 24 characters, three whole blocks, since Tdes adds no padding.
            byte[] clear = System.Text.Encoding.ASCII.GetBytes("Data of 24 bytes, padded");
            byte[] cipher = Tdes(DataKey(Hex(CURRENT_KEY1)), clear, true, CipherMode.CBC);
            DecryptResponse r = new DecryptClient().DecryptData(new DecryptRequest { KSN = KSN1, EncryptedData = Hex(cipher), KeyType = KeyVariantEnum.Data });
            Assert.Equal(Hex(clear), r.DecryptedData);
        }

        [Fact]
        public void GenerateMacUsesTheMacRequestKeyOrTheFixedKey()
        {
            string data = "4012345678909D987";
            // The 17 hex digits are padded with '0' to 32, or 16 bytes; the service must pad its
            // input the same way for the MACs to match.
            byte[] padded = Hex(data.PadRight(32, '0'));
            DecryptClient client = new DecryptClient();
            GenerateMACResponse dukpt = client.GenerateMac(new GenerateMacRequest { KSN = KSN1, DataToMAC = data, KeyDerivationType = KeyDerivationEnum.DUKPT });
            // DUKPT MAC: the counter 1 current key with the MAC request variant applied to both
            // halves.
            Assert.Equal(RetailMac(Xor(Hex(CURRENT_KEY1), "000000000000FF00"), padded), dukpt.MACedString);
            GenerateMACResponse iks = client.GenerateMac(new GenerateMacRequest { KSN = KSN1, DataToMAC = data, KeyDerivationType = KeyDerivationEnum.IKS });
            // IKS uses the BDK itself with the same variant, with no per-transaction derivation.
            Assert.Equal(RetailMac(Xor(Hex(BDK), "000000000000FF00"), padded), iks.MACedString);
            // a BDK of the caller's own replaces the test BDK
            const string OWN_BDK = "FEDCBA98765432100123456789ABCDEF";
            iks = new DecryptClient(OWN_BDK).GenerateMac(new GenerateMacRequest { KSN = KSN1, DataToMAC = data, KeyDerivationType = KeyDerivationEnum.IKS });
            Assert.Equal(RetailMac(Xor(Hex(OWN_BDK), "000000000000FF00"), padded), iks.MACedString);
        }

        [Fact]
        public void DecryptCardSwipeGivesClearTracksAndLeavesMissingOnesEmpty()
        {
            string track2 = ";4012345678909=25121010000000000000?";
            // The 36-character track is padded with NUL to 40 bytes, five blocks, which is why the
            // result is trimmed below.
            byte[] clear = System.Text.Encoding.ASCII.GetBytes(track2.PadRight(40, '\0'));
            // The swipe is encrypted under the PIN-variant key of counter 1, and the service must
            // decrypt it under that same key.
            string encrypted = Hex(Tdes(Hex(PIN_KEY1), clear, true, CipherMode.CBC));
            DecryptCardSwipeResponse r = new DecryptClient().DecryptCardSwipe(new DecryptCardSwipeRequest
            {
                EncryptedCardSwipe = new EncryptedCardSwipe { KSN = KSN1, Track2 = encrypted, MagnePrint = encrypted }
            });
            Assert.Equal(track2, r.DecryptedCardSwipe.Track2.TrimEnd('\0'));
            // MagnePrint comes back as hex of the clear bytes, padding included, while Track2
            // comes back as text.
            Assert.Equal(Hex(clear), r.DecryptedCardSwipe.MagnePrint);
            Assert.Equal("", r.DecryptedCardSwipe.Track1);
        }

        [Fact]
        public void DukptDerivationMatchesTheStandardVectors()
        {
            byte[] ik = new byte[16];
            // Counter 0 of the KSN yields the published initial key; 0 is the success status.
            Assert.Equal(0, ZaldaFen.DeriveInitialKey(Hex(BDK), Hex("FFFF9876543210E00000"), ik));
            Assert.Equal("6AC292FAA1315B4D858AB3A3D7D5933A", Hex(ik));

            byte[] left = new byte[8], right = new byte[8];
            string err = "";
            // Derives the counter 1 PIN-variant key from the initial key's two halves, writing the
            // result into left and right.
            Assert.Equal(0, ZaldaFen.DeriveCurrentKey(DUKPT_KeyVariantType.PIN_ENCRYPTION, Hex(KSN1), ik.Take(8).ToArray(), ik.Skip(8).ToArray(), left, right, ref err));
            Assert.Equal(PIN_KEY1, Hex(left) + Hex(right));

            // published current key of counter 2, with the PIN variant
            Assert.Equal(0, ZaldaFen.DUKPT_DeriveCurrentPINeKey(Hex("FFFF9876543210E00002"), Hex(BDK), left, right, ref err));
            // The published counter 2 current key with the PIN variant, derived straight from the
            // BDK.
            Assert.Equal(Hex(Xor(Hex("C46551CEF9FD24B0AA9AD834130D3BC7"), "00000000000000FF")), Hex(left) + Hex(right));

            Assert.Equal(0, ZaldaFen.DUKPT_DeriveCurrentMACResponseKey(Hex(KSN1), Hex(BDK), left, right, ref err));
            // The MAC response variant changes the fifth byte of each half of the counter 1
            // current key.
            Assert.Equal(Hex(Xor(Hex(CURRENT_KEY1), "00000000FF000000")), Hex(left) + Hex(right));

            // A variant value outside the enum's defined members must give a non-zero status.
            Assert.NotEqual(0, ZaldaFen.DUKPT_DeriveCurrentKey((DUKPT_KeyVariantType)9, Hex(KSN1), Hex(BDK), left, right, ref err));
        }

        [Fact]
        public void DesAndTripleDesMatchDotNetInEcbAndCbc()
        {
            byte[] key8 = Hex("0123456789ABCDEF"), key24 = Hex("0123456789ABCDEF23456789ABCDEF01456789ABCDEF0123");
            // Three blocks of data, and an 8-byte IV used only by the CBC calls.
            byte[] iv = Hex("1234567890ABCDEF"), data = Hex("4E6F77206973207468652074696D6520666F7220616C6C20");
            byte[] outData = new byte[data.Length];
            // outLen is passed by ref and may be rewritten, so it is reset before each call.
            int outLen = outData.Length;

            Assert.Equal(0, ZaldaFen.DES(key8, iv, DES_Type.SINGLE_DES, DES_Operation.Encrypt, CipherMode.ECB, data, data.Length, outData, ref outLen));
            Assert.Equal(Hex(Des(key8, data, true)), Hex(outData));
            outLen = outData.Length;
            Assert.Equal(0, ZaldaFen.DES(key24, iv, DES_Type.TRIPLE_DES, DES_Operation.Decrypt, CipherMode.CBC, data, data.Length, outData, ref outLen));
            using (TripleDES tdes = TripleDES.Create())
            {
                tdes.Key = key24; tdes.IV = iv; tdes.Mode = System.Security.Cryptography.CipherMode.CBC; tdes.Padding = PaddingMode.None;
                Assert.Equal(Hex(tdes.CreateDecryptor().TransformFinalBlock(data, 0, data.Length)), Hex(outData));
            }

            // These CBC calls start from an outLen of 0 rather than the buffer size.
            outLen = 0;
            Assert.Equal(0, ZaldaFen.SEncryptDataCBC(key8, iv, data, data.Length, outData, ref outLen));
            Assert.Equal(Hex(Des(key8, data, true, CipherMode.CBC, iv)), Hex(outData));
            byte[] back = new byte[data.Length];
            outLen = 0;
            Assert.Equal(0, ZaldaFen.SDecryptDataCBC(key8, iv, outData, outData.Length, back, ref outLen));
            Assert.Equal(Hex(data), Hex(back));

            byte[] key16 = Hex("0123456789ABCDEFFEDCBA9876543210");
            // TDES_OPT2 with a 16-byte key must equal two-key triple DES in ECB, and its decrypt
            // must reverse it.
            byte[] opt2 = new ZaldaFen().TDES_OPT2(key16, data);
            Assert.Equal(Hex(Tdes(key16, data, true)), Hex(opt2));
            Assert.Equal(Hex(data), Hex(new ZaldaFen().TDES_OPT2_Decrypt(key16, opt2)));

            ulong single = 0;
            // Works on 64-bit values: key and first data block are read big-endian, and only that
            // one block is encrypted.
            Assert.Equal(0, ZaldaFen.DoSingDesEncryption(ZaldaFen.ConvertByteArrayToUInt64(key8), ZaldaFen.ConvertByteArrayToUInt64(data), ref single));
            Assert.Equal(Hex(Des(key8, data.Take(8).ToArray(), true)), Hex(ZaldaFen.ConvertIntToByteArray(single)));

            // a length that is not whole blocks is refused
            outLen = 0;
            // Five bytes is not a whole block, so ECB refuses it with ERR_INVALID_LEN.
            Assert.Equal(CRYPTO_STATUS.ERR_INVALID_LEN, ZaldaFen.SEncryptDataECB(key8, data, 5, outData, ref outLen));
        }

        [Fact]
        public void CmacAndTheSessionPairRoundTripAndRejectTampering()
        {
            // NIST SP 800-38B, three-key TDEA example with a 64-bit message
            byte[] key = Hex("8AA83BF8CBDA10620BC1BF19FBB6CD58BC313D4A371CA8B5");
            ZaldaFen z = new ZaldaFen();
            // The requested length 8 gives the full 8-byte CMAC of the NIST example.
            Assert.Equal("8E8F293136283797", Hex(z.CMAC_Generate(key, Hex("6BC1BEE22E409F96"), 8)));
            // Verify accepts a 4-byte truncated MAC, and rejects it once the message's last bit is
            // flipped.
            Assert.True(z.CMAC_Verify(key, Hex("6BC1BEE22E409F96"), 8, Hex("8E8F2931")));
            Assert.False(z.CMAC_Verify(key, Hex("6BC1BEE22E409F97"), 8, Hex("8E8F2931")));

            byte[] sessionKey = Hex("0123456789ABCDEFFEDCBA9876543210"), cmacKey = Hex("FEDCBA98765432100123456789ABCDEF");
            byte[] message = System.Text.Encoding.ASCII.GetBytes("amount 12.34");
            // The 12-byte message becomes 16 bytes of ciphertext plus an 8-byte CMAC over those
            // 16, 24 bytes in all.
            byte[] sealedData = z.EncryptandCmac(sessionKey, cmacKey, message);
            Assert.Equal(24, sealedData.Length);
            Assert.Equal(Hex(z.CMAC_Generate(cmacKey, sealedData, 16)), Hex(sealedData.Skip(16).ToArray()));
            Assert.Equal(Hex(message), Hex(z.DecryptData(sessionKey, cmacKey, sealedData)));
            // Flips one bit inside the ciphertext part, so the CMAC check fails and DecryptData
            // returns null.
            sealedData[3] ^= 1;
            Assert.Null(z.DecryptData(sessionKey, cmacKey, sealedData));
        }

        [Fact]
        public void ByteHelpersKeepBigEndianOrder()
        {
            // ntohll must reverse the eight bytes here.
            Assert.Equal(0x0102030405060708UL, ZaldaFen.ntohll(0x0807060504030201UL));
            Assert.Equal("0102030405060708", Hex(ZaldaFen.ConvertIntToByteArray(0x0102030405060708UL)));
            Assert.Equal(0x0102030405060708UL, ZaldaFen.ConvertByteArrayToUInt64(Hex("0102030405060708")));
            // An input shorter than 8 bytes gives 0.
            Assert.Equal(0UL, ZaldaFen.ConvertByteArrayToUInt64(new byte[3]));
            byte[] shifted = new byte[3];
            // The low bit of each byte moves into the top bit of the next and the last one is
            // dropped: 01 03 FF becomes 00 81 FF.
            ZaldaFen.ShiftByteArrayRighOnebit(Hex("0103FF"), shifted);
            Assert.Equal("0081FF", Hex(shifted));
        }
    }
}
