/*
 * Wraps an IPAD device for a Windows Forms tool: it opens and closes the connection and uploads
 * firmware on a background thread. UpdateIPAD starts that thread, which sends a header packet,
 * 60-byte data packets and commit packets through sendSpecialCommand. Each send blocks until
 * onDataReadyCompleteEvent, raised by the device library, stores a matching acknowledgement in
 * mDeviceAck and pulses the monitor on this object, or until a timeout passes. Progress, status
 * and completion go to the Utility object given at construction. The static isThreadRun flag stops
 * a second upload from starting while one runs.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Text;
using TelsaLio.MTPPSCRA;
using System.Windows.Forms;
using System.IO;
using System.Threading;

namespace MTPPSCRAUtility
{
    public class IPADUtility
    {
        public enum CONNECTION_TYPE
        {
            USB,
            ETHERNET
        }

        /// <summary>
        /// The numeric values are sent as the option byte of the commit packet; there is no value
        /// 2.
        /// </summary>
        public enum FWResetType
        {
            FWUpdateReset = 0,
            FWUpdateNoReset = 1,
            ResetOnly = 3
        }

        #region Declaration
        private IPAD mIPAD;
        private CONNECTION_TYPE mConnType = new CONNECTION_TYPE();
        /// <summary>
        /// Maps the id byte found at position 2 of a device response to the whole response frame;
        /// sendSpecialCommand polls it and clears it.
        /// </summary>
        private ConcurrentDictionary<byte, byte[]> mDeviceAck = new ConcurrentDictionary<byte, byte[]>();
        private Utility m_ui;
        /// <summary>
        /// Static, so one flag is shared by every IPADUtility instance in the process.
        /// </summary>
        static bool isThreadRun;

        // Reference to the actual thread
        private Thread mThread = null;
        #endregion
        
        #region Constructors
        // Constructors
        public IPADUtility(Utility ui)
        {
            m_ui = ui;
        }
        #endregion
        
        #region Device Connection Handling
        public void setDeviceConnection(CONNECTION_TYPE value)
        {
            mConnType = value;
        }

        /// <summary>
        /// Returns the library's open result, where 0 means success, or -1 if an exception was
        /// shown to the user.
        /// </summary>
        public int Open(string value)
        {
            int rtn = 0;
            try
            {
                if (mIPAD == null)
                {
                    mIPAD = new IPAD();
                }

                if (value.Equals(""))
                {
                    rtn = mIPAD.openDevice(value);
                }
                else
                {
                    rtn = mIPAD.openDevice("ip://" + value);
                }

                // Event handlers are attached only after a successful open, so acknowledgements
                // can reach mDeviceAck only from then on.
                if (rtn == 0)
                {
                    mIPAD.onDataReady += new OnDataReadyCompleteEvent(onDataReadyCompleteEvent);
                    mIPAD.onError += new OnErrorEvent(onError);
                    mIPAD.onProgressUpdated += new OnProgressUpdateEvent(onProgressUpdateEvent);
                }
            }
            catch (Exception Ex)
            {
                MessageBox.Show(Ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                rtn = -1;

            }

            return rtn;
        }

        public void Close()
        {
            if (mIPAD != null)
            {
                try
                {
                    mIPAD.closeDevice();
                }
                catch
                {
                    //Ignore if destroying linkage
                }
                finally
                {
                    // Clearing the reference even when closeDevice throws makes the next Open
                    // build a fresh IPAD instance.
                    mIPAD = null;
                }
            }
        }

        public String getFirmwareVersion()
        {
            if (mIPAD != null)
            {
                return mIPAD.deviceFirmwareVersion;
            }
            else
            {
                return "";
            }
        }

        /// <summary>
        /// Writes two uppercase hex digits per byte, so {0x0A, 0xFF} gives "0AFF". A null array
        /// throws when the capacity is computed, which is caught, and "" is returned.
        /// </summary>
        public static string ToHexString(byte[] data)
        {
            try
            {
                StringBuilder strBuilder = new StringBuilder(data.Length * 2);
                if (data != null)
                {
                    foreach (byte b in data)
                        strBuilder.AppendFormat("{0:X2}", b);
                    return strBuilder.ToString();
                }
                else
                {
                    return strBuilder.ToString();
                }
            }
            catch (Exception)
            {

            }
            return "";
        }

        /// <summary>
        /// Sends data as hex and, when the send succeeded, waits up to timeout ms for an ack keyed by
        /// data[0]. Returns 1 on timeout, otherwise the send result; all stored acks are cleared
        /// either way.
        /// </summary>
        private int sendSpecialCommand(byte[] data, int timeout)
        {
            int nRtn = 0;

            // The deadline is an absolute tick count, so a 30000 ms timeout sets it 30 seconds
            // after the command is sent.
            long deadline = DateTime.Now.AddMilliseconds(timeout).Ticks;
            nRtn = mIPAD.sendSpecialCommand(ToHexString(data));
            // The outgoing first byte is matched against the response id stored by
            // updateDeviceAck: INST.ID.IPAD for the header and data packets, cmd for the commit
            // packets.
            while (nRtn == 0 && !mDeviceAck.ContainsKey(data[0]))
            {
                lock (this)
                {
                    // Wakes early when updateDeviceAck calls PulseAll; otherwise it rechecks every
                    // 10 ms.
                    Monitor.Wait(this, 10);
                }
                if (DateTime.Now.Ticks > deadline)
                {
                    nRtn = 1;
                    break;
                }
            }

            lock (this)
            {
                // Clearing after every send means an ack left over from this packet cannot satisfy
                // the wait for the next packet, which uses the same key.
                mDeviceAck.Clear();
            }

            return nRtn;
        }

        /// <summary>
        /// Runs on the worker thread started by UpdateIPAD. Only the no-reset option makes this
        /// code call deviceReset itself. The device is closed through the UI in every case.
        /// </summary>
        static void sendIPADFW(IPADUtility ipadUtil, byte cmd, byte option, string filename)
        {
            ipadUtil.m_ui.updateDeviceFWUploadUI(true);
            ipadUtil.sendIPADFW(cmd, option, filename);
            if(option == (byte) FWResetType.FWUpdateNoReset)
            {
                ipadUtil.m_ui.onFirmwareUpdateCompleted("Reset Device");
                ipadUtil.mIPAD?.deviceReset();
            }
            Thread.Sleep(100);
            ipadUtil.m_ui.closeDevice();
        }

        int sendIPADFW(byte cmd, byte option, string filename)
        {
            // UpdateIPAD has set it already, before starting this thread, so a second upload is
            // refused while this one runs.
            isThreadRun = true;
            int res = 0;
            try
            {
                mIPAD?.endSession(0);
                byte[] allData = File.ReadAllBytes(filename);
                if (allData.Length > 0)
                {
                    m_ui.initProgress(allData.Length);

                    if (mIPAD != null)
                    {
                        // This 64-byte buffer is reused for every data packet, so bytes 0 and 1
                        // keep the IPAD id and cmd.
                        byte[] startData = new byte[64];
                        startData[0] = (byte)INST.ID.IPAD;
                        startData[1] = cmd;
                        startData[2] = 0x00;
                        // The length is little-endian in bytes 3 to 6, so 70000 (0x00011170) gives
                        // 0x70, 0x11, 0x01, 0x00.
                        startData[3] = (byte)(allData.Length & 0x00FF);
                        startData[4] = (byte)((allData.Length & 0x0000FF00) >> 8);
                        startData[5] = (byte)((allData.Length & 0x00FF0000) >> 16);
                        startData[6] = (byte)((allData.Length & 0xFF000000) >> 24);
                        // Set when the image holds more than 255 full 60-byte chunks, that is, at
                        // 15360 bytes or more; the 1-to-255 sequence numbers then wrap.
                        if ((allData.Length / 60) > 255)
                            startData[7] = 1;
                        res = sendSpecialCommand(startData, 30000);

                        using (MemoryStream ms = new MemoryStream(allData))
                        {
                            int seqNumber = 1;
                            int read ;
                            do
                            {
                                // Sequence numbers run 1 to 255 and then restart at 1; 0 is used
                                // only by the header.
                                if (seqNumber > 255)
                                    seqNumber = 1;
                                startData[2] = (byte)(seqNumber++);
                                // Byte 3 carries this chunk's length and bytes 4 to 63 carry the
                                // payload. A 130-byte file goes out as chunks of 60, 60 and 10
                                // with sequence numbers 1, 2 and 3.
                                read = ms.Read(startData, 4, 60);
                                startData[3] = (byte)read;
                                if (read > 0 && res == 0)
                                    res = sendSpecialCommand(startData, 30000);
                                // Progress advances by 60 on each pass, even for a short or empty
                                // final read.
                                m_ui.updateFWProgress(60);
                            } while (read == 60 && res == 0);
                        }

                        // A packet that failed ends the upload, and no commit follows. Options 0 and
                        // 1 send one commit packet. ResetOnly first sends a no-reset commit, then the
                        // reset.
                        if (res == 0 && (option >= (byte) FWResetType.FWUpdateReset) && (option <= (byte) FWResetType.FWUpdateNoReset))
                        {
                            byte[] updateData = new byte[9];
                            updateData[0] = cmd;
                            updateData[1] = option;
                            res = sendSpecialCommand(updateData, 30000);
                        }
                        if (res == 0 && option == (byte) FWResetType.ResetOnly)
                        {
                            byte[] updateData1 = new byte[9];
                            updateData1[0] = cmd;
                            updateData1[1] = (byte) FWResetType.FWUpdateNoReset;
                            res = sendSpecialCommand(updateData1, 30000);

                            byte[] updateData2 = new byte[9];
                            updateData2[0] = cmd;
                            updateData2[1] = option;
                            res = sendSpecialCommand(updateData2, 30000);
                        }
                    }
                }
                else
                {
                    // An empty file sends nothing and leaves res at 0.
                    MessageBox.Show("Empty file", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
            catch (Exception Ex)
            {
                MessageBox.Show(Ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            // Formats the time as a 12-hour clock with an AM/PM marker.
            m_ui.setEndTime(DateTime.Now.ToString("h:mm:ss tt"));

            // Clearing the flag lets UpdateIPAD accept another upload and makes isBusyUpdateFW
            // report false.
            isThreadRun = false;
            return res;
        }

        /// <summary>
        /// Unlike sendIPADFW, this path always resets the device after the update and also clears
        /// the UI busy state.
        /// </summary>
        static void updateIPADFW(IPADUtility ipadUtil, byte cmd, byte option, string filename)
        {
            ipadUtil.m_ui.updateDeviceFWUploadUI(true);
            ipadUtil.updateIPADFW(cmd, option, filename);
            ipadUtil.m_ui.updateDeviceFWUploadUI(false);
            ipadUtil.m_ui.onFirmwareUpdateCompleted("Reset Device");
            ipadUtil.mIPAD?.deviceReset();
            Thread.Sleep(100);
            ipadUtil.m_ui.closeDevice();
        }

        void updateIPADFW(byte cmd, byte option, string filename)
        {
            isThreadRun = true;
            byte[] allData = File.ReadAllBytes(filename);
            m_ui.initProgress(allData.Length);
            if (mIPAD != null)
            {
                int retVal = 0;
                mIPAD.endSession(0);
                // The whole image is handed to the library's own updateFirmware call instead of
                // the packet loop.
                mIPAD.updateFirmware(File.ReadAllBytes(filename), ref retVal );
            }       
            m_ui.setEndTime(DateTime.Now.ToString("h:mm:ss tt"));
            isThreadRun = false;
        }

        public bool isBusyUpdateFW()
        {
            return isThreadRun;
        }
        #endregion

        #region IPAD API
        /// <summary>
        /// Returns 0 once the upload thread has started, or -1 if one is already running. The
        /// upload's own result is not returned, and completion is reported through the UI.
        /// </summary>
        public int UpdateIPAD(byte option, string filename)
        {
            int retVal = 0;
            if (!isThreadRun)
            {
                // Set before the thread starts, so a second call at once is refused too.
                isThreadRun = true;
                // Create a thread
                mThread = new Thread(() => sendIPADFW(this, (byte)INST.ID.UPDATEFW, option, filename));
                mThread.Start();
            }
            else
            {
                retVal = -1;
            }
            return retVal;
        }
        #endregion

        #region Device Command Respond Handler
        private void updateDeviceAck(byte[] data)
        {
            lock (this)
            {
                // Only the first ack for an id is kept; duplicates are dropped until
                // sendSpecialCommand clears the map.
                if (!mDeviceAck.ContainsKey(data[2]))
                {
                    mDeviceAck.TryAdd(data[2], data);
                }
                // Wakes a sender blocked in Monitor.Wait on this same object.
                Monitor.PulseAll(this);
            }
        }

        public void onDataReadyCompleteEvent(byte[] data)
        {
            // Only frames starting 0x01 0x00 whose third byte is the IPAD or UPDATEFW id count as
            // acknowledgements; all others are ignored.
            if (data[0] == 0x01 && data[1] == 0x00)
            {
                if (data[2] == (byte) INST.ID.IPAD)
                {
                    updateDeviceAck(data);
                }
                else if (data[2] == (byte) INST.ID.UPDATEFW)
                {
                    updateDeviceAck(data);
                }
            }
        }

        public void onProgressUpdateEvent(byte opStatus, int UpdateItem, double updateProgress)
        {
            if (UpdateItem == (byte)INST.ID.UPDATEFW)
            {
                // Each library progress event advances the bar by 60. When progress reaches 1 or
                // more, the value this call returns is passed back in.
                int seqNumber = m_ui.updateFWProgress(60);
                if (updateProgress >= 1)
                {
                    m_ui.updateFWProgress(seqNumber);
                }
            }
        }

        public void onError(int errorCode)
        {
            // Only error code 4 changes the shown status; other codes are ignored.
            if (errorCode == 4)
            {
                m_ui.setDevStatus(Utility.DISPLAY_VALUE[1]);
            }
        }
        #endregion
    }
}
