namespace TelsaLio.MTPPSCRA
{
    /// <summary>
    /// Report ids. A command is [operation, id, payload...]; the reader acknowledges each SET with
    /// report ACK [0x01, status, id] and answers a GET with [id, data...]. Ids from 0x80 are the
    /// reader's own reports (input reports), [id, status, data...] unless noted.
    /// </summary>
    public static class INST
    {
        public enum ID : byte
        {
            ACK = 0x01,
            END_SESSION = 0x02,
            CANCEL = 0x03,
            DEVICE_STATUS = 0x04,       // GET: session state, device state, device status, cert status, HW status
            DEVICE_CONFIG = 0x05,
            KEY_INFO = 0x06,            // SET key index, then GET
            AMK_INFO = 0x07,
            KERNEL_INFO = 0x08,         // SET capability, then GET [id, capability, length, text]
            CHALLENGE = 0x09,
            CONFIRM_SESSION = 0x0A,
            SET_PAN = 0x0B,
            SET_AMOUNT = 0x0C,
            REQUEST_CARD = 0x0D,
            MANUAL_CARD = 0x0E,
            REQUEST_PIN = 0x0F,
            IPAD = 0x10,                // block upload: [IPAD, target, 0, length (4, LSB first), more than 255 chunks]
                                        // then [IPAD, target, sequence 1..255, count, data...]
            UPDATEFW = 0x11,            // SET commits the uploaded firmware with a reset type; GET reads the version
            RESET = 0x12,
            REQUEST_RESPONSE = 0x13,
            CREDIT_DEBIT = 0x14,
            CONFIRM_AMOUNT = 0x15,
            SIGNATURE = 0x16,
            USER_ENTRY = 0x17,
            DISPLAY_MESSAGE = 0x18,
            BIG_BLOCK = 0x19,           // SET type commits the uploaded block
            DEVICE_INFO = 0x1A,         // SET index, then GET [id, index, text]
            BITMAP = 0x1B,              // SET slot, option commits the uploaded bitmap
            SET_EMV_TAGS = 0x1C,
            GET_EMV_TAGS = 0x1D,
            SMART_CARD = 0x1E,
            ACQUIRER_RESPONSE = 0x1F,
            POWER_UP_ICC = 0x20,
            CA_PUBLIC_KEY = 0x21,
            BIN_TABLE = 0x22,           // SET writes the table, GET reads it

            EVT_KEY = 0x80,             // status, key
            EVT_CARD = 0x81,            // status, card data text
            EVT_PIN = 0x82,             // status, KSN (10), encrypted PIN block (8)
            EVT_DISPLAY = 0x83,
            EVT_SIGNATURE = 0x84,
            EVT_USER_ENTRY = 0x85,      // status, message id, digits
            EVT_EMV_TAGS = 0x86,
            EVT_EMV_DATA = 0x87,
            EVT_EMV_TRANSACTION = 0x88,
            EVT_CARDHOLDER_STATE = 0x89, // state
            EVT_POWER_UP = 0x8A,
            EVT_APDU = 0x8B,
            EVT_CA_KEY = 0x8C,
            EVT_PROGRESS = 0x8D         // status, item, progress in hundredths (2, LSB first)
        }
    }
}
