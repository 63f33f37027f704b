namespace DecryptService {
    using System;
    using System.Linq;
    using System.Text;
    using JalleTro;

    public class DecryptClient {
        // Known test BDK, for demo mode only: the default when the caller gives no BDK of its own.
        private const string DEMO_BDK = "0123456789ABCDEFFEDCBA9876543210";
        private readonly string bdk;

        public DecryptClient(string bdk = DEMO_BDK) {
            this.bdk = bdk;
        }

        private static string ByteArrayToHexString(byte[] data) {
            return BitConverter.ToString(data).Replace("-", "");
        }
        private static byte[] HexStringToByteArray(string hex) {
            byte[] data = null;

            // pad with a 0 char if the string is odd aligned
            if (hex.Length % 2 == 1)
                hex = '0' + hex;

            if (hex.Length > 0)
                data = new byte[hex.Length / 2];
            for (int i = 0; i < hex.Length; i += 2) {
                string s = hex.Substring(i, 2);
                data[i / 2] = byte.Parse(s, System.Globalization.NumberStyles.HexNumber);
            }
            return data;
        }
        public DecryptResponse DecryptData(DecryptRequest request) {

            // convert the hex BDK to a byte array
            byte[] BDK = HexStringToByteArray(bdk);
            // convert the hex KSN of the request to a byte array
            byte[] KSN = HexStringToByteArray(request.KSN);

            byte[] keyLeft = new byte[8];
            byte[] keyRight = new byte[8];
            string errMsg = "";

            // DUKPT derives unique key for every transaction using the encrypted data's received KSN

            if (request.KeyType == KeyVariantEnum.Data) {
                ZaldaFen.DUKPT_DeriveCurrentDataRequesteKey(
                  KSN, BDK, keyLeft, keyRight, ref errMsg);
            } else if (request.KeyType == KeyVariantEnum.Pin) {
                ZaldaFen.DUKPT_DeriveCurrentPINeKey(
                  KSN, BDK, keyLeft, keyRight, ref errMsg);
            }

            // form the 16-byte triple DES key from both key halves
            byte[] threeDesKey = new byte[16];
            Array.Copy(keyLeft, threeDesKey, 8);
            Array.Copy(keyRight, 0, threeDesKey, 8, 8);

            byte[] iv = new byte[8];
            int decLen;
            try {
                // pad the input string with 0's until a 16-char multiple 
                // to prepare it for the 3DES operation
                decLen = (request.EncryptedData.Length + 15) / 16 * 16;
                byte[] inputData = HexStringToByteArray(request.EncryptedData.PadRight(decLen, '0'));

                byte[] outputData = new byte[inputData.Length];
                ZaldaFen.TripleDecryptDataCBC(threeDesKey, iv, inputData, inputData.Length, outputData, ref decLen);

                DecryptResponse response = new DecryptResponse();
                response.DecryptedData = ByteArrayToHexString(outputData);

                return response;
            } catch (Exception ex) {
                throw JalleTroException.GenerateError("DecryptData failed: " + ex.Message);
            }
        }

        public GenerateMACResponse GenerateMac(GenerateMacRequest request) {
            // convert the hex BDK to a byte array
            byte[] BDK = HexStringToByteArray(bdk);
            // convert the hex KSN of the request to a byte array
            byte[] KSN = HexStringToByteArray(request.KSN);

            byte[] keyLeft = new byte[8];
            byte[] keyRight = new byte[8];
            string errMsg = "";

            if (request.KeyDerivationType == KeyDerivationEnum.DUKPT) {
                ZaldaFen.DUKPT_DeriveCurrentMACReqKey(KSN, BDK, keyLeft, keyRight, ref errMsg);
            } else if (request.KeyDerivationType == KeyDerivationEnum.IKS) {
                byte[] macRequestVariant = {
                                  0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0xFF, 0x00,
                                  0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0xFF, 0x00
                              };

                byte[] fixedKey = new byte[16];
                for (int i = 0; i < 16; i++)
                    fixedKey[i] = (byte)(BDK[i] ^ macRequestVariant[i]);

                Array.Copy(fixedKey, 0, keyLeft, 0, 8);
                Array.Copy(fixedKey, 8, keyRight, 0, 8);
            }

            byte[] iv = new byte[8];

            int macLen = (request.DataToMAC.Length + 15) / 16 * 16;
            byte[] inputPlainData = HexStringToByteArray(request.DataToMAC.PadRight(macLen, '0'));
            byte[] paddedMessage = new byte[inputPlainData.Length];
            byte[] outputMac = new byte[8];

            ZaldaFen.CalculateCBC_MAC(keyLeft, keyRight, iv, inputPlainData, paddedMessage, outputMac);

            GenerateMACResponse response = new GenerateMACResponse();
            response.MACedString = ByteArrayToHexString(outputMac);

            return response;
        }
        public DecryptCardSwipeResponse DecryptCardSwipe(DecryptCardSwipeRequest request) {

            // convert the hex BDK to a byte array
            byte[] BDK = HexStringToByteArray(bdk);
            // convert the hex KSN of the encrypted card swipe to a byte array
            byte[] KSN = HexStringToByteArray(request.EncryptedCardSwipe.KSN);

            byte[] keyLeft = new byte[8];
            byte[] keyRight = new byte[8];
            string errMsg = "";

            // DUKPT derives unique key for every transaction using the encrypted data's received KSN
            ZaldaFen.DUKPT_DeriveCurrentPINeKey(KSN, BDK, keyLeft, keyRight, ref errMsg);

            // form the 16-byte triple DES key from both key halves
            byte[] threeDesKey = new byte[16];
            Array.Copy(keyLeft, threeDesKey, 8);
            Array.Copy(keyRight, 0, threeDesKey, 8, 8);

            byte[] iv = new byte[8];
            int decLen = 0;
            string Track1 = "";
            // each of the four payloads (3 tracks & magneprint) is handled separately, so if one is not populated, we just go on
            try {
                decLen = (request.EncryptedCardSwipe.Track1.Length + 15) / 16 * 16;
                byte[] inputData = HexStringToByteArray(request.EncryptedCardSwipe.Track1.PadRight(decLen, '0'));

                byte[] outputData = new byte[inputData.Length];
                ZaldaFen.TripleDecryptDataCBC(threeDesKey, iv, inputData, inputData.Length, outputData, ref decLen);
                Track1 = System.Text.Encoding.ASCII.GetString(outputData);
            } catch (Exception ex) { }

            string Track2 = "";
            try {
                decLen = (request.EncryptedCardSwipe.Track2.Length + 15) / 16 * 16;
                byte[] inputData = HexStringToByteArray(request.EncryptedCardSwipe.Track2.PadRight(decLen, '0'));

                byte[] outputData = new byte[inputData.Length];
                ZaldaFen.TripleDecryptDataCBC(threeDesKey, iv, inputData, inputData.Length, outputData, ref decLen);
                Track2 = System.Text.Encoding.ASCII.GetString(outputData);
            } catch (Exception ex) { }

            string Track3 = "";
            try {
                decLen = (request.EncryptedCardSwipe.Track3.Length + 15) / 16 * 16;
                byte[] inputData = HexStringToByteArray(request.EncryptedCardSwipe.Track3.PadRight(decLen, '0'));

                byte[] outputData = new byte[inputData.Length];
                ZaldaFen.TripleDecryptDataCBC(threeDesKey, iv, inputData, inputData.Length, outputData, ref decLen);
                Track3 = System.Text.Encoding.ASCII.GetString(outputData);
            } catch (Exception ex) { }

            string MagnePrint = "";
            try {
                decLen = (request.EncryptedCardSwipe.MagnePrint.Length + 15) / 16 * 16;
                byte[] inputData = HexStringToByteArray(request.EncryptedCardSwipe.MagnePrint.PadRight(decLen, '0'));

                byte[] outputData = new byte[inputData.Length];
                ZaldaFen.TripleDecryptDataCBC(threeDesKey, iv, inputData, inputData.Length, outputData, ref decLen);
                MagnePrint = ByteArrayToHexString(outputData);
            } catch (Exception ex) { }

            DecryptCardSwipeResponse response = new DecryptCardSwipeResponse {
                DecryptedCardSwipe = new DecryptedCardSwipe {
                    Track1 = Track1,
                    Track2 = Track2,
                    Track3 = Track3,
                    MagnePrint = MagnePrint,
                }
            };

            return response;
        }
    }
}
