/*
 * Plain holders for what the reader library reports (device info, state bytes, KSN and PIN
 * results, user entries), plus the delegate types for its data, error and progress events. Only
 * EMV_DATA has behavior: it keeps a byte array cut down to a capacity fixed when the object is
 * built.
 */
using System;

namespace TelsaLio.MTPPSCRA
{
    public delegate void OnDataReadyCompleteEvent(byte[] data);
    public delegate void OnErrorEvent(int errorCode);
    public delegate void OnProgressUpdateEvent(byte opStatus, int UpdateItem, double updateProgress);

    public class IPADDevInfo
    {
        public string DevicePath = "";
        public string Model = "";
        public string Serial = "";
        public string Version = "";
        public int PID;
    }

    public class DEV_STATE_STAT
    {
        public byte nSessionState;
        public byte nDeviceState;
        public byte nDeviceStatus;
        public byte nDevCertStatus;
        public byte nHWStatus;
    }

    public class AMKInfo
    {
        public byte Status;
        public string KSN = "";

        public override string ToString()
        {
            return string.Format("Status={0}, KSN={1}", Status, KSN);
        }
    }

    /// <summary>The KSN and encrypted PIN block of the last PIN entry, as hex.</summary>
    public class PIN_DATA
    {
        public byte Status;
        public string KSN = "";
        public string EPB = "";
    }

    public class USER_ENTRY_DATA
    {
        public byte Status;
        public byte MessageId;
        public string Data = "";

        public override string ToString()
        {
            return string.Format("Status={0}, MessageId={1}, Data={2}", Status, MessageId, Data);
        }
    }

    /// <summary>Data that a synchronous EMV call returns.</summary>
    public class EMV_DATA
    {
        /// <summary>
        /// Starts as an empty array, so getData gives an empty array rather than null before any
        /// setData.
        /// </summary>
        private byte[] data = new byte[0];
        private readonly int capacity;

        public EMV_DATA() : this(1024) { }

        public EMV_DATA(int size)
        {
            capacity = size;
        }

        internal void setData(byte[] value)
        {
            // Asks for at most capacity bytes from the start of value. With the default capacity
            // of 1024, a 1500-byte value asks for 1024 bytes and a 300-byte value asks for all
            // 300. If SubArray gives null, an empty array is stored instead.
            data = utils.SubArray(value, 0, Math.Min(value.Length, capacity)) ?? new byte[0];
        }

        public byte[] getData()
        {
            // Returns the stored array itself, so changes the caller makes to it show in later
            // calls.
            return data;
        }
    }
}
