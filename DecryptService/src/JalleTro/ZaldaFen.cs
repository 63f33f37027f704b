/*
 * Wraps a native DUKPT3D library for single and triple DES, CMAC, a three-pass CBC-MAC and DUKPT
 * key derivation. Static wrappers pass key bytes and an operation and mode code, as ints, to
 * native functions and return the native status, turning exceptions into
 * CRYPTO_STATUS.ERR_EXCEPTION. Callers supply output buffers along with a ref length that goes in
 * as the capacity and comes back as the bytes written. The instance methods allocate their own
 * buffers and trim results with SubArray. Key derivation takes a BDK and a KSN and yields the left
 * and right 8-byte halves of a key for a chosen variant.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace JalleTro
{
    /// <summary>
    /// Passed straight to the native derivation calls, so the declared order fixes the values 0 to
    /// 4 the native code receives; reordering or inserting members changes which variant is
    /// derived.
    /// </summary>
    public enum DUKPT_KeyVariantType : int
    {
        PIN_ENCRYPTION,

        MAC_REQUEST_OR_BOTHWAYS,

        MAC_RESPONSE,
        
        DATA_ENCRYPTION_REQUEST_OR_BOTHWAYS,

        DATA_ENCRYPTION_RESPONSE,
    };

    /// <summary>
    /// DES compares against these two values only; any other DES_Type value makes it return -1
    /// without calling native code.
    /// </summary>
    public enum DES_Type
    {
        SINGLE_DES = 1,
        TRIPLE_DES = 3
    };

    /// <summary>
    /// Cast to int and passed as the direction argument, 0 for Encrypt and 1 for Decrypt, the same
    /// literals the Triple* wrappers pass directly.
    /// </summary>
    public enum DES_Operation
    {
        Encrypt,
        Decrypt,
    }

    /// <summary>
    /// Its value, cast to int, is the mode argument of the native cipher calls; the Triple*
    /// wrappers hard-code the same 0 and 1.
    /// </summary>
    [Serializable]
    [ComVisibleAttribute(true)]
    public enum CipherMode
    {
        ECB = 0,
        CBC = 1
    }

    public class ZaldaFen
    {
        /// <summary>
        /// Fixed 24-byte buffer filled by SetSessionKey; the instance methods below take keys as
        /// parameters whose names hide this field, so they do not read it.
        /// </summary>
        public byte[] SessionKey = new byte[24];
        public byte[] SessionCMACKey = new byte[24];

        /// <summary>
        /// Copies key into the start of SessionKey; a shorter key leaves the remaining bytes of any
        /// earlier key in place, and a null key or one longer than 24 bytes throws inside BlockCopy
        /// and yields false.
        /// </summary>
        public bool SetSessionKey(byte[] key)
        {
            try
            {
                Buffer.BlockCopy(key, 0, SessionKey, 0, key.Length);
            }
            catch(Exception ex)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Same contract as SetSessionKey, applied to the 24-byte SessionCMACKey.
        /// </summary>
        public bool SetSessionCMACKey(byte[] key)
        {
            try
            {
                Buffer.BlockCopy(key, 0, SessionCMACKey, 0, key.Length);
            }
            catch(Exception ex)
            {
                return false;
            }
            return true;
        }

        public byte[] EncryptandCmac(byte[] SessionKey, byte[] SessionCMACKey, byte[] data)
        {
            // encLength goes in as the 1024-byte capacity and comes back as the number of bytes
            // written, which SubArray trims the result to.
            byte[] encData = new byte[1024];
            int encLength = 1024;
            DUKPT3D.EncryptandCalMAC(SessionKey, SessionKey.Length, SessionCMACKey, SessionCMACKey.Length, data, data.Length, encData, ref encLength);            
            return DUKPT3D.SubArray(encData, 0, encLength);
        }

        public byte[] DecryptData(byte[] SessionKey, byte[] SessionCMACKey, byte[] encdata)
        {
            // Fixed 1024-byte buffer: decLength goes in as the capacity and comes back as the
            // length actually written, which SubArray then trims to; a failed MAC check or
            // decryption returns null.
            byte[] decData = new byte[1024];
            int decLength = 1024;
            if (DUKPT3D.DecryptData(SessionKey, SessionKey.Length, SessionCMACKey, SessionCMACKey.Length, encdata, encdata.Length, decData, ref decLength) != 0)
                return null;
            return DUKPT3D.SubArray(decData, 0, decLength);
        }

        /// <summary>
        /// True only when the native verify returns 0; length sets how many bytes of input are
        /// covered, so it can be less than input.Length.
        /// </summary>
        public bool CMAC_Verify(byte[] key, byte[] input, int length, byte[] received_mac)
        {
            return DUKPT3D.DUKPT3D_CMAC_Verify(key, key.Length, input, length, received_mac) == 0;
        }

        public byte[] TDES_OPT2(byte[] key, byte[] Y)
        {
            // Capacity is twice the input length plus one block, so a 16-byte Y gets a 48-byte
            // buffer; outDataLen comes back as the length the cipher wrote.
            byte[] outData  = new byte[(Y.Length + 8) * 2];
            int outDataLen = (Y.Length + 8) * 2;
            TripleEncryptDataECB(key, Y, Y.Length, outData, ref outDataLen);
            return DUKPT3D.SubArray(outData, 0, outDataLen);
        }

        public byte[] TDES_OPT2_Decrypt(byte[] key, byte[] Y)
        {
            byte[] outData = new byte[(Y.Length + 8) * 2];
            int outDataLen = (Y.Length + 8) * 2;
            // Decrypts in ECB mode, as TDES_OPT2 encrypts.
            TrippleDecryptDataECB(key, Y, Y.Length, outData, ref outDataLen);
            return DUKPT3D.SubArray(outData, 0, outDataLen);
        }

        public byte[] CMAC_Generate(byte[] key, byte[] input, int length)
        {
            // The MAC comes back as a fresh 8-byte array filled by the native call.
            byte[] output = new byte[8];
            DUKPT3D.DUKPT3D_CMAC_Generate(key, key.Length, input, length,output);
            return output;
        }

        /// <summary>
        /// Unlike the wrappers below, it passes a zero outputLen through unchanged instead of
        /// replacing it with the buffer size.
        /// </summary>
        public static int DES(byte[] key, byte[] IV, DES_Type enumDESType, DES_Operation enumDESOp, CipherMode cipherMode,
            byte[] inputData, int inputLen, byte[] outputData, ref int outputLen)
        {
            // Stays -1 when enumDESType matches neither branch.
            int ret = -1;
            try
            {
                // The DES type picks the native call; the operation's value (0 encrypt, 1 decrypt)
                // is the direction and the cipher mode's value (0 ECB, 1 CBC) the mode; any other
                // type leaves ret at -1.
                if (enumDESType == DES_Type.SINGLE_DES)
                {
                    ret = DUKPT3D.DUKPT3D_Decipher1Data(key, key.Length, IV, IV.Length, inputData, inputLen, outputData,
                               ref outputLen, (int)enumDESOp, (int)cipherMode);
                }
                else if (enumDESType == DES_Type.TRIPLE_DES)
                {
                    ret = DUKPT3D.DUKPT3D_DecipherData(key, key.Length, IV, IV.Length, inputData, inputLen, outputData,
                               ref outputLen, (int)enumDESOp, (int)cipherMode);
                }
            }
            catch
            {
                ret = CRYPTO_STATUS.ERR_EXCEPTION;
            }
            return ret;
        }

        /// <summary>
        /// An outputLen of 0 means use the whole output buffer and becomes outputData.Length before
        /// the native call; any exception, including one from a null buffer, becomes ERR_EXCEPTION.
        /// </summary>
        public static int SDecryptDataECB(byte[] key, byte[] inputData, int inputLen, byte[] outputData, ref int outputLen)
        {
            try
            {
                if(outputLen == 0)
                {
                    outputLen = outputData.Length;
                }
                return DUKPT3D.DUKPT3D_SDecryptDataECB(key, inputData, inputLen, outputData, ref outputLen);
            }
            catch
            {
                return CRYPTO_STATUS.ERR_EXCEPTION;
            }
        }

        /// <summary>
        /// Same outputLen rule as SDecryptDataECB, with an IV for CBC mode.
        /// </summary>
        public static int SDecryptDataCBC(byte[] key, byte[] IV, byte[] inputData, int inputLen, byte[] outputData, ref int outputLen)
        {
            try
            {
                if (outputLen == 0)
                {
                    outputLen = outputData.Length;
                }
                return DUKPT3D.DUKPT3D_SDecryptDataCBC(key, IV, inputData, inputLen, outputData, ref outputLen);
            }
            catch
            {
                return CRYPTO_STATUS.ERR_EXCEPTION;
            }       
        }

        /// <summary>
        /// Encrypting counterpart of SDecryptDataECB, with the same outputLen rule.
        /// </summary>
        public static int SEncryptDataECB(byte[] key, byte[] inputData, int inputLen, byte[] outputData, ref int outputLen)
        {
            try
            {
                if (outputLen == 0)
                {
                    outputLen = outputData.Length;
                }
                return DUKPT3D.DUKPT3D_SEncryptDataECB(key, inputData, inputLen, outputData, ref outputLen);
            }
            catch
            {
                return CRYPTO_STATUS.ERR_EXCEPTION;
            }
        }

        /// <summary>
        /// Key, input block and result are single 64-bit integers rather than byte arrays; the
        /// native status is returned and the result arrives through enc_data_out.
        /// </summary>
        public static int DoSingDesEncryption(UInt64 key, UInt64 data_in, ref UInt64 enc_data_out)
        {
            return DUKPT3D.DUKPT3D_DoDes2(key, data_in, out enc_data_out, 0);
        }

        /// <summary>
        /// CBC encrypting counterpart; CalculateCBC_MAC uses it for its chaining pass.
        /// </summary>
        public static int SEncryptDataCBC(byte[] key, byte[] IV, byte[] inputData, int inputLen, byte[] outputData, ref int outputLen)
        {
            try
            {
                if (outputLen == 0)
                {
                    outputLen = outputData.Length;
                }
                return DUKPT3D.DUKPT3D_SEncryptDataCBC(key, IV, inputData, inputLen, outputData, ref outputLen);
            }
            catch
            {
                return CRYPTO_STATUS.ERR_EXCEPTION;
            }
        }

        /// <summary>
        /// Triple DES through DUKPT3D_DecipherData, whose trailing 0, 0 select Encrypt and ECB as
        /// in DES; tmpIV is a zeroed 8-byte placeholder because the native call takes an IV even in
        /// ECB mode.
        /// </summary>
        public static int TripleEncryptDataECB(byte[] key, byte[] inputData, int inputLen, byte[] outputData, ref int outputLen)
        {
            byte[] tmpIV = new byte[8];
            try
            {
                if (outputLen == 0)
                {
                    outputLen = outputData.Length;
                }
                return DUKPT3D.DUKPT3D_DecipherData(key, key.Length, tmpIV, 8, inputData, inputLen, outputData, ref outputLen, 0, 0);
            }
            catch
            {
                return CRYPTO_STATUS.ERR_EXCEPTION;
            }
        }

        /// <summary>
        /// Same call with direction 1 (Decrypt); TDES_OPT2_Decrypt goes through here.
        /// </summary>
        public static int TrippleDecryptDataECB(byte[] key, byte[] inputData, int inputLen, byte[] outputData, ref int outputLen)
        {
            byte[] tmpIV = new byte[8];
            try
            {
                if (outputLen == 0)
                {
                    outputLen = outputData.Length;
                }
                return DUKPT3D.DUKPT3D_DecipherData(key, key.Length, tmpIV, 8, inputData, inputLen, outputData, ref outputLen, 1, 0);
            }
            catch
            {
                return CRYPTO_STATUS.ERR_EXCEPTION;
            }

        }

        /// <summary>
        /// Direction 0 with mode 1 (CBC); the IV length is passed as 8 whatever IV.Length is, so IV
        /// must hold at least 8 bytes.
        /// </summary>
        public static int TripleEncryptDataCBC(byte[] key, byte[] IV, byte[] inputData, int inputLen,
            byte[] outputData, ref int outputLen)
        {
            try
            {
                if (outputLen == 0)
                {
                    outputLen = outputData.Length;
                }
                return DUKPT3D.DUKPT3D_DecipherData(key, key.Length, IV, 8, inputData, inputLen, outputData, ref outputLen, 0, 1);
            }
            catch
            {
                return CRYPTO_STATUS.ERR_EXCEPTION;
            }
        }

        /// <summary>
        /// Direction 1 with mode 1: triple-DES CBC decryption, with the same 8-byte IV requirement.
        /// </summary>
        public static int TripleDecryptDataCBC(byte[] key, byte[] IV, byte[] inputData, int inputLen,
            byte[] outputData, ref int outputLen)
        {
            try
            {
                if (outputLen == 0)
                {
                    outputLen = outputData.Length;
                }

                return DUKPT3D.DUKPT3D_DecipherData(key, key.Length, IV, 8, inputData, inputLen, outputData, ref outputLen, 1, 1);
            }
            catch
            {
                return CRYPTO_STATUS.ERR_EXCEPTION;
            }
        }

        /// <summary>
        /// Two-key form: the left key is also the final key, giving a left, right, left sequence;
        /// the padding count the full overload reports is discarded.
        /// </summary>
        public static int CalculateCBC_MAC(byte[] pubKeyLeft, byte[] pubKeyRight, byte[] IV,byte[] pubData2bMACed, byte[] pubPaddedMACMsg, byte[] pubMAC)
        {
            int intRet = 0;
            int iPaddingBytes = 0;
            byte[] pmLastKey = new byte[pubKeyLeft.Length];
            
            Buffer.BlockCopy(pubKeyLeft, 0, pmLastKey, 0, pubKeyLeft.Length); // pmLastKey = pubKeyLeft

            intRet = CalculateCBC_MAC(pubKeyLeft, pubKeyRight, pmLastKey, IV, pubData2bMACed, pubPaddedMACMsg, ref iPaddingBytes, pubMAC);
            return intRet;
        }

        /// <summary>
        /// pubMAC must hold at least 8 bytes and pubPaddedMACMsg at least the padded length; on any
        /// nonzero status the method returns before writing either.
        /// </summary>
        public static int CalculateCBC_MAC(byte[] pubKeyLeft, byte[] pubKeyRight, byte[] pubKeyLast, byte[] IV, byte[] pubData2bMACed, byte[] pubPaddedMACMsg, ref int iPaddingBytes,
           byte[] pubMAC)
        {
            int intRet = 0;

            iPaddingBytes = 0;
            int iOutStringLen = 0;

            // Empty input is rejected with ERR_INVALID_LEN before any padding or encryption.
            if (pubData2bMACed.Length == 0)
                return CRYPTO_STATUS.ERR_INVALID_LEN;

            // Pads up to the next multiple of 8: 13 bytes gives 13 % 8 = 5, so 3 padding bytes and
            // a 16-byte string, while 16 bytes needs none.
            if ((pubData2bMACed.Length > 0) && (0 != (pubData2bMACed.Length % 8)))
                iPaddingBytes = (8 - (pubData2bMACed.Length % 8));

            iOutStringLen = pubData2bMACed.Length + iPaddingBytes;

            byte[] strOutdata = new byte[iOutStringLen];
            strOutdata[2] = 255;
            // The loop leaves the buffer all zero, so the padding after the copied data is zero
            // bytes.
            for (int i = 0; i < strOutdata.Length; i++)
                strOutdata[i] = 0;
            if (intRet != 0)
                return intRet;

            Buffer.BlockCopy(pubData2bMACed, 0, strOutdata, 0, pubData2bMACed.Length);
            // tmpOutput goes in as the capacity of tmpOutDataPointer, the data length plus one
            // block (21 for 13 bytes), and comes back as the bytes the CBC pass wrote.
            int tmpOutput = pubData2bMACed.Length + 8;

            byte[] tmpOutDataPointer = new byte[pubData2bMACed.Length + 8];

            //  ********************** CBC of pubdata with pubKeyLeft and IV  *************************************        

            intRet = SEncryptDataCBC(pubKeyLeft, IV, strOutdata, strOutdata.Length, tmpOutDataPointer, ref tmpOutput);

            if (intRet != 0)
                return intRet;

            // Trimming to the written length puts the final ciphertext block at tmpOutput - 8 for
            // the copy below.
            Array.Resize(ref tmpOutDataPointer, tmpOutput);
            byte[] pbOutputData = new byte[8];

            //************************************** take the last block 
            Array.Copy(tmpOutDataPointer, tmpOutput - 8, pbOutputData, 0, 8);
            // Reset because the CBC call overwrote it with its output length; the ECB calls below
            // work on the 8-byte block in place.
            tmpOutput = pubData2bMACed.Length + 8;

            //  *********************** decrypt with pubKeyRight  *******************

            intRet = SDecryptDataECB(pubKeyRight, pbOutputData, pbOutputData.Length, pbOutputData, ref tmpOutput);

            if (intRet != 0)
                return intRet;

            //  ************************** lastly encrypt with pubKeyLast and take MAC  *********************

            tmpOutput = pubData2bMACed.Length + 8;
            intRet = SEncryptDataECB(pubKeyLast, pbOutputData, pbOutputData.Length, pbOutputData, ref tmpOutput);

            if (intRet != 0)
                return intRet;

            // Reached only when all three passes returned 0; the MAC is the full 8-byte result.
            Array.Copy(pbOutputData, 0, pubMAC, 0, pbOutputData.Length);

            // Returns the zero-padded message that was actually MACed.
            Buffer.BlockCopy(strOutdata, 0, pubPaddedMACMsg, 0, strOutdata.Length);

            return 0;
        }

        /// <summary>
        /// Direct pass-through to the native ntohll.
        /// </summary>
        public static UInt64 ntohll(UInt64 iNumber)
        {
            return (DUKPT3D.ntohll(iNumber));
        }

        /// <summary>
        /// On little-endian hosts the value goes through ntohll before BitConverter writes its
        /// bytes in host order; on big-endian hosts it is written directly; any exception yields
        /// null.
        /// </summary>
        public static byte[] ConvertIntToByteArray(UInt64 UI64)
        {
            try
            {
                if (BitConverter.IsLittleEndian)
                {
                    UI64 = ntohll(UI64);
                }

                return BitConverter.GetBytes(UI64);
            }
            catch(Exception ex)
            {
                return null;
            }
        }

        /// <summary>
        /// Reads the first 8 bytes in host order and passes the result through ntohll; a null array
        /// or one shorter than 8 bytes throws inside, and the method returns 0, which looks the
        /// same as a real zero.
        /// </summary>
        public static UInt64 ConvertByteArrayToUInt64(byte[] b)
        {
            try
            {
                return ntohll(BitConverter.ToUInt64(b, 0));
            }
            catch (Exception ex)
            {
            }
            return 0;
        }

        //Take BDK. Take KSN, derive Initial Key and return the derived key.        
        public static int DeriveInitialKey(byte[] bdk, byte[] ksn_in, byte[] pIEK)
        {
            // bdk must hold at least 16 bytes: the first 8 become the left half and the next 8 the
            // right half.
            int ret = 0;
            byte[] bdkLeft = new byte[8];
            byte[] bdkRight = new byte[8];
            byte[] initialKeyLeft = new byte[8];
            byte[] initialKeyRight = new byte[8];
            Buffer.BlockCopy(bdk, 0, bdkLeft, 0, 8);
            Buffer.BlockCopy(bdk, 8, bdkRight, 0, 8);
            ret = DUKPT3D.DUKPT3D_DeriveIK2(bdkLeft, bdkRight, ksn_in, initialKeyLeft, initialKeyRight);
            // The halves are copied into pIEK even when ret is nonzero, so pIEK needs 16 bytes and
            // callers must check ret before using it.
            Buffer.BlockCopy(initialKeyLeft, 0, pIEK, 0, 8);
            Buffer.BlockCopy(initialKeyRight, 0, pIEK, 8, 8);
            return ret;
         }

        //Take the Initial Key and return derived key (current key)
        public static int DeriveCurrentKey(DUKPT_KeyVariantType eKeyType, byte[] pIKSN, byte[] pLeftILPK, byte[] pRightILPK,
            byte[] pResultKeyLeft, byte[] pResultKeyRight, ref string errstr)
        {
            int ret = 0;
            // The native call writes any error text into sb, which is handed back through errstr.
            StringBuilder sb = new StringBuilder();
             ret = DUKPT3D.DUKPT3D_DeriveCurrentKey(eKeyType, pIKSN, pLeftILPK, pRightILPK, pResultKeyLeft, pResultKeyRight, sb);
            errstr = sb.ToString();
            return ret;
        }

        /// <summary>
        /// Shifts the whole array right by one bit as one big-endian bit string: each byte's low
        /// bit moves into the next byte's top bit, the first byte's top bit becomes 0 and the last
        /// byte's low bit is dropped, so {0x03, 0x00} becomes {0x01, 0x80}.
        /// </summary>
        public static int ShiftByteArrayRighOnebit(byte[] input, byte[] output)
        {
            byte bits_from_last_byte = 0;
            int i = 0;
            byte _8bitsMask = 128; //0b 1000 0000;
            // An output shorter than input throws partway, leaving the bytes already shifted, and
            // the method returns ERR_EXCEPTION.
            try
            {
                for (i = 0; i < input.Length; i++)
                {
                    output[i] = ((byte)(input[i] >> 1));
                    output[i] |= bits_from_last_byte;
                    if ((input[i] & 0x01) == 0x01)
                    {
                        bits_from_last_byte = _8bitsMask;
                    }
                    else
                    {
                        bits_from_last_byte = 0;
                    }
                }
            }
            catch (Exception ex)
            {
                return CRYPTO_STATUS.ERR_EXCEPTION;
            }
            return 0;
        }
        // Take the BDK, KSN, output is the derived Current Key
        public static int DUKPT_DeriveCurrentKey(DUKPT_KeyVariantType eKeyType, byte[] pKSN,byte[] pBDK,byte[] pCurKeyLeft, byte[] pCurKeyRight,ref string errstr)
        {
            // Has no try block, so exceptions from the native call reach the caller; the four
            // wrappers below catch them.
            int ret = 0;
            StringBuilder sb = new StringBuilder();
            ret = DUKPT3D.DUKPT3D_DeriveCurrentKeyFromBDK(eKeyType, pBDK, pKSN, pCurKeyLeft, pCurKeyRight, sb);
            errstr = sb.ToString();
            return ret;
        }


        /// <summary>
        /// Fixes the MAC request variant; an exception sets errstr to its message and returns
        /// ERR_EXCEPTION instead of propagating.
        /// </summary>
        public static int DUKPT_DeriveCurrentMACReqKey(byte[] pKSN, byte[] pBDK, byte[] pCurKeyLeft, byte[] pCurKeyRight, ref string errstr)
        {
            int ret = 0;
            try
            {
                ret = ZaldaFen.DUKPT_DeriveCurrentKey(JalleTro.DUKPT_KeyVariantType.MAC_REQUEST_OR_BOTHWAYS, pKSN, pBDK, pCurKeyLeft, pCurKeyRight, ref errstr);
            }
            catch (Exception ex) { errstr = ex.Message; ret = CRYPTO_STATUS.ERR_EXCEPTION;}
            return ret;
        }

        /// <summary>
        /// Same as the MAC request wrapper, with the MAC_RESPONSE variant.
        /// </summary>
        public static int DUKPT_DeriveCurrentMACResponseKey(byte[] pKSN, byte[] pBDK, byte[] pCurKeyLeft, byte[] pCurKeyRight, ref string errstr)
        {
            int ret = 0;
            try
            {
                ret = ZaldaFen.DUKPT_DeriveCurrentKey(JalleTro.DUKPT_KeyVariantType.MAC_RESPONSE, pKSN, pBDK, pCurKeyLeft, pCurKeyRight, ref errstr);
            }
            catch (Exception ex) { errstr = ex.Message; ret = CRYPTO_STATUS.ERR_EXCEPTION; }
            return ret;
        }

        /// <summary>
        /// Same wrapper pattern, with the PIN_ENCRYPTION variant.
        /// </summary>
        public static int DUKPT_DeriveCurrentPINeKey(byte[] pKSN, byte[] pBDK, byte[] pCurKeyLeft, byte[] pCurKeyRight, ref string errstr)
        {
            int ret = 0;
            try
            {
                ret = ZaldaFen.DUKPT_DeriveCurrentKey(JalleTro.DUKPT_KeyVariantType.PIN_ENCRYPTION, pKSN, pBDK, pCurKeyLeft, pCurKeyRight, ref errstr);
            }
            catch (Exception ex) { errstr = ex.Message; ret = CRYPTO_STATUS.ERR_EXCEPTION; }
            return ret;
        }

        /// <summary>
        /// Same wrapper pattern, with the DATA_ENCRYPTION_REQUEST_OR_BOTHWAYS variant.
        /// </summary>
        public static int DUKPT_DeriveCurrentDataRequesteKey(byte[] pKSN, byte[] pBDK, byte[] pCurKeyLeft, byte[] pCurKeyRight, ref string errstr)
        {
            int ret = 0;
            try
            {
                ret = ZaldaFen.DUKPT_DeriveCurrentKey(JalleTro.DUKPT_KeyVariantType.DATA_ENCRYPTION_REQUEST_OR_BOTHWAYS, pKSN, pBDK, pCurKeyLeft, pCurKeyRight, ref errstr);
            }
            catch (Exception ex) { errstr = ex.Message; ret = CRYPTO_STATUS.ERR_EXCEPTION; }
            return ret;
        }
    }
}
