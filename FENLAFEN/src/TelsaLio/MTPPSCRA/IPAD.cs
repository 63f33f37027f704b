/*
 * Drives a card reader over the transport chosen by openDevice, turning each public call into a
 * SET or GET report and waiting for the matching reply. exchange is the single path for commands:
 * under commandLock it records which reply it expects, sends on a thread-pool task, then sleeps on
 * answerLock. onServiceData, running on whatever thread the transport delivers reports, stores the
 * ACK, GET answer or awaited event and pulses that lock. Public methods return RET_* codes about
 * the link, while the reader's own status byte from the last ACK is kept for getStatusCode.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using FENLAFEN;

namespace TelsaLio.MTPPSCRA
{
    /// <summary>
    /// The reader SDK's API. openDevice picks the transport from the address ("" or "USB://..." for
    /// HID, "IP://host" for TCP); each command goes out as [OPERATION_SET, report id, payload] and
    /// waits for its ACK, whose status getStatusCode keeps; data is read back with OPERATION_GET.
    /// Reports from id 0x80 are the reader's events, raised here as the matching events.
    /// </summary>
    public class IPAD
    {
        /// <summary>
        /// Link-level results: RET_NOT_OPEN when no connected service exists, RET_NO_ANSWER when no
        /// reply came within AnswerTimeout.
        /// </summary>
        public const int RET_OK = 0;
        public const int RET_NOT_OPEN = 1;
        public const int RET_NO_ANSWER = 2;
        /// <summary>How long a command waits for the reader's ACK or answer, in milliseconds.</summary>
        public static int AnswerTimeout = 5000;

        /// <summary>
        /// The current transport; reports from any other service instance are dropped by the
        /// handlers set in openDevice.
        /// </summary>
        private MTPPBaseService service;
        private string address = "";
        /// <summary>
        /// Volatile because it is written by the transport's state callback and read by threads
        /// waiting in waitFor.
        /// </summary>
        private volatile bool connected;
        /// <summary>
        /// Set once the transport reaches a state other than connecting or disconnecting, which
        /// releases the wait in openDevice.
        /// </summary>
        private readonly ManualResetEvent stateSettled = new ManualResetEvent(false);
        /// <summary>
        /// Serialises exchange, so only one command waits for a reply at a time and the expect*
        /// fields describe that command alone.
        /// </summary>
        private readonly object commandLock = new object();
        /// <summary>
        /// Guards expectAck, expectId, expectEvent, answer and eventAnswer, and is the monitor that
        /// waitFor sleeps on.
        /// </summary>
        private readonly object answerLock = new object();
        private bool expectAck;
        private byte expectId;
        /// <summary>
        /// -1 means no event is awaited; a report id is a byte, so it never equals -1.
        /// </summary>
        private int expectEvent = -1;
        private byte[] answer;
        private byte[] eventAnswer;
        private int statusCode;
        private string cardData = "";

        /// <summary>
        /// Replaced by each EVT_PIN report and reset by clearBuffer.
        /// </summary>
        public PIN_DATA pin = new PIN_DATA();

        /// <summary>
        /// Every report, answers included, reaches onDataReady before any matching is done.
        /// </summary>
        public event OnDataReadyCompleteEvent onDataReady;
        public event OnErrorEvent onError;
        public event OnProgressUpdateEvent onProgressUpdated;
        public event Action<byte, byte> onKeyInput;
        public event Action<string> onPINRequestComplete;
        public event Action<string> onCardRequestComplete;
        public event Action<byte> onDisplayRequestComplete;
        public event Action<byte, byte[]> onSignatureArrived;
        public event Action<USER_ENTRY_DATA> onUserDataEntry;
        public event Action<byte, byte[]> onEMVTagsComplete;
        public event Action<byte, byte[]> onEMVDataComplete;
        public event Action<byte, byte[]> onEMVTransactionComplete;
        public event Action<byte> onCardHolderStateChanged;
        public event Action<byte, byte[]> onPowerUpICC;
        public event Action<byte, byte[]> onAPDUArrived;
        public event Action<byte, byte[]> onGetCAPublicKey;

        #region Device connection
        public int openDevice(string deviceAddress)
        {
            closeDevice();
            address = deviceAddress ?? "";
            // A prefix match on the upper-cased address selects the network transport; any other
            // non-empty address is treated as a HID device.
            if (address.ToUpper().StartsWith(MTPPNETServicePCL.TCP_HEADER))
            {
                service = new MTPPNETServicePCL();
            }
            else if (address.Length > 0)
            {
                // the HID list is read first, so that setAddress finds the device by name at once
                ManualResetEvent listed = new ManualResetEvent(false);
                MTPPHIDServicePCL.requestDeviceList((type, list) => listed.Set());
                // Waits at most AnswerTimeout and goes on even if no list ever arrives.
                listed.WaitOne(AnswerTimeout);
                service = new MTPPHIDServicePCL();
            }
            else
            {
                // without an address, connect takes the first HID device
                service = new MTPPHIDServicePCL();
            }
            // Cleared before connecting, so a signal left over from an earlier open is not taken
            // as this connection settling.
            stateSettled.Reset();
            // a service closed earlier may still report: only the current one is heard
            MTPPBaseService opened = service;
            // Reports are forwarded only while opened is still the current service, so a closed or
            // replaced transport cannot feed answers or events into this instance.
            service.setCommandDataHandler(data => { if (opened == service) onServiceData(data); });
            service.setServiceStateHandler(state => { if (opened == service) onServiceState(state); });
            if (address.Length > 0)
                service.setAddress(address);
            // the transports await inside: off the caller's thread, a window's thread that waits
            // here is not asked to run their continuations
            System.Threading.Tasks.Task.Run(() => opened.connect()).Wait();
            // Returns early when the state handler sees CONNECTED, DISCONNECTED or DETACHED; a
            // transport that reports nothing leaves connected false after AnswerTimeout.
            stateSettled.WaitOne(AnswerTimeout);
            if (!connected)
            {
                closeDevice();
                return RET_NOT_OPEN;
            }
            return RET_OK;
        }

        public int closeDevice()
        {
            MTPPBaseService closing = service;
            // service is cleared before disconnect runs, so the closing transport's own state
            // reports fail the check in openDevice's handlers and a deliberate close raises no
            // onError.
            service = null;
            connected = false;
            try
            {
                if (closing != null)
                    closing.disconnect();
            }
            catch (Exception)
            {
                // the link is already gone
            }
            return RET_OK;
        }

        public bool isDeviceOpened()
        {
            return service != null && connected;
        }

        public bool isDeviceConnected
        {
            get { return isDeviceOpened(); }
        }

        private void onServiceState(MTServiceState state)
        {
            // connected is true only in STATE_CONNECTED; every other state counts as not
            // connected.
            bool wasConnected = connected;
            connected = state == MTServiceState.STATE_CONNECTED;
            if (state != MTServiceState.STATE_CONNECTING && state != MTServiceState.STATE_DISCONNECTING)
                stateSettled.Set();
            if (wasConnected && !connected)
            {
                // Wakes any command sleeping in waitFor, whose loop then ends because connected is
                // false, so a lost link does not hold it for the full timeout.
                lock (answerLock)
                    Monitor.PulseAll(answerLock);
                if (service != null)
                    raise(() => onError?.Invoke(4));
            }
        }
        #endregion

        #region Reports
        /// <summary>
        /// Swallows exceptions from a subscriber, so one failing handler cannot abort decoding of
        /// the current report or break the transport's delivery.
        /// </summary>
        private static void raise(Action handler)
        {
            try
            {
                handler();
            }
            catch (Exception)
            {
                // a handler's fault must not stop the reports that follow
            }
        }

        private void onServiceData(byte[] data)
        {
            if (data == null || data.Length == 0)
                return;
            raise(() => onDataReady?.Invoke(data));
            lock (answerLock)
            {
                // An ACK is [0x01, status, id]; the length check guarantees data[2] exists before
                // it is compared.
                bool isAck = data[0] == (byte)INST.ID.ACK && data.Length >= 3;
                // A SET is answered by the ACK that names its id, a GET by a report that starts
                // with that id. Only the first match is kept, and expectId 0 means no command is
                // waiting.
                if (answer == null && expectId != 0 && (expectAck ? isAck && data[2] == expectId : data[0] == expectId))
                {
                    answer = data;
                    Monitor.PulseAll(answerLock);
                    // A report taken as a command's answer is not passed on to dispatchEvent.
                    return;
                }
                // The awaited event is stored even before the ACK arrives, because expectEvent is
                // set before the command is sent. It is still dispatched below, so the event
                // handlers fire for synchronous calls too.
                if (data[0] == expectEvent)
                {
                    eventAnswer = data;
                    Monitor.PulseAll(answerLock);
                }
            }
            if (data[0] >= 0x80)
                dispatchEvent(data);
        }

        private void dispatchEvent(byte[] data)
        {
            // Every event is read as [id, status, rest]; a one-byte report gets status 0 and an
            // empty rest.
            byte status = data.Length > 1 ? data[1] : (byte)0;
            byte[] rest = data.Skip(2).ToArray();
            switch ((INST.ID)data[0])
            {
                case INST.ID.EVT_KEY:
                    raise(() => onKeyInput?.Invoke(status, rest.FirstOrDefault()));
                    break;
                case INST.ID.EVT_CARD:
                    // Kept for getCardData, so the last card data stays readable after the event
                    // has been handled.
                    cardData = Encoding.ASCII.GetString(rest);
                    raise(() => onCardRequestComplete?.Invoke(cardData));
                    break;
                case INST.ID.EVT_PIN:
                    // KSN is the first 10 bytes after the status and the PIN block the next 8,
                    // both as hex. Take lets a short report give shorter strings instead of
                    // throwing.
                    pin = new PIN_DATA { Status = status, KSN = utils.ByteArrayToHexString(rest.Take(10).ToArray()), EPB = utils.ByteArrayToHexString(rest.Skip(10).Take(8).ToArray()) };
                    // Handlers receive "KSN,EPB,status", for example status 0 gives a string
                    // ending in ",0".
                    raise(() => onPINRequestComplete?.Invoke(pin.KSN + "," + pin.EPB + "," + status));
                    break;
                case INST.ID.EVT_DISPLAY:
                    raise(() => onDisplayRequestComplete?.Invoke(status));
                    break;
                case INST.ID.EVT_SIGNATURE:
                    raise(() => onSignatureArrived?.Invoke(status, rest));
                    break;
                case INST.ID.EVT_USER_ENTRY:
                    // The first byte after the status is the message id; the rest is read as ASCII
                    // digits.
                    USER_ENTRY_DATA entry = new USER_ENTRY_DATA { Status = status, MessageId = rest.FirstOrDefault(), Data = Encoding.ASCII.GetString(rest.Skip(1).ToArray()) };
                    raise(() => onUserDataEntry?.Invoke(entry));
                    break;
                case INST.ID.EVT_EMV_TAGS:
                    raise(() => onEMVTagsComplete?.Invoke(status, rest));
                    break;
                case INST.ID.EVT_EMV_DATA:
                    raise(() => onEMVDataComplete?.Invoke(status, rest));
                    break;
                case INST.ID.EVT_EMV_TRANSACTION:
                    raise(() => onEMVTransactionComplete?.Invoke(status, rest));
                    break;
                case INST.ID.EVT_CARDHOLDER_STATE:
                    raise(() => onCardHolderStateChanged?.Invoke(status));
                    break;
                case INST.ID.EVT_POWER_UP:
                    raise(() => onPowerUpICC?.Invoke(status, rest));
                    break;
                case INST.ID.EVT_APDU:
                    raise(() => onAPDUArrived?.Invoke(status, rest));
                    break;
                case INST.ID.EVT_CA_KEY:
                    raise(() => onGetCAPublicKey?.Invoke(status, rest));
                    break;
                case INST.ID.EVT_PROGRESS:
                    if (rest.Length >= 3)
                        raise(() => onProgressUpdated?.Invoke(status, rest[0], (rest[1] | rest[2] << 8) / 100.0));
                    break;
            }
        }

        /// <summary>
        /// Sends one command and waits for its ACK (SET) or its answer (GET), and with a SET whose
        /// status is 0, for the event evt too when one is named. Null when nothing came in time.
        /// </summary>
        private byte[] exchange(byte operation, byte id, byte[] payload, int evt = -1)
        {
            lock (commandLock)
            {
                // Reads service once, so a concurrent closeDevice cannot turn it null between the
                // check and the send.
                MTPPBaseService link = service;
                if (link == null || !connected)
                    return null;
                lock (answerLock)
                {
                    // Expectations are recorded before sending, so a reply that comes back faster
                    // than sendData returns is still matched.
                    expectAck = operation == MTPPSCRAConstants.OPERATION_SET;
                    expectId = id;
                    expectEvent = evt;
                    answer = null;
                    eventAnswer = null;
                }
                byte[] command = new byte[] { operation, id }.Concat(payload ?? new byte[0]).ToArray();
                try
                {
                    // Sent on a thread-pool task for the same reason as connect in openDevice. A
                    // failing send surfaces from Wait and is treated as no answer.
                    System.Threading.Tasks.Task.Run(() => link.sendData(command)).Wait();
                }
                catch (Exception)
                {
                    return null;
                }
                lock (answerLock)
                {
                    try
                    {
                        waitFor(() => answer != null);
                        // The event is awaited for a GET, or for a SET whose ACK status is 0; a
                        // non-zero ACK means the reader will not run the command. The ACK is
                        // returned even if the event never came.
                        if (answer != null && evt >= 0 && (!expectAck || answer[1] == 0))
                            waitFor(() => eventAnswer != null);
                        return answer;
                    }
                    finally
                    {
                        // Clearing the expectations in finally makes replies that arrive late,
                        // after a timeout, fall through to normal event dispatch instead of being
                        // stored.
                        expectId = 0;
                        expectEvent = -1;
                    }
                }
            }
        }

        private void waitFor(Func<bool> arrived)
        {
            // Each call gets its own deadline, so a synchronous EMV call can wait up to twice
            // AnswerTimeout: 10 seconds at the default 5000.
            DateTime deadline = DateTime.Now.AddMilliseconds(AnswerTimeout);
            while (!arrived() && connected && DateTime.Now < deadline)
                Monitor.Wait(answerLock, 50);
        }

        private int send(INST.ID id, params byte[] payload)
        {
            if (!isDeviceOpened())
                return RET_NOT_OPEN;
            byte[] ack = exchange(MTPPSCRAConstants.OPERATION_SET, (byte)id, payload);
            if (ack == null)
                return RET_NO_ANSWER;
            // RET_OK only means an ACK arrived; the reader's verdict is its status byte, which
            // callers read through getStatusCode.
            statusCode = ack[1];
            return RET_OK;
        }

        /// <summary>The answer to a GET without its report id, or null.</summary>
        private byte[] get(INST.ID id, params byte[] payload)
        {
            byte[] data = exchange(MTPPSCRAConstants.OPERATION_GET, (byte)id, payload);
            // Unlike send, a GET does not change statusCode.
            return data == null ? null : data.Skip(1).ToArray();
        }

        /// <summary>Sends a command and waits for the event that ends it, whose data it returns.</summary>
        private int sendAndWait(INST.ID id, INST.ID evt, byte[] payload, ref EMV_DATA data, ref int status)
        {
            if (!isDeviceOpened())
                return RET_NOT_OPEN;
            byte[] ack = exchange(MTPPSCRAConstants.OPERATION_SET, (byte)id, payload, (int)evt);
            if (ack == null)
                return RET_NO_ANSWER;
            // With a non-zero ACK status, no event was awaited, so RET_OK is returned with status
            // holding the reader's refusal and data left untouched.
            statusCode = status = ack[1];
            if (status != 0)
                return RET_OK;
            byte[] result;
            lock (answerLock)
                result = eventAnswer;
            if (result == null)
                return RET_NO_ANSWER;
            // The event's own status replaces the ACK status, and data gets the bytes after [id,
            // status].
            status = result.Length > 1 ? result[1] : 0;
            if (data == null)
                data = new EMV_DATA();
            data.setData(result.Skip(2).ToArray());
            return RET_OK;
        }

        /// <summary>Uploads data as the [IPAD, target, ...] packets that INST.ID.IPAD describes.</summary>
        private int sendBlock(INST.ID target, byte[] data, int chunkSize, Action<double> progress)
        {
            byte[] start = new byte[64];
            start[0] = (byte)INST.ID.IPAD;
            start[1] = (byte)target;
            // The length goes into bytes 3 to 6 in BitConverter's order, which is least
            // significant first on little-endian machines. Byte 2 stays 0 to mark the start
            // packet.
            Array.Copy(BitConverter.GetBytes(data.Length), 0, start, 3, 4);
            // Integer division: with 60-byte chunks, 16000 bytes give 266 and set the flag, while
            // 15300 bytes give exactly 255 and leave it clear.
            if (data.Length / chunkSize > 255)
                start[7] = 1;
            int ret = sendSpecialCommand(start);
            // The sequence runs 1 to 255 and wraps back to 1 (255 % 255 + 1). The upload stops at
            // the first missing ACK or non-zero status, and empty data sends only the start
            // packet.
            for (int offset = 0, seq = 1; ret == RET_OK && statusCode == 0 && offset < data.Length; offset += chunkSize, seq = seq % 255 + 1)
            {
                // count is written as one byte, so chunkSize must not exceed 255; callers pass 60
                // or 240.
                int count = Math.Min(chunkSize, data.Length - offset);
                byte[] chunk = new byte[] { (byte)INST.ID.IPAD, (byte)target, (byte)seq, (byte)count }.Concat(data.Skip(offset).Take(count)).ToArray();
                ret = sendSpecialCommand(chunk);
                if (progress != null)
                    progress((double)(offset + count) / data.Length);
            }
            return ret;
        }

        private int sendSpecialCommand(byte[] command)
        {
            if (command == null || command.Length == 0)
                return RET_NO_ANSWER;
            // The first byte is sent as the report id of a SET and the rest as its payload, so the
            // packets above travel as [SET, IPAD, target, ...].
            return send((INST.ID)command[0], command.Skip(1).ToArray());
        }

        private static byte[] ascii(string text)
        {
            return Encoding.ASCII.GetBytes(text ?? "");
        }

        private static string text(byte[] data)
        {
            // Trailing NUL padding is removed; no answer gives an empty string.
            return data == null ? "" : Encoding.ASCII.GetString(data).TrimEnd('\0');
        }
        #endregion

        #region Device and session
        public int getStatusCode()
        {
            return statusCode;
        }

        public int endSession(int messageId)
        {
            return send(INST.ID.END_SESSION, (byte)messageId);
        }

        public int cancelOperation()
        {
            return send(INST.ID.CANCEL);
        }

        public int deviceReset()
        {
            return send(INST.ID.RESET);
        }

        public void clearBuffer()
        {
            pin = new PIN_DATA();
            cardData = "";
        }

        /// <summary>The card data of the last swipe or manual entry the reader sent.</summary>
        public string getCardData()
        {
            return cardData;
        }

        public DEV_STATE_STAT requestDeviceStatus(ref int opStatus)
        {
            byte[] data = get(INST.ID.DEVICE_STATUS);
            DEV_STATE_STAT state = new DEV_STATE_STAT();
            // Fewer than 5 data bytes counts as no answer, and the returned state then keeps its
            // default zero fields.
            opStatus = data != null && data.Length >= 5 ? 0 : RET_NO_ANSWER;
            if (opStatus == 0)
            {
                state.nSessionState = data[0];
                state.nDeviceState = data[1];
                state.nDeviceStatus = data[2];
                state.nDevCertStatus = data[3];
                state.nHWStatus = data[4];
            }
            return state;
        }

        public long getSessionState()
        {
            int opStatus = 0;
            DEV_STATE_STAT state = requestDeviceStatus(ref opStatus);
            // -1 separates a failed read from any session state byte.
            return opStatus == 0 ? state.nSessionState : -1;
        }

        public byte[] requestDeviceConfigurationForInformation(ref int opStatus)
        {
            byte[] data = get(INST.ID.DEVICE_CONFIG);
            opStatus = data != null ? 0 : RET_NO_ANSWER;
            return data;
        }

        /// <summary>Report 0x1A text by index: 0 product id, 2 capabilities, 3 maker, 4 product, 5 serial.</summary>
        public string requestDeviceInformation(int index, ref int opStatus)
        {
            // When the SET itself fails, opStatus is a RET_* code; otherwise it is the reader's
            // ACK status, and the GET is made whatever that status is.
            opStatus = send(INST.ID.DEVICE_INFO, (byte)index);
            if (opStatus != RET_OK)
                return "";
            opStatus = statusCode;
            // the index goes with the GET too, as the local report 0x1A answers of HID devices need
            byte[] data = get(INST.ID.DEVICE_INFO, (byte)index);
            if (data == null)
                opStatus = RET_NO_ANSWER;
            // After the id is stripped, the answer is [index, text], so the index byte is skipped
            // too.
            return data == null ? "" : text(data.Skip(1).ToArray());
        }

        public string getDeviceSerial()
        {
            int opStatus = 0;
            return requestDeviceInformation(5, ref opStatus);
        }

        public IPADDevInfo getIPADInfoData()
        {
            int opStatus = 0, pid;
            IPADDevInfo info = new IPADDevInfo();
            info.DevicePath = address;
            // The product id text is parsed as hex, so "2020" gives 8224; unparsable text leaves
            // 0. The whole method makes seven exchanges with the reader.
            int.TryParse(requestDeviceInformation(0, ref opStatus), System.Globalization.NumberStyles.HexNumber, null, out pid);
            info.PID = pid;
            info.Model = requestDeviceInformation(4, ref opStatus);
            info.Serial = requestDeviceInformation(5, ref opStatus);
            info.Version = deviceFirmwareVersion;
            return info;
        }

        public string getKeyInfo(int keyIndex)
        {
            // An empty string covers both a missing ACK and a non-zero ACK status.
            if (send(INST.ID.KEY_INFO, (byte)keyIndex) != RET_OK || statusCode != 0)
                return "";
            return text(get(INST.ID.KEY_INFO));
        }

        public AMKInfo getAMKInfo()
        {
            byte[] data = get(INST.ID.AMK_INFO);
            AMKInfo info = new AMKInfo();
            if (data != null && data.Length > 0)
            {
                info.Status = data[0];
                // After the leading status byte, the remaining bytes become the KSN hex string.
                info.KSN = utils.ByteArrayToHexString(data.Skip(1).ToArray());
            }
            return info;
        }

        /// <summary>Fills data with [id, capability, length, text].</summary>
        public int requestKernelInformation(int capability, byte[] data)
        {
            int ret = send(INST.ID.KERNEL_INFO, (byte)capability);
            if (ret != RET_OK)
                return ret;
            // exchange is called directly, so the answer keeps its report id. The reader's ACK
            // status to the SET is not checked here.
            byte[] answer = exchange(MTPPSCRAConstants.OPERATION_GET, (byte)INST.ID.KERNEL_INFO, null);
            if (answer == null)
                return RET_NO_ANSWER;
            // Copies as much as fits in the caller's array; a shorter answer leaves the rest of
            // data unchanged.
            Array.Copy(answer, data, Math.Min(answer.Length, data.Length));
            return RET_OK;
        }

        public byte[] requestChallengeAndSessionKey()
        {
            if (send(INST.ID.CHALLENGE) != RET_OK || statusCode != 0)
                return null;
            return get(INST.ID.CHALLENGE);
        }

        public byte[] requestChallengeAndSessionForInformation()
        {
            return requestChallengeAndSessionKey();
        }

        public int requestConfirmSession(int sessionNumber, byte[] ksn, byte[] encryptedSerial, byte[] auth, ref int opStatus)
        {
            // The fields are concatenated without lengths or separators, so the reader sees
            // exactly the bytes the caller supplies. Null arrays add nothing.
            byte[] payload = new byte[] { (byte)sessionNumber }.Concat(ksn ?? new byte[0]).Concat(encryptedSerial ?? new byte[0]).Concat(auth ?? new byte[0]).ToArray();
            int ret = send(INST.ID.CONFIRM_SESSION, payload);
            opStatus = statusCode;
            return ret;
        }

        public string deviceFirmwareVersion
        {
            // Each read of this property is a GET round trip to the reader.
            get { return text(get(INST.ID.UPDATEFW)); }
        }

        /// <summary>Sends the hex as one command: its first byte is the report id.</summary>
        public int sendSpecialCommand(string hex)
        {
            return sendSpecialCommand(utils.HexStringToByteArray(hex ?? ""));
        }

        /// <summary>Uploads a firmware image in 60-byte chunks, then commits it without a reset.</summary>
        public int updateFirmware(byte[] image, ref int retVal)
        {
            // The result of ending the session is not checked before the upload starts.
            endSession(0);
            // Upload progress is passed as a 0-to-1 fraction with item UPDATEFW, whereas progress
            // decoded from EVT_PROGRESS reports arrives scaled to 0-100.
            int ret = sendBlock(INST.ID.UPDATEFW, image, 60, progress => raise(() => onProgressUpdated?.Invoke((byte)statusCode, (int)INST.ID.UPDATEFW, progress)));
            // The commit is sent only after every chunk was acknowledged with status 0; retVal
            // then holds the status of the last report sent.
            if (ret == RET_OK && statusCode == 0)
                ret = send(INST.ID.UPDATEFW, 1);
            retVal = statusCode;
            return ret;
        }
        #endregion

        #region Cardholder
        public int setPAN(string PAN)
        {
            return send(INST.ID.SET_PAN, ascii(PAN));
        }

        public int setAmount(int amountType, string amount, ref int opStatus)
        {
            int ret = send(INST.ID.SET_AMOUNT, new byte[] { (byte)amountType }.Concat(ascii(amount)).ToArray());
            opStatus = statusCode;
            return ret;
        }

        public int requestCard(int waitTime, int messageId, int tone, string separator)
        {
            // Integer arguments are cut to their low byte, so 300 is sent as 44. separator is not
            // included in the payload.
            return send(INST.ID.REQUEST_CARD, (byte)waitTime, (byte)messageId, (byte)tone);
        }

        public int requestManualCardData(int waitTime, int tone, int option, ref int opStatus)
        {
            int ret = send(INST.ID.MANUAL_CARD, (byte)waitTime, (byte)tone, (byte)option);
            opStatus = statusCode;
            return ret;
        }

        public int requestPIN(int waitTime, int messageId, int displayMessage, int language, int tone, int option, string separator)
        {
            return send(INST.ID.REQUEST_PIN, (byte)waitTime, (byte)messageId, (byte)displayMessage, (byte)language, (byte)tone, (byte)option);
        }

        public int requestResponse(int waitTime, int ackType, int responseType, int tone)
        {
            return send(INST.ID.REQUEST_RESPONSE, (byte)waitTime, (byte)ackType, (byte)responseType, (byte)tone);
        }

        public int selectCreditDebit(int waitTime, int tone)
        {
            return send(INST.ID.CREDIT_DEBIT, (byte)waitTime, (byte)tone);
        }

        public int confirmAmount(int waitTime, int tone)
        {
            return send(INST.ID.CONFIRM_AMOUNT, (byte)waitTime, (byte)tone);
        }

        public int requestSignature(int waitTime, int messageId, int tone)
        {
            return send(INST.ID.SIGNATURE, (byte)waitTime, (byte)messageId, (byte)tone);
        }

        public int requestUserDataEntry(int waitTime, int messageId, int tone, ref int opStatus)
        {
            int ret = send(INST.ID.USER_ENTRY, (byte)waitTime, (byte)messageId, (byte)tone);
            opStatus = statusCode;
            return ret;
        }

        public int setDisplayMessage(int waitTime, int messageId, ref int opStatus)
        {
            int ret = send(INST.ID.DISPLAY_MESSAGE, (byte)waitTime, (byte)messageId);
            opStatus = statusCode;
            return ret;
        }

        public int sendBigBlockData(int dataType, byte[] data, ref int opStatus)
        {
            // The payload goes in 60-byte chunks, and the commit carrying dataType follows only if
            // the whole upload was accepted.
            int ret = sendBlock(INST.ID.BIG_BLOCK, data ?? new byte[0], 60, null);
            if (ret == RET_OK && statusCode == 0)
                ret = send(INST.ID.BIG_BLOCK, (byte)dataType);
            opStatus = statusCode;
            return ret;
        }

        public int sendBitmap(int slot, int option, byte[] data, ref int opStatus)
        {
            // Bitmaps use 240-byte chunks, followed by a commit of [slot, option].
            int ret = sendBlock(INST.ID.BITMAP, data ?? new byte[0], 240, null);
            if (ret == RET_OK && statusCode == 0)
                ret = send(INST.ID.BITMAP, (byte)slot, (byte)option);
            opStatus = statusCode;
            return ret;
        }
        #endregion

        #region EMV, keys and tables
        private static byte[] emvPayload(int tagType, int operation, byte[] data, int dataLen, byte option, byte tagListSize, byte[] tags)
        {
            byte[] tagList = tags == null ? new byte[0] : tags.Take(tagListSize).ToArray();
            byte[] block = data == null ? new byte[0] : data.Take(dataLen).ToArray();
            // The payload is [tagType, operation, option, tag count, tags, data]. The count is the
            // number of tags actually taken, so tagListSize 4 with only 2 tags sends 2.
            return new byte[] { (byte)tagType, (byte)operation, option, (byte)tagList.Length }.Concat(tagList).Concat(block).ToArray();
        }

        public int requestGetEMVTags(int tagType, int operation, byte[] data, int dataLen, byte option, byte tagListSize, byte[] tags)
        {
            // Returns after the ACK; the tags arrive later through onEMVTagsComplete.
            return send(INST.ID.GET_EMV_TAGS, emvPayload(tagType, operation, data, dataLen, option, tagListSize, tags));
        }

        public int requestSetEMVTags(int tagType, int operation, byte[] data, int dataLen, byte option, byte tagListSize, byte[] tags)
        {
            return send(INST.ID.SET_EMV_TAGS, emvPayload(tagType, operation, data, dataLen, option, tagListSize, tags));
        }

        public int requestGetEMVTagsSync(int tagType, int operation, byte[] data, int dataLen, byte option, byte tagListSize, byte[] tags, ref EMV_DATA emvData, ref int opStatus)
        {
            // Both synchronous variants wait for EVT_EMV_TAGS and return its data in emvData.
            return sendAndWait(INST.ID.GET_EMV_TAGS, INST.ID.EVT_EMV_TAGS, emvPayload(tagType, operation, data, dataLen, option, tagListSize, tags), ref emvData, ref opStatus);
        }

        public int requestSetEMVTagsSync(int tagType, int operation, byte[] data, int dataLen, byte option, byte tagListSize, byte[] tags, ref EMV_DATA emvData, ref int opStatus)
        {
            return sendAndWait(INST.ID.SET_EMV_TAGS, INST.ID.EVT_EMV_TAGS, emvPayload(tagType, operation, data, dataLen, option, tagListSize, tags), ref emvData, ref opStatus);
        }

        public int requestSmartCard(byte cardType, byte confirmWaitTime, byte pinWaitTime, byte transactionType, byte forceOnline, byte[] amount, byte confirmAmountTimeout, byte[] cashback, byte[] reserved)
        {
            // confirmAmountTimeout goes before the amounts, unlike the parameter order. Null
            // amount or cashback send 6 zero bytes each, and reserved is not sent.
            byte[] payload = new byte[] { cardType, confirmWaitTime, pinWaitTime, transactionType, forceOnline, confirmAmountTimeout }
                .Concat(amount ?? new byte[6]).Concat(cashback ?? new byte[6]).ToArray();
            return send(INST.ID.SMART_CARD, payload);
        }

        public int sendAcquirerResponse(byte[] response, int length)
        {
            // length caps the bytes sent; a length larger than the array sends the whole array.
            return send(INST.ID.ACQUIRER_RESPONSE, response == null ? new byte[0] : response.Take(length).ToArray());
        }

        public int requestPowerUpResetICC(int waitTime, int option)
        {
            return send(INST.ID.POWER_UP_ICC, (byte)waitTime, (byte)option);
        }

        /// <summary>Index 0 without data erases every key; 0x0F without data asks for the stored keys.</summary>
        public int setCAPublicKey(byte index, byte[] data, int length)
        {
            return send(INST.ID.CA_PUBLIC_KEY, new byte[] { index }.Concat(data == null ? new byte[0] : data.Take(length)).ToArray());
        }

        public int setBINTableData(byte[] data, int option, ref int opStatus)
        {
            // The option byte precedes the table data, and opStatus takes the ACK status.
            int ret = send(INST.ID.BIN_TABLE, new byte[] { (byte)option }.Concat(data ?? new byte[0]).ToArray());
            opStatus = statusCode;
            return ret;
        }

        public byte[] getBINTableData()
        {
            // Returns the table without its report id, or null when the reader gives no answer in
            // time.
            return get(INST.ID.BIN_TABLE);
        }
        #endregion
    }
}
