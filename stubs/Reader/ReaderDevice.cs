// Stand-in for the PIN pad / card reader device: keeps its state (session, PAN, amount, tags, keys,
// tables, bitmaps, firmware) across commands and answers each command of INST.ID from what it was
// sent and what its user gave it (ReaderSettings). What it would show on its screen goes to the
// console. PIN blocks are ISO 9564 format 0, encrypted under the DUKPT PIN key of the test BDK with
// the project's own JalleTro code.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using JalleTro;
using TelsaLio;
using TelsaLio.MTPPSCRA;

namespace Reader
{
    /// <summary>One link to the reader: where its events go, and its own last ACK and selections.</summary>
    public class ReaderClient
    {
        public readonly Action<byte[]> Push;
        public byte[] Ack = { (byte)INST.ID.ACK, 0, (byte)INST.ID.ACK };
        public readonly Dictionary<INST.ID, byte> Selected = new Dictionary<INST.ID, byte>();

        public ReaderClient(Action<byte[]> push)
        {
            Push = push;
        }
    }

    public class ReaderDevice
    {
        public const byte OK = 0, INVALID = 0x81, AMOUNT_REQUIRED = 139;
        public const string SERIAL = "98AE18020C13010C";
        static readonly byte[] BDK = utils.HexStringToByteArray("0123456789ABCDEFFEDCBA9876543210");
        static readonly byte[] IKSN = utils.HexStringToByteArray("FFFF9876543210E00000");
        static readonly byte[] CARD_KEY = utils.HexStringToByteArray("0123456789ABCDEF0123456789ABCDEF");

        public readonly ReaderSettings Settings;
        private readonly object sync = new object();
        private string pan = "", amount = "", firmware = "1.00";
        private byte sessionState;
        private int generation, pinCounter, atc;
        private bool transactionPending;
        private byte[] challenge = new byte[0];
        private readonly Dictionary<int, List<byte[]>> tags = new Dictionary<int, List<byte[]>>();
        private readonly SortedDictionary<byte, byte[]> caKeys = new SortedDictionary<byte, byte[]>();
        private byte[] binTable = new byte[0];
        private readonly Dictionary<byte, byte[]> blocks = new Dictionary<byte, byte[]>();
        private readonly Dictionary<byte, byte[]> bitmaps = new Dictionary<byte, byte[]>();
        private readonly Dictionary<INST.ID, MemoryStream> uploads = new Dictionary<INST.ID, MemoryStream>();
        private readonly Dictionary<INST.ID, int> uploadLength = new Dictionary<INST.ID, int>();

        /// <summary>The last text the reader showed.</summary>
        public string Screen { get; private set; } = "";

        public ReaderDevice(ReaderSettings settings)
        {
            Settings = settings;
        }

        private void Display(string text)
        {
            Screen = text;
            Console.WriteLine("[display] " + text);
        }

        private static byte[] Report(INST.ID id, byte status, params byte[][] parts)
        {
            return new byte[] { (byte)id, status }.Concat(parts.SelectMany(p => p)).ToArray();
        }

        /// <summary>Sends the reports one after another once the cardholder has acted, unless the
        /// operation was cancelled or the session ended meanwhile.</summary>
        private void Later(ReaderClient client, params byte[][] reports)
        {
            int started = generation;
            Task.Run(async () =>
            {
                foreach (byte[] report in reports)
                {
                    await Task.Delay(Math.Max(Settings.Delay, 50));
                    if (started != generation)
                        return;
                    try
                    {
                        client.Push(report);
                    }
                    catch (Exception)
                    {
                        return;
                    }
                }
            });
        }

        /// <summary>Handles a SET of report id; the ACK for it is left in client.Ack.</summary>
        public byte Set(ReaderClient client, byte id, byte[] p)
        {
            byte status;
            lock (sync)
            {
                try
                {
                    status = Command(client, (INST.ID)id, p);
                }
                catch (Exception)
                {
                    status = INVALID;
                }
            }
            client.Ack = new byte[] { (byte)INST.ID.ACK, status, id };
            return status;
        }

        private byte Command(ReaderClient c, INST.ID id, byte[] p)
        {
            switch (id)
            {
                case INST.ID.ACK:
                    return OK;
                case INST.ID.END_SESSION:
                case INST.ID.RESET:
                    generation++;
                    sessionState = 0;
                    pan = amount = "";
                    transactionPending = false;
                    Display(id == INST.ID.RESET ? "Restarting, firmware " + firmware : "Welcome (message " + p[0] + ")");
                    return OK;
                case INST.ID.CANCEL:
                    generation++;
                    Display("Cancelled");
                    return OK;
                case INST.ID.DEVICE_INFO:
                case INST.ID.KERNEL_INFO:
                    c.Selected[id] = p[0];
                    return OK;
                case INST.ID.KEY_INFO:
                    c.Selected[id] = p[0];
                    return p[0] == 1 ? OK : INVALID;
                case INST.ID.CHALLENGE:
                    challenge = new byte[8];
                    new Random().NextBytes(challenge);
                    return OK;
                case INST.ID.CONFIRM_SESSION:
                    sessionState = 1;
                    return OK;
                case INST.ID.SET_PAN:
                    pan = Encoding.ASCII.GetString(p);
                    if (pan.Length >= 13 && pan.All(char.IsDigit))
                        return OK;
                    pan = "";
                    return INVALID;
                case INST.ID.SET_AMOUNT:
                    decimal value;
                    string text = Encoding.ASCII.GetString(p, 1, p.Length - 1);
                    if (!decimal.TryParse(text, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out value))
                        return INVALID;
                    amount = value.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);
                    Display("Amount $" + amount);
                    return OK;
                case INST.ID.REQUEST_CARD:
                    Display("Please swipe card");
                    sessionState = 2;
                    Later(c, Report(INST.ID.EVT_CARD, OK, Encoding.ASCII.GetBytes(Settings.Card)));
                    return OK;
                case INST.ID.MANUAL_CARD:
                    Display("Enter card number");
                    sessionState = 2;
                    Later(c, Report(INST.ID.EVT_CARD, OK, Encoding.ASCII.GetBytes(Settings.Manual)));
                    return OK;
                case INST.ID.REQUEST_PIN:
                    if ((p[1] == 1 || p[1] == 2) && amount == "")
                        return AMOUNT_REQUIRED;
                    if (pan == "")
                        return INVALID;
                    Display((p[1] == 1 || p[1] == 2 ? "Amount $" + amount + " " : "") + "Enter PIN");
                    sessionState = 3;
                    Later(c, Report(INST.ID.EVT_PIN, OK, EncryptPin()));
                    return OK;
                case INST.ID.REQUEST_RESPONSE:
                    Display(blocks.ContainsKey(6) ? Printable(blocks[6]) : "Select");
                    Later(c, Report(INST.ID.EVT_KEY, OK, new[] { (byte)Settings.Key }));
                    return OK;
                case INST.ID.CREDIT_DEBIT:
                    Display("Credit or Debit?");
                    Later(c, Report(INST.ID.EVT_KEY, OK, new[] { (byte)Settings.Key }));
                    return OK;
                case INST.ID.CONFIRM_AMOUNT:
                    if (amount == "")
                        return AMOUNT_REQUIRED;
                    Display("Amount $" + amount + " OK?");
                    Later(c, Report(INST.ID.EVT_KEY, OK, new[] { (byte)Settings.Key }));
                    return OK;
                case INST.ID.SIGNATURE:
                    Display("Please sign");
                    byte[] points = Settings.Signature.Split(';').SelectMany(xy => xy.Split(',')).SelectMany(v => BitConverter.GetBytes(ushort.Parse(v)).Reverse()).ToArray();
                    Later(c, Report(INST.ID.EVT_SIGNATURE, OK, points));
                    return OK;
                case INST.ID.USER_ENTRY:
                    Display("Enter digits (message " + p[1] + ")");
                    Later(c, Report(INST.ID.EVT_USER_ENTRY, OK, new[] { p[1] }, Encoding.ASCII.GetBytes(Settings.Digits)));
                    return OK;
                case INST.ID.DISPLAY_MESSAGE:
                    Display(p[1] == 255 ? (blocks.ContainsKey(7) ? Printable(blocks[7]) : "") : "Message " + p[1]);
                    Later(c, Report(INST.ID.EVT_DISPLAY, OK));
                    return OK;
                case INST.ID.IPAD:
                    return Upload((INST.ID)p[0], p);
                case INST.ID.UPDATEFW:
                    if (p[0] != 3)
                    {
                        byte[] image = TakeUpload(INST.ID.UPDATEFW);
                        if (image == null)
                            return INVALID;
                        firmware = string.Format("{0} bytes SHA1 {1}", image.Length, utils.ByteArrayToHexString(SHA1.Create().ComputeHash(image).Take(4).ToArray()));
                        Display("Firmware " + firmware + " installed");
                    }
                    return p[0] == 1 ? OK : Command(c, INST.ID.RESET, p);
                case INST.ID.BIG_BLOCK:
                    byte[] block = TakeUpload(INST.ID.BIG_BLOCK);
                    if (block == null)
                        return INVALID;
                    blocks[p[0]] = block;
                    return OK;
                case INST.ID.BITMAP:
                    byte[] bitmap = TakeUpload(INST.ID.BITMAP);
                    if (bitmap == null || p[0] == 0)
                        return INVALID;
                    bitmaps[p[0]] = bitmap;
                    Display(string.Format("Bitmap of {0} bytes in slot {1}", bitmap.Length, p[0]));
                    Later(c, Report(INST.ID.EVT_PROGRESS, OK, new byte[] { (byte)INST.ID.BITMAP, 100, 0 }),
                        Report(INST.ID.EVT_PROGRESS, OK, new byte[] { (byte)INST.ID.BITMAP, 200, 0 }));
                    return OK;
                case INST.ID.SET_EMV_TAGS:
                    return SetTags(c, p);
                case INST.ID.GET_EMV_TAGS:
                    Later(c, Report(INST.ID.EVT_EMV_TAGS, OK, TagsOf(p[0])));
                    return OK;
                case INST.ID.SMART_CARD:
                    return SmartCard(c, p);
                case INST.ID.ACQUIRER_RESPONSE:
                    return AcquirerResponse(c, p);
                case INST.ID.POWER_UP_ICC:
                    Later(c, Report(INST.ID.EVT_POWER_UP, OK, utils.HexStringToByteArray(Settings.Atr)));
                    return OK;
                case INST.ID.CA_PUBLIC_KEY:
                    return CAPublicKey(c, p);
                case INST.ID.BIN_TABLE:
                    byte[] table = Signed(p.Skip(1).ToArray());
                    if (table == null)
                        return INVALID;
                    binTable = table;
                    return OK;
            }
            return INVALID;
        }

        /// <summary>Answers a GET of report id with [id, data...].</summary>
        public byte[] Get(ReaderClient c, byte id)
        {
            lock (sync)
            {
                byte selected;
                c.Selected.TryGetValue((INST.ID)id, out selected);
                byte[] data = new byte[0];
                switch ((INST.ID)id)
                {
                    case INST.ID.DEVICE_STATUS:
                        data = new byte[] { sessionState, (byte)(transactionPending ? 2 : 1), 0, 1, 0 };
                        break;
                    case INST.ID.DEVICE_CONFIG:
                        data = Encoding.ASCII.GetBytes("SC=1,UDE=2,SN=" + SERIAL);
                        break;
                    case INST.ID.DEVICE_INFO:
                        string[] info = { "3004", "64", "SC=1,UDE=2", "Telsalio", Settings.Name, SERIAL };
                        data = new[] { selected }.Concat(Encoding.ASCII.GetBytes(selected < info.Length ? info[selected] : "")).ToArray();
                        break;
                    case INST.ID.KEY_INFO:
                        data = Encoding.ASCII.GetBytes("PIN DUKPT KSN=" + utils.ByteArrayToHexString(Ksn(pinCounter + 1)));
                        break;
                    case INST.ID.AMK_INFO:
                        data = new byte[] { OK }.Concat(IKSN).ToArray();
                        break;
                    case INST.ID.KERNEL_INFO:
                        string[] kernel = { "EMV L2 Kernel 4.3", "Contact L1 4.3e", "Firmware " + firmware, "Tag sets " + tags.Count };
                        byte[] textBytes = Encoding.ASCII.GetBytes(selected < kernel.Length ? kernel[selected] : "");
                        data = new[] { selected, (byte)textBytes.Length }.Concat(textBytes).ToArray();
                        break;
                    case INST.ID.CHALLENGE:
                        byte[] sessionKey = new byte[16];
                        new Random().NextBytes(sessionKey);
                        data = challenge.Concat(utils.HexStringToByteArray(SERIAL)).Concat(Ksn(pinCounter)).Concat(sessionKey).ToArray();
                        break;
                    case INST.ID.UPDATEFW:
                        data = Encoding.ASCII.GetBytes(firmware);
                        break;
                    case INST.ID.BIN_TABLE:
                        data = binTable;
                        break;
                }
                return new[] { id }.Concat(data).ToArray();
            }
        }

        private static string Printable(byte[] data)
        {
            return new string(Encoding.ASCII.GetString(data).Where(ch => ch >= ' ' && ch < 127).ToArray());
        }

        private byte[] Ksn(int counter)
        {
            byte[] ksn = (byte[])IKSN.Clone();
            ksn[7] |= (byte)(counter >> 16 & 0x1F);
            ksn[8] = (byte)(counter >> 8);
            ksn[9] = (byte)counter;
            return ksn;
        }

        /// <summary>KSN and ISO 9564 format 0 PIN block of the keyed PIN and the PAN set, encrypted
        /// under the DUKPT PIN key of the next KSN.</summary>
        private byte[] EncryptPin()
        {
            string pinField = ("0" + Settings.Pin.Length.ToString("X") + Settings.Pin).PadRight(16, 'F');
            string panField = "0000" + pan.Substring(pan.Length - 13, 12);
            byte[] block = utils.HexStringToByteArray(pinField).Zip(utils.HexStringToByteArray(panField), (a, b) => (byte)(a ^ b)).ToArray();
            byte[] ksn = Ksn(++pinCounter);
            byte[] left = new byte[8], right = new byte[8], encrypted = new byte[8];
            string error = "";
            ZaldaFen.DUKPT_DeriveCurrentPINeKey(ksn, BDK, left, right, ref error);
            int length = encrypted.Length;
            ZaldaFen.TripleEncryptDataECB(left.Concat(right).ToArray(), block, block.Length, encrypted, ref length);
            return ksn.Concat(encrypted).ToArray();
        }

        private byte Upload(INST.ID target, byte[] p)
        {
            if (p[1] == 0)
            {
                uploads[target] = new MemoryStream();
                uploadLength[target] = BitConverter.ToInt32(p, 2);
                return OK;
            }
            MemoryStream upload;
            if (!uploads.TryGetValue(target, out upload) || upload.Length + p[2] > uploadLength[target])
                return INVALID;
            upload.Write(p, 3, p[2]);
            return OK;
        }

        /// <summary>The uploaded data once all of it arrived, else null.</summary>
        private byte[] TakeUpload(INST.ID target)
        {
            MemoryStream upload;
            if (!uploads.TryGetValue(target, out upload) || upload.Length != uploadLength[target])
                return null;
            uploads.Remove(target);
            return upload.ToArray();
        }

        #region TLV
        /// <summary>The BER-TLV items in data as [tag, value, whole item], skipping 00 and FF padding;
        /// null when the data is not well formed.</summary>
        public static List<byte[][]> Tlv(byte[] data)
        {
            List<byte[][]> items = new List<byte[][]>();
            for (int i = 0; i < data.Length; )
            {
                if (data[i] == 0x00 || data[i] == 0xFF)
                {
                    i++;
                    continue;
                }
                byte[][] item = Item(data, ref i);
                if (item == null)
                    return null;
                items.Add(item);
            }
            return items;
        }

        /// <summary>The item at i as [tag, value, whole item], moving i past it; null when malformed.</summary>
        private static byte[][] Item(byte[] data, ref int i)
        {
            int start = i;
            if ((data[i++] & 0x1F) == 0x1F)
                while (i < data.Length && (data[i++] & 0x80) != 0) { }
            int tagEnd = i;
            if (i >= data.Length)
                return null;
            int length = data[i++];
            if (length == 0x81 && i < data.Length)
                length = data[i++];
            else if (length == 0x82 && i + 1 < data.Length)
            {
                length = data[i] << 8 | data[i + 1];
                i += 2;
            }
            else if (length > 0x7F)
                return null;
            if (i + length > data.Length)
                return null;
            byte[][] item = { data.Skip(start).Take(tagEnd - start).ToArray(), data.Skip(i).Take(length).ToArray(), data.Skip(start).Take(i + length - start).ToArray() };
            i += length;
            return item;
        }

        private static byte[] Find(List<byte[][]> items, string tag)
        {
            byte[][] item = items == null ? null : items.FirstOrDefault(t => utils.ByteArrayToHexString(t[0]) == tag);
            return item == null ? null : item[1];
        }

        /// <summary>The content (FA) of a signed block: [length (2)][F9 [DFDF55][DFDF25 serial][FA content]]
        /// with padding and MAC after it; null when malformed.</summary>
        public static byte[] Signed(byte[] block)
        {
            if (block.Length < 6 || block[2] != 0xF9)
                return null;
            // F9's items are read up to the block's own length, which holds where F9's falls short
            int end = Math.Min(block.Length, 2 + (block[0] << 8 | block[1]));
            int start = 3 + (block[3] == 0x81 ? 2 : block[3] == 0x82 ? 3 : 1);
            return start > end ? null : Find(Tlv(block.Skip(start).Take(end - start).ToArray()), "FA");
        }

        private byte SetTags(ReaderClient c, byte[] p)
        {
            byte[] block = p.Skip(4 + p[3]).ToArray();
            List<byte[]> stored;
            if (!tags.TryGetValue(p[0], out stored))
                tags[p[0]] = stored = new List<byte[]>();
            if (block.Length == 0)
            {
                stored.Clear();
            }
            else
            {
                byte[] content = Signed(block);
                List<byte[][]> items = content == null ? null : Tlv(content);
                if (items == null)
                    return INVALID;
                foreach (byte[][] item in items)
                {
                    stored.RemoveAll(t => Tlv(t)[0][0].SequenceEqual(item[0]));
                    stored.Add(item[2]);
                }
            }
            Later(c, Report(INST.ID.EVT_EMV_TAGS, OK, TagsOf(p[0])));
            return OK;
        }

        private byte[] TagsOf(int tagType)
        {
            List<byte[]> stored;
            return tags.TryGetValue(tagType, out stored) ? stored.SelectMany(t => t).ToArray() : new byte[0];
        }
        #endregion

        #region EMV
        private static byte[] Item(string tag, byte[] value)
        {
            return utils.HexStringToByteArray(tag).Concat(new[] { (byte)value.Length }).Concat(value).ToArray();
        }

        private byte[] TagValue(int tagType, string tag, string otherwise)
        {
            List<byte[]> stored;
            byte[] value = tags.TryGetValue(tagType, out stored) ? stored.Select(t => Find(Tlv(t), tag)).FirstOrDefault(v => v != null) : null;
            return value ?? utils.HexStringToByteArray(otherwise);
        }

        private byte[] transaction = new byte[0];

        /// <summary>Runs the chip card of the settings through an online transaction: card inserted,
        /// application selected, the ARQC data, then the result that waits for the acquirer.</summary>
        private byte SmartCard(ReaderClient c, byte[] p)
        {
            byte[] amountBcd = p.Skip(6).Take(6).ToArray();
            if (amountBcd.Length != 6)
                return INVALID;
            Display("Amount $" + decimal.Parse(utils.ByteArrayToHexString(amountBcd)) / 100 + " Insert card");
            string chipPan = Settings.Chip.Length % 2 == 1 ? Settings.Chip + "F" : Settings.Chip;
            byte[] unpredictable = new byte[4];
            new Random().NextBytes(unpredictable);
            atc++;
            byte[] data = Item("9F02", amountBcd).Concat(Item("9F03", p.Skip(12).Take(6).ToArray()))
                .Concat(Item("5F2A", TagValue(0, "5F2A", "0840"))).Concat(Item("9A", utils.HexStringToByteArray(DateTime.Now.ToString("yyMMdd"))))
                .Concat(Item("9C", new[] { p[3] })).Concat(Item("5A", utils.HexStringToByteArray(chipPan)))
                .Concat(Item("4F", TagValue(0x80, "9F06", "A0000000031010"))).Concat(Item("9F36", new[] { (byte)(atc >> 8), (byte)atc }))
                .Concat(Item("9F37", unpredictable)).ToArray();
            byte[] cryptogram = new ZaldaFen().CMAC_Generate(CARD_KEY, data, data.Length);
            transaction = data.Concat(Item("9F26", cryptogram)).ToArray();
            transactionPending = true;
            sessionState = 4;
            Later(c, Report(INST.ID.EVT_CARDHOLDER_STATE, 1), Report(INST.ID.EVT_CARDHOLDER_STATE, 2),
                Report(INST.ID.EVT_EMV_DATA, OK, transaction, Item("9F27", new byte[] { 0x80 })),
                Report(INST.ID.EVT_EMV_TRANSACTION, OK, transaction, Item("9F27", new byte[] { 0x80 })));
            return OK;
        }

        /// <summary>Completes the pending transaction: approved (TC) unless the response's 8A code is
        /// given and is not "00".</summary>
        private byte AcquirerResponse(ReaderClient c, byte[] p)
        {
            if (!transactionPending)
                return INVALID;
            transactionPending = false;
            List<byte[][]> response = Tlv(p);
            byte[] code = Find(response, "8A") ?? Encoding.ASCII.GetBytes("00");
            bool approved = Encoding.ASCII.GetString(code) == "00";
            Display(approved ? "Approved" : "Declined");
            sessionState = 0;
            Later(c, Report(INST.ID.EVT_CARDHOLDER_STATE, 5),
                Report(INST.ID.EVT_EMV_TRANSACTION, OK, transaction, Item("8A", code), Item("9F27", new byte[] { (byte)(approved ? 0x40 : 0x00) })));
            return OK;
        }

        private byte CAPublicKey(ReaderClient c, byte[] p)
        {
            if (p.Length == 1 && p[0] == 0)
            {
                caKeys.Clear();
                return OK;
            }
            if (p.Length == 1 && p[0] == 0x0F)
            {
                byte[] keys = caKeys.SelectMany(k => new[] { k.Key, (byte)(k.Value.Length >> 8), (byte)k.Value.Length }.Concat(k.Value)).ToArray();
                Later(c, Report(INST.ID.EVT_CA_KEY, OK, keys));
                return OK;
            }
            byte[] content = Signed(p.Skip(1).ToArray());
            byte[] key = Find(Tlv(content ?? new byte[0]), "DFDF3F");
            if (key == null)
                return INVALID;
            caKeys[p[0]] = key;
            return OK;
        }
        #endregion
    }
}
