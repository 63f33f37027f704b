/*
 * Defines one test command per operation of the PIN pad library. Each class passes its function
 * name to the TEST_MTPPSCRA base, and its execute method drives the shared m_IPAD device object
 * and reports results through printMessage. Most commands override executeDelay to call the base
 * with wait forced to false. requestResponse, requestPIN and selectCreditDebit keep the base
 * version instead, and clear the static TEST_MTPPSCRA.Busy flag either when the start call fails
 * or when the device callback arrives. TUpdateEMVTagsFromXML reads an XML tag file, frames and
 * pads each complete tag, and sends it with requestSetEMVTagsSync, one call per tag.
 */
using System;
using System.IO;
using System.Resources;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using System.Data;
using TelsaLio.MTPPSCRA;
using System.Xml.Serialization;

namespace MTPPSCRACS_Demo
{
    class TGetDeviceConfig : TEST_MTPPSCRA
    {
        public TGetDeviceConfig():base("getDeviceConfig")
        { }
        public override void execute()
        {
            // The header line is printed before the device call, so it appears even if that call
            // blocks or throws.
            printMessage(string.Format("{0} -> {1}: ", MethodInfo.GetCurrentMethod().Name, FUNCTION_NAME));
            // opStatus is passed by ref and filled by the call, and the returned bytes are printed
            // as hex in the next line.
            byte[] data = m_IPAD.requestDeviceConfigurationForInformation(ref opStatus);
            printMessage(string.Format("{0} -> {1} : status={2}, data={3}\r\n", MethodInfo.GetCurrentMethod().Name, FUNCTION_NAME, opStatus, TelsaLio.utils.ByteArrayToHexString(data)));
        }
        /// <summary>
        /// Ignores the caller's wait flag and always forwards false with the same timeout; the same
        /// override recurs in most classes below.
        /// </summary>
        public override void executeDelay(bool wait, int timeOut)
        {
            base.executeDelay(false, timeOut);
        }
    }

    class TGetIPADInfoData : TEST_MTPPSCRA
    {
        public TGetIPADInfoData():base("getIPADInfoData")
        { }
        public override void execute()
        {
            // The info object is read synchronously, and each field goes on its own line separated
            // by \n rather than the \r\n used by the other commands.
            TelsaLio.MTPPSCRA.IPADDevInfo info = m_IPAD.getIPADInfoData();

            StringBuilder sb = new StringBuilder();
            sb.Append(FUNCTION_NAME);
            sb.Append("\nDevicePath:" + info.DevicePath);
            sb.Append("\nModel:" + info.Model);
            sb.Append("\nSerial:" + info.Serial);
            sb.Append("\nVersion:" + info.Version);
            printMessage(sb.ToString());
        }

        public override void executeDelay(bool wait, int timeOut)
        {
            base.executeDelay(false, timeOut);
        }
    }

    class TGetDeviceConnectedState : TEST_MTPPSCRA
    {
        public TGetDeviceConnectedState():base("getDeviceConnectedState")
        { }
        public override void execute()
        {
           // isDeviceConnected is read once as a property and printed as True or False.
           bool state = m_IPAD.isDeviceConnected;
           printMessage(string.Format("{0} -> {1} : Connection State={2}\r\n", MethodInfo.GetCurrentMethod().Name, FUNCTION_NAME, state));
        }
        
        public override void executeDelay(bool wait, int timeOut)
        {
            base.executeDelay(false, timeOut);
        }
    
    }

    class TGetSessionState : TEST_MTPPSCRA
    {
        public TGetSessionState():base("getSessionState")
        { }
        public override void execute()
        {
            // The session state comes back as a long and is printed as a plain number without
            // interpretation.
            long state = m_IPAD.getSessionState();
            printMessage(string.Format("{0} -> {1} : Session State={2}\r\n", MethodInfo.GetCurrentMethod().Name, FUNCTION_NAME, state));
        }

        public override void executeDelay(bool wait, int timeOut)
        {
            base.executeDelay(false, timeOut);
        }
    }




    class TRequestResponse : TEST_MTPPSCRA
    {
        public TRequestResponse():base("requestResponse")
        { }

        public override void execute()
        {
            printMessage(string.Format("{0} -> {1}: ", MethodInfo.GetCurrentMethod().Name, FUNCTION_NAME));

            // A fixed hex request string is converted to bytes and sent as a big block with type
            // 6; the response is requested only if that send returns 0.
            string requestString = "03081338250059657307703825004E6F1A401E150041636365707420446562697420243535352E30303F";
            byte[] sendData = TelsaLio.utils.HexStringToByteArray(requestString);
            retCode = m_IPAD.sendBigBlockData(6, sendData, ref opStatus);
            printMessage(string.Format("{0} -> {1} -> (sendBigBlockData): retCode={2}", MethodInfo.GetCurrentMethod().Name, FUNCTION_NAME, retCode));
            if(retCode == 0)
            {
                // ackType 255 and responseType 5 are passed to requestResponse unchanged, together
                // with WAIT_TIME and TONE, which are not set in this class.
                byte ackType = 255;
                byte responseType = 5;
                retCode = m_IPAD.requestResponse(WAIT_TIME, ackType, responseType, TONE);

                printMessage(string.Format("{0} -> {1} -> requestResponse: retCode = {2}\r\n", MethodInfo.GetCurrentMethod().Name, FUNCTION_NAME, retCode));
            }
            // The status code is read even when the send failed, so a failed send or a non-zero
            // device status clears Busy at once; otherwise Busy stays set until onKeyInput runs.
            opStatus = m_IPAD.getStatusCode();
            if ((retCode != 0) || (opStatus != 0)) {
                TEST_MTPPSCRA.Busy = false;
            }
        }

        /// <summary>
        /// Key input is the completion event for this command: the base handler runs first, then
        /// Busy is cleared.
        /// </summary>
        public override void onKeyInput(byte status, byte key)
        {
            base.onKeyInput(status, key);
            TEST_MTPPSCRA.Busy = false;
        }
    }
    class TCancelOperation : TEST_MTPPSCRA
    {
        public TCancelOperation():base("cancelOperation")
        { }

        public override void execute()
        {
            // The return value of cancelOperation is stored in the shared retCode and printed; no
            // status code is read.
            retCode = m_IPAD.cancelOperation();
            printMessage(string.Format("{0} -> {1} : retCode = {2}\r\n", MethodInfo.GetCurrentMethod().Name, FUNCTION_NAME, retCode));
        }
        public override void executeDelay(bool wait, int timeOut)
        {
            base.executeDelay(false, timeOut);
        }
    }  
    class TRequestDeviceStatus : TEST_MTPPSCRA
    {
        public TRequestDeviceStatus():base("requestDeviceStatus")
        { }

        public override void execute()
        {
            // The DEV_STATE_STAT fields are printed as returned; opStatus is filled by ref but not
            // printed.
            TelsaLio.MTPPSCRA.DEV_STATE_STAT devState = m_IPAD.requestDeviceStatus(ref opStatus);
            printMessage(string.Format("{0} -> {1}: SessionState={2}, DeviceState={3},  DeviceStatus={4}, DevCertStatus={5}, HWStatus={6}", 
                MethodInfo.GetCurrentMethod().Name, FUNCTION_NAME, devState.nSessionState, devState.nDeviceState, devState.nDeviceStatus, devState.nDevCertStatus, devState.nHWStatus));
        }
        public override void executeDelay(bool wait, int timeOut)
        {
            base.executeDelay(false, timeOut);
        }
    }    
    class TRequestPIN : TEST_MTPPSCRA
    {
        public TRequestPIN():base("requestPIN")
        { }

        public override void execute()
        {
            // displayMessage 4 and language 6 are passed to requestPIN unchanged, while
            // MESSAGE_ID, TONE and OPTION are not set in this class.
            byte displayMessage = 4;
            byte language = 6;
            // PIN entry is only attempted after the setPAN call succeeds; if it fails, Busy is
            // cleared here.
            retCode = m_IPAD.setPAN(PAN);

            printMessage(string.Format("{0} -> {1} -> setPAN: retCode={2}\r\n", MethodInfo.GetCurrentMethod().Name, FUNCTION_NAME, retCode));
            if (retCode == 0)
            {
                retCode = m_IPAD.requestPIN(WAIT_TIME, MESSAGE_ID, displayMessage, language, TONE, OPTION, ",");
                // A zero return with status code 139 while MESSAGE_ID is 1 or 2 prints a hint to
                // set the amount first, and Busy is then cleared below if the status read there is
                // still non-zero.
                if (retCode == 0 && m_IPAD.getStatusCode() == 139)
                {
                    if (MESSAGE_ID == 1 || MESSAGE_ID == 2)
                    {
                        printMessage(string.Format("Error: Please SetAmount then click this RequestPIN.\r\n"));
                    }
                }

                opStatus = m_IPAD.getStatusCode();
                if ((retCode != 0) || (opStatus != 0)) {
                    TEST_MTPPSCRA.Busy = false;
                }
            }
            else
            {
                TEST_MTPPSCRA.Busy = false;
            }
            // This line is printed on both branches, so after a setPAN failure the retCode shown
            // is still the setPAN result.
            printMessage(string.Format("{0} -> {1} -> requestPin: retCode={2}\r\n", MethodInfo.GetCurrentMethod().Name, FUNCTION_NAME, retCode));
        }


         /// <summary>
         /// The PIN-complete callback ends the command: the base handler runs, then Busy is
         /// cleared.
         /// </summary>
         public override void onPINRequestComplete(string pinData)
        {
            base.onPINRequestComplete(pinData);
            TEST_MTPPSCRA.Busy = false;
        }
    }
    /*
     * get KSN, EPB  and Statuscode for PIN Data
     */
    class TGetPINData : TEST_MTPPSCRA
    {
        public TGetPINData():base("getPinData")
        { }

        public override void execute()
        {
            printMessage(string.Format("{0} -> {1}\r\n", MethodInfo.GetCurrentMethod().Name, FUNCTION_NAME));

            // Builds one line of the form KSN,EPB,status followed by \r\n, reading m_IPAD.pin and
            // getStatusCode before the session is ended and the buffer cleared.
            StringBuilder sb = new StringBuilder();
            sb.Append(m_IPAD.pin.KSN);
            sb.Append("," + m_IPAD.pin.EPB);
            sb.Append("," + m_IPAD.getStatusCode());

            sb.Append("\r\n");

            // The line is handed straight to the base PIN-complete handler, so Busy is not cleared
            // here as it is in TRequestPIN; endSession(0) and clearBuffer run only after that.
            base.onPINRequestComplete(sb.ToString());
            m_IPAD.endSession(0);
            m_IPAD.clearBuffer();
        }
        public override void executeDelay(bool wait, int timeOut)
        {
            base.executeDelay(false, timeOut);
        }
    }

    class TGetCardDataInfo : TEST_MTPPSCRA
    {
        public TGetCardDataInfo():base("getCardData")
        { }

        public override void execute()
        {
            printMessage(string.Format("{0} -> {1}\r\n", MethodInfo.GetCurrentMethod().Name, FUNCTION_NAME));
            // Calls the base card-complete handler with an empty string, then ends the session
            // with message 0, in that order.
            base.onCardRequestComplete("");
            m_IPAD.endSession(0);
        }
        public override void executeDelay(bool wait, int timeOut)
        {
            base.executeDelay(false, timeOut);
        }
    }
    class TSetPAN : TEST_MTPPSCRA
    {
        public TSetPAN() : base("setPAN")
        { }

        public override void execute()
        {       
            // setPAN is sent on its own; opStatus is refreshed from the device, but only retCode
            // is printed.
            retCode = m_IPAD.setPAN(PAN);
            opStatus = m_IPAD.getStatusCode();
            printMessage(string.Format("{0} -> {1} : retCode = {2}\r\n", MethodInfo.GetCurrentMethod().Name, FUNCTION_NAME, retCode));
        }
        public override void executeDelay(bool wait, int timeOut)
        {
            base.executeDelay(false, timeOut);
        }
        
    }
   
    class TEndSession : TEST_MTPPSCRA
    {
        public TEndSession():base("endSession")
        { }

        public override void execute()
        {
            // Ends the session with the current MESSAGE_ID, whereas the PIN data and card data
            // commands always end it with 0.
            retCode = m_IPAD.endSession(MESSAGE_ID);
            printMessage(string.Format("{0} -> {1} : retCode = {2}\r\n", MethodInfo.GetCurrentMethod().Name, FUNCTION_NAME, retCode));
        }
        public override void executeDelay(bool wait, int timeOut)
        {
            base.executeDelay(false, timeOut);
        }
    }

    class TSelectCreditDebit: TEST_MTPPSCRA
    {
        public TSelectCreditDebit():base("selectCreditDebit")
        { }

        public override void execute()
        {
            // As in requestResponse, Busy is cleared here only on a non-zero return or status;
            // otherwise it stays set until onKeyInput.
            retCode = m_IPAD.selectCreditDebit(WAIT_TIME, TONE);
            printMessage(string.Format("{0} -> {1} : retCode = {2}\r\n", MethodInfo.GetCurrentMethod().Name, FUNCTION_NAME, retCode));
            opStatus = m_IPAD.getStatusCode();
            if ((retCode != 0) || (opStatus != 0)) {
                TEST_MTPPSCRA.Busy = false;
            }
        }
        /// <summary>
        /// The key choice ends the command: the base handler runs, then Busy is cleared.
        /// </summary>
        public override void onKeyInput(byte status, byte key)
        {
            base.onKeyInput(status, key);
            TEST_MTPPSCRA.Busy = false;
        }
    }

    class TUpdateFirmware : TEST_MTPPSCRA
    {
        public TUpdateFirmware()
            : base("updateFirmware")
        { }
        /// <summary>
        /// Runs execute directly from the dialog hook and returns false.
        /// </summary>
        public override bool showAppDialog()
        {
            execute();
            return false;
        }
        public override void execute()
        {
            // The && short-circuit keeps isDeviceOpened from being called when m_IPAD is null, and
            // deviceConnected is then false.
            bool deviceConnected = m_IPAD != null && m_IPAD.isDeviceOpened();
            // The utility form receives the log area, the opened state and DeviceOpenString, and
            // is shown modally with the log area as owner, so execute blocks until the form
            // closes.
            MTPPSCRAUtility.Utility form = new MTPPSCRAUtility.Utility(m_userLogArea, false, deviceConnected, DeviceOpenString);
            form.ShowDialog(m_userLogArea);
            // retCode is not assigned in this method, so the value printed is whatever the shared
            // field last held.
            printMessage(string.Format("{0} -> {1} : retCode = {2}\r\n", MethodInfo.GetCurrentMethod().Name, FUNCTION_NAME, retCode));
        }
        public override void executeDelay(bool wait, int timeOut)
        {
            base.executeDelay(false, timeOut);
        }
        /// <summary>
        /// Incoming data is only printed as hex; nothing else is done with it.
        /// </summary>
        public override void onDataReady(byte[] data)
        {
            printMessage(string.Format("{0} : data={1}\r\n", MethodInfo.GetCurrentMethod().Name, TelsaLio.utils.ByteArrayToHexString(data)));
        }
    }
    class TGetKeyInfo : TEST_MTPPSCRA
    {
        public TGetKeyInfo():base("getKeyInfo")
        { }

        public override void execute()
        {
            // Queries key info with argument 1 and prints the returned string as it is.
            string keyInfo = m_IPAD.getKeyInfo(1);
            printMessage(string.Format("\r\n{0} -> {1} : = {2}\r\n", MethodInfo.GetCurrentMethod().Name, FUNCTION_NAME, keyInfo));
        }
        public override void executeDelay(bool wait, int timeOut)
        {
            base.executeDelay(false, timeOut);
        }

    }
    class TGetAMKInfo : TEST_MTPPSCRA
    {
        public TGetAMKInfo():base("getAMKInfo")
        { }

        public override void execute()
        {
            // The AMKInfo object is formatted through {2}, so its ToString output is what gets
            // printed.
            TelsaLio.MTPPSCRA.AMKInfo keyInfo = m_IPAD.getAMKInfo();
            printMessage(string.Format("\r\n{0} -> {1} : = {2}\r\n", 
                MethodInfo.GetCurrentMethod().Name, FUNCTION_NAME, keyInfo));
        }
        public override void executeDelay(bool wait, int timeOut)
        {
            base.executeDelay(false, timeOut);
        }
    }

    class TRequestKernelInfo : TEST_MTPPSCRA
    {
        public TRequestKernelInfo():base("requestKernelInfo")
        { }

        public override void execute()
        {
            // Queries capability indexes 0 to 3, each into a fresh 128-byte buffer; retCode is
            // overwritten on each pass and not checked.
            for (int cap = 0; cap < 4; cap++)
            {
                byte[] dataRead = new byte[128];
                // Byte 2 of the buffer is taken as the text length and the text starts at byte 3,
                // so a length byte of 5 prints bytes 3 to 7 as ASCII. A length above 125 would run
                // past the 128-byte buffer and GetString throws.
                retCode = m_IPAD.requestKernelInformation(cap, dataRead);

                //match the byte array convert to string
                string strDataRead = System.Text.Encoding.ASCII.GetString(dataRead, 3, dataRead[2]);

                printMessage(string.Format("\r\n{0} -> {1} : = {2}\r\n",
                    MethodInfo.GetCurrentMethod().Name, FUNCTION_NAME, strDataRead));
            }
        }
        public override void executeDelay(bool wait, int timeOut)
        {
            base.executeDelay(false, timeOut);
        }
    }

    /// <summary>
    /// Reads an EMV tag configuration from an XML file the user picks, and writes each complete tag
    /// to the device with one synchronous call per tag.
    /// </summary>
    public class TUpdateEMVTagsFromXML : TEST_MTPPSCRA
    {
        public TUpdateEMVTagsFromXML():base("updateEMVTagsFromXML")
        { }

        /*
         defined the slot type 
         */
        enum TagTypeValue
        {
            /// <summary>
            /// These are base tag-type values: slot types add the slot number, so Application slot
            /// 2 gives 0x82 and DynamicReaderLimits slot 1 gives 0xC1, while reader tags use 0 with
            /// no slot.
            /// </summary>
            Reader = 0,
            Application = 0x80,
            DynamicReaderLimits = 0xC0
        }
        /*
         * Required XML format
         */ 

        #region xml structure defined for deserialize phase
        public class TAGconfig
        {
            /// <summary>
            /// With no XmlRoot attribute, XmlSerializer expects the root element to be named
            /// TAGconfig. DRL entries sit under a DynamicReaderLimitsTagCfg wrapper but reuse the
            /// SlotApplTag item name, and ApplicationTagCfg elements repeat directly under the root
            /// with no wrapper.
            /// </summary>
            [System.Xml.Serialization.XmlAttribute("PaymentBrandGroupID")]
            public string PaymentBrandGroupID;
            [System.Xml.Serialization.XmlAttribute("PaymentBrandGroupDescription")]
            public string PaymentBrandGroupDescription;
            /*
             * Reader Tag:
             */
            [XmlArray("ReaderTags"), XmlArrayItem("ReaderTag", typeof(TagCfg))]
            public TagCfg[] ReaderTag;

            /*
             * Slot Tags:
             */
            [XmlArray("Slots"), XmlArrayItem("SlotApplTag", typeof(SlotApplTagCfg))]
            public SlotApplTagCfg[] SlotApplTag;

            /*
             * DRL Tags
             */
            [XmlArray("DynamicReaderLimitsTagCfg"), XmlArrayItem("SlotApplTag", typeof(SlotApplTagCfg))]
            public SlotApplTagCfg[] DRLSlotApplTag;

            /*
             * Application list
             */
            [XmlElement("ApplicationTagCfg")]
            public ApplicationTagCfg[] ApplicationTagCfgs;

            /// <summary>
            /// A read or parse error is rethrown with one prefix, so a malformed file is reported
            /// and results in no tag updates.
            /// </summary>
            public static TAGconfig FromReader(TextReader t)
            {
                try
                {
                    // A new XmlSerializer is built on each call.
                    XmlSerializer _xmlSerializer = new XmlSerializer(typeof(TAGconfig));
                    return (TAGconfig)_xmlSerializer.Deserialize(t);
                }
                catch (Exception x)
                {
                    // Only the inner message is kept; the caught exception is not attached as
                    // InnerException.
                    throw new Exception("Error while reading XML file\n" + x.Message);
                }
            }

        };
        /// <summary>
        /// One application group, whose SlotApplTag elements appear directly inside it with no
        /// wrapper, unlike the root-level Slots list.
        /// </summary>
        public class ApplicationTagCfg
        {
            private SlotApplTagCfg[] _SlotApplTag;
            private string _EMVTagGroupDesc;

            [XmlElement("SlotApplTag")]
            public SlotApplTagCfg[] SlotApplTag
            {
                get { return _SlotApplTag; }
                set { _SlotApplTag = value; }
            }

            [XmlAttribute("EMVTagGroupDesc")]
            public string EMVTagGroupDesc
            {
                get { return _EMVTagGroupDesc; }
                set { _EMVTagGroupDesc = value; }
            }

        }
        /// <summary>
        /// One tag entry given as three hex text fields; ToString joins them into a single hex TLV
        /// string.
        /// </summary>
        public class TagCfg
        {
            public string Tag = "";
            public string TagLen = "";
            public string TagValue = "";

            /// <summary>
            /// Removes spaces and left-pads odd-length text with a 0 so it converts to whole bytes;
            /// for example, "9F 1A" becomes "9F1A" and "5" becomes "05".
            /// </summary>
            private string CheckValue(string v)
            {
                string s = v.Replace(" ", "");
                if (s.Length % 2 == 1)
                {
                    return "0" + s;
                }
                return s;
            }
            public override string ToString()
            {
                return CheckValue(Tag) + CheckValue(TagLen) + CheckValue(TagValue);
            }
        }
        public class SlotApplTagCfg
        {
            /// <summary>
            /// SlotNum is added to the base tag type when the tags of this slot are sent.
            /// </summary>
            public int SlotNum;
            [XmlArray("ApplTags"), XmlArrayItem("ApplTag", typeof(TagCfg))]
            public TagCfg[] ApplTag;
        }

        public class PaymentBrandGroupCfg
        {
            public string PaymentBrandName = "";
            public string PaymentBrandValue = "";
        }
        #endregion
        /*
         * Build the update tag buffer
         */
        #region Application Defined Functions
        private byte[] BuildTLVPackage(byte[] tlv)
        {
            // Wraps the raw TLV bytes in the frame built by ConstructEMVTagMACMsg, which also
            // applies the padding step.
            return ConstructEMVTagMACMsg(tlv);
        }
        private byte[] CBCMAC_Data(byte[] data)
        {
            byte[] FinalMsg = null;
            try
            {
                byte[] EncBytes = new byte[8];
                int RequiredBytes = 0;
                // Pads with zero bytes to a multiple of 8, then appends four bytes copied from
                // EncBytes. For example, 37 bytes pad to 40 and give a 44-byte result, while an
                // empty input gets no padding and yields 4 bytes.
                if (data.Length > 0 && data.Length % 8 > 0)
                {
                    RequiredBytes = 8 - (data.Length % 8);
                }
                byte[] WorkMsg = new byte[data.Length + RequiredBytes];
                Buffer.BlockCopy(data, 0, WorkMsg, 0, data.Length);
                FinalMsg = new byte[WorkMsg.Length + 4];
                Buffer.BlockCopy(WorkMsg, 0, FinalMsg, 0, WorkMsg.Length);
                Buffer.BlockCopy(EncBytes, 0, FinalMsg, WorkMsg.Length, 4);
            }
            catch (Exception x)
            {
                throw new Exception("Error while CBC MAC message\n" + x.Message);
            }
            return FinalMsg;
        }
        private byte[] ConstructEMVTagMACMsg(byte[] data)
        {
            byte[] sendNextBlock = null;
            byte len1 = 0x0, len2 = 0x0;
            int tempLen = 0;
            // The device serial is fetched and converted from hex on every call, once per tag
            // sent.
            byte[] sn = TelsaLio.utils.HexStringToByteArray(m_IPAD.getDeviceSerial());
            if (data == null)
            {
                data = new byte[0];
            }
            // The frame is 27 header bytes followed by the payload.
            sendNextBlock = new byte[data.Length + 27];


            // Bytes 0 and 1 hold data.Length + 25, the count of all bytes after them, big-endian,
            // and bytes 4 and 5 hold data.Length + 21, the count after them. For a 10-byte payload
            // the frame is 37 bytes, with 0x00 0x23 and then 0x00 0x1F.
            len1 = (byte)(((data.Length + 25) & 0xFF00) >> 8);
            len2 = (byte)((data.Length + 25) & 0xFF);
            sendNextBlock[0] = len1;
            sendNextBlock[1] = len2;
            sendNextBlock[2] = 0xF9;
            sendNextBlock[3] = 0x82;
            sendNextBlock[4] = (byte)(((data.Length + 21) >> 8) & 0xFF);
            sendNextBlock[5] = (byte)((data.Length + 21) & 0xFF);
            sendNextBlock[6] = 0xDF;
            sendNextBlock[7] = 0xDF;
            sendNextBlock[8] = 0x55;
            sendNextBlock[9] = 0x01;
            sendNextBlock[10] = 0x02;
            sendNextBlock[11] = 0xDF;
            sendNextBlock[12] = 0xDF;
            sendNextBlock[13] = 0x25;
            sendNextBlock[14] = 0x08;

            // The serial is placed at offset 15, with eight bytes left before offset 23; a shorter
            // serial leaves the rest of that space zero.
            Buffer.BlockCopy(sn, 0, sendNextBlock, 15, sn.Length);

            sendNextBlock[23] = 0xFA;
            // Convert.ToByte throws OverflowException for a payload over 255 bytes, which ends in
            // the catch of execute and stops the remaining updates; a 10-byte payload gives 0x00
            // 0x0A in bytes 25 and 26.
            tempLen = System.Convert.ToByte(data.Length);
            sendNextBlock[24] = 0x82;
            sendNextBlock[25] = (byte)((tempLen >> 8) & 0xFF);
            sendNextBlock[26] = (byte)((tempLen) & 0xFF);
            if (data != null)
                Buffer.BlockCopy(data, 0, sendNextBlock, 27, data.Length);


            return CBCMAC_Data(sendNextBlock);
        }
        /// <summary>
        /// Sends one tag by converting the hex, framing it, and calling requestSetEMVTagsSync with
        /// a 1000-size EMV_DATA. The (byte) cast keeps only the low 8 bits of database, so an ID of
        /// 256 is sent as 0. Success is printed only when both ret and op_status are 0, and
        /// failures show both codes as hex.
        /// </summary>
        private void UpdateTag(string tag, int tagType, int database, string display)
        {
            byte[] data = BuildTLVPackage(TelsaLio.utils.HexStringToByteArray(tag));

            EMV_DATA emvData = new EMV_DATA(1000);
            int op_status = 0;
            int ret = m_IPAD.requestSetEMVTagsSync(tagType, 5, data, data.Length, (byte)database, 1, null, ref emvData, ref op_status);
            if (ret == 0 && op_status == 0)
                printMessage(display + " Tag:" + tag + " completed.");
            else
                printMessage(string.Format("{0} Tag:{1} failed with ({2:X2},{3:X2})", display, tag, ret, op_status));
        }


        /// <summary>
        /// Returns an empty string, which callers treat as skip, when any of the three fields is
        /// null, empty or whitespace; otherwise it returns the joined hex.
        /// </summary>
        private string CheckTag(TagCfg tag)
        {
            if (string.IsNullOrWhiteSpace(tag.Tag))
                return "";
            if (string.IsNullOrWhiteSpace(tag.TagLen))
                return "";
            if (string.IsNullOrWhiteSpace(tag.TagValue))
                return "";

            return tag.ToString();
        }
        /// <summary>
        /// Sends tags in a fixed order: reader tags, then DRL slots, then root Slots, then the
        /// slots of each ApplicationTagCfg. Each tag is written as soon as it passes CheckTag, so
        /// an exception partway through leaves the earlier tags already sent.
        /// </summary>
        private void UpdateConfig(TAGconfig config)
        {
            if (config != null)
            {
                int applicationBrandID = 0;          
                // A missing, non-numeric or out-of-range PaymentBrandGroupID leaves the ID at 0,
                // since any int.Parse exception is swallowed.
                if (!string.IsNullOrWhiteSpace(config.PaymentBrandGroupID))
                {
                    try
                    {
                        applicationBrandID = int.Parse(config.PaymentBrandGroupID);
                    }catch { }
                }

                string cb;
                //update reader tags
                if(config.ReaderTag != null)
                    foreach (TagCfg tag in config.ReaderTag)
                    {
                        cb = CheckTag(tag);
                        if (!String.IsNullOrWhiteSpace(cb))
                            UpdateTag(cb, (int)TagTypeValue.Reader, applicationBrandID, "Update reader Tags");
                    }

                //update LST tags;
                if (config.DRLSlotApplTag != null)
                    foreach (SlotApplTagCfg slotApp in config.DRLSlotApplTag)
                    {
                        // Each tag of a DRL slot is sent separately with type 0xC0 plus SlotNum,
                        // so slot 3 gives 0xC3.
                        cb = "";
                        foreach (TagCfg tag in slotApp.ApplTag)
                        {
                            cb = CheckTag(tag);
                            if (!String.IsNullOrWhiteSpace(cb))
                                UpdateTag(cb, (int)TagTypeValue.DynamicReaderLimits + slotApp.SlotNum, applicationBrandID, "Update DLR Tags slot " + slotApp.SlotNum);
                        }
                    }
                
                //update slot tags
                if (config.SlotApplTag != null)
                    foreach (SlotApplTagCfg slotApp in config.SlotApplTag)
                    {
                        // Root-level Slots and the ApplicationTagCfg slots below both use 0x80
                        // plus SlotNum, so the same slot number maps to the same type in either
                        // place.
                        cb = "";
                        foreach (TagCfg tag in slotApp.ApplTag)
                        {
                            cb = CheckTag(tag);
                            if (!String.IsNullOrWhiteSpace(cb))
                                UpdateTag(cb, (int)TagTypeValue.Application + slotApp.SlotNum, applicationBrandID, "Update App Tags slot " + slotApp.SlotNum);
                        }
                    }

                //update application table
                if (config.ApplicationTagCfgs != null)
                    foreach (ApplicationTagCfg app in config.ApplicationTagCfgs)
                        foreach (SlotApplTagCfg slotApp in app.SlotApplTag)
                        {
                            cb = "";
                            foreach (TagCfg tag in slotApp.ApplTag)
                            {
                                cb = CheckTag(tag);
                                if (!String.IsNullOrWhiteSpace(cb))
                                    UpdateTag(cb, (int)TagTypeValue.Application + slotApp.SlotNum, applicationBrandID, "Update App Tags slot " + slotApp.SlotNum);
                            }
                        }
            }
        }
        #endregion
        /// <summary>
        /// Prints "Update completed!" whenever no exception escapes; a file that failed to parse is
        /// reported by the catch, and nothing is sent.
        /// </summary>
        public override void execute()
        {
            OpenFileDialog openfd = new OpenFileDialog();
            openfd.Title = "Open XML file";
            openfd.Filter = "XML file (*.xml)|*.xml";
            // Cancelling the file dialog ends the command without any message.
            if (openfd.ShowDialog() == DialogResult.OK)
            {
                // The using block closes the file stream after parsing and sending, whether or not
                // an exception occurred.
                using (Stream fs = openfd.OpenFile())
                {
                    StreamReader sr = new StreamReader(fs);
                    try
                    {
                        TAGconfig config = TAGconfig.FromReader(sr);
                        UpdateConfig(config);
                        printMessage("Update completed!");
                    }
                    catch (Exception x)
                    {
                        printMessage("Exception in update configs : " + x.Message);
                    }
                }
            }
        }
    }
}
