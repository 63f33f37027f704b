/*
 * Wraps a Windows Runtime HID device: it lists devices matching one vendor usage page and usage
 * ID, opens one by its path, and sends and reads feature reports. The handle, the device watcher
 * and the opened path are shared state between Open, Close and the event callbacks. Opening sends
 * feature report bytes { 0x01 }, then forwards each input report as a byte array through
 * OnInputReported. A watcher update whose Id matches the opened path closes the device and raises
 * OnDeviceRemoved. The instance SetFeature and GetFeature calls do nothing useful until an Open
 * succeeds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Runtime.InteropServices.WindowsRuntime;
using Windows.Storage;
using Windows.Storage.Streams;

using Windows.Devices.Enumeration;
using Windows.Devices.HumanInterfaceDevice;

using System.Threading.Tasks;
using System.Threading;

using Windows.Foundation;


namespace FENLAFEN
{
    public class MTHIDPCL
    {
        public const string HID_DEVICE_NAME_HEADER = "USB://";

        /// <summary>
        /// Null whenever no device is open; Close resets it, and the instance feature calls test it
        /// before use.
        /// </summary>
        HidDevice hidDevice = null;

        /// <summary>
        /// Disposes a handle left open when Close was never called, swallowing any error; the
        /// watcher is not stopped here.
        /// </summary>
        ~MTHIDPCL()
        {
            if (hidDevice != null)
            {
                try
                {
                    hidDevice.Dispose();
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Every failure is swallowed. If the search throws, the result stays null, the foreach
        /// throws and the outer catch returns an empty list.
        /// </summary>
        public static async Task<List<HIDDeviceInfo>> GetDeviceList()
        {
            List<HIDDeviceInfo> devices = new List<HIDDeviceInfo>();
            try
            { 
                DeviceInformationCollection findAllHIDDeviceResult = null;
                try
                {
                    string selector = HidDevice.GetDeviceSelector(PCIPED_USAGE_PAGE, PCIPED_USAGE_ID);

                    Task<DeviceInformationCollection> t = Task.Run(async () => await DeviceInformation.FindAllAsync(selector));

                    // Wait blocks the calling thread until the search finishes, and a failure
                    // surfaces as an AggregateException caught below.
                    t.Wait();

                    if (t.IsCompleted)
                    {
                        findAllHIDDeviceResult = t.Result;
                    }
                    else
                    {
                        findAllHIDDeviceResult = await DeviceInformation.FindAllAsync(selector);
                    }
                }
                catch (Exception ex)
                {

                }

                foreach (DeviceInformation d in findAllHIDDeviceResult)
                {
                    HIDDeviceInfo info = new HIDDeviceInfo();
                    info.DevicePath = d.Id;
                    info.Name = d.Name;

                    // Repeated names get a counter. For three devices named "Reader": the second
                    // matches "Reader" and becomes "Reader 1". The third matches "Reader", becomes
                    // "Reader 1", then matches that entry and becomes "Reader 2".
                    int cnt = 0;

                    foreach (HIDDeviceInfo dev in devices)
                    {
                        if (dev.Name == info.Name)
                        {
                            ++cnt;

                            info.Name = d.Name + " " + cnt;
                        }
                    }

                    devices.Add(info);
                }
            }
            catch(Exception ex)
            {
            }


            return devices;
        }

        /// <summary>
        /// Copies the report buffer into a new array and raises OnInputReported with this object as
        /// sender; exceptions thrown by handlers are swallowed.
        /// </summary>
        private void inputReceived(HidDevice dev, HidInputReportReceivedEventArgs e)
        {
            if (OnInputReported != null)
            {
                try
                {
                    OnInputReported(this, e.Report.Data.ToArray());
                }
                catch (Exception ex)
                {
                    ;
                }
            }
        }

        private DeviceWatcher watcher;
        /// <summary>
        /// Path of the opened device, compared against watcher updates; Close does not clear it.
        /// </summary>
        private string DeviceId;

        public event EventHandler<byte[]> OnInputReported;
        public event EventHandler OnDeviceRemoved;

        /// <summary>
        /// Reached through the watcher's Updated event, not Removed. A match closes first, so
        /// handlers of OnDeviceRemoved see no open device; the event arguments are null.
        /// </summary>
        private void watchRemoved(DeviceWatcher sender, DeviceInformationUpdate update)
        {
            if(update.Id==DeviceId)
            {
                Close();

                if (OnDeviceRemoved != null)
                    OnDeviceRemoved(this, null);
            }
        }

        /// <summary>
        /// Returns whether a handle is held. A failure in FromIdAsync is swallowed, but an
        /// exception from the SetFeature call below escapes with the device and watcher still held.
        /// </summary>
        public async Task<bool> Open(HIDDeviceInfo deviceInfo)
        {
            try 
            {
                if (hidDevice != null)
                {
                    // Reopening releases any previously opened device and its watcher first, so only
                    // one handle is held at a time.
                    Close();
                }

                hidDevice = await HidDevice.FromIdAsync(deviceInfo.DevicePath, Windows.Storage.FileAccessMode.ReadWrite);
            }
            catch(Exception ex)
            {

            }

            if(hidDevice != null)
            { 
                // The watcher has no selector, so updates for every device arrive here and are
                // filtered by Id in watchRemoved.
                watcher = DeviceInformation.CreateWatcher();

                watcher.Removed += (sender, update) => { };
                watcher.Added += (sender, update) => { };
                watcher.Updated += (sender, update) => { watchRemoved(sender, update); };

                watcher.Start();

                await SetFeature(hidDevice, new byte[] { 0x01 });

                hidDevice.InputReportReceived += inputReceived;

                // Set last, so watchRemoved can only match once setup has finished.
                DeviceId = deviceInfo.DevicePath;
            }

            return (hidDevice != null);
        }
        

        /// <summary>
        /// Same steps as the other Open, but any failure calls Close, so false comes back with no
        /// device or watcher held.
        /// </summary>
        public async Task<bool> Open(string devicePath)
        {
            try
            {
                // Releases a device and watcher still held from an earlier Open.
                Close();
                hidDevice = await HidDevice.FromIdAsync(devicePath, Windows.Storage.FileAccessMode.ReadWrite);

                if (hidDevice != null)
                {
                    watcher = DeviceInformation.CreateWatcher();

                    watcher.Removed += (sender, update) => { };
                    watcher.Added += (sender, update) => { };
                    watcher.Updated += (sender, update) => { watchRemoved(sender, update); };

                    watcher.Start();

                    await SetFeature(hidDevice, new byte[] { 0x01 });

                    hidDevice.InputReportReceived += inputReceived;

                    DeviceId = devicePath;
                }
            }
            catch(Exception ex)
            {
                Close();
            }

            return (hidDevice != null);
        }

        /// <summary>
        /// Unsubscribes before Dispose so no report reaches inputReceived afterwards. Does nothing
        /// when no device is open, so repeated calls are harmless.
        /// </summary>
        public void Close()
        {
            if (hidDevice != null)
            {
                hidDevice.InputReportReceived -= inputReceived;
                hidDevice.Dispose();
                hidDevice = null;
                watcher.Stop();
                watcher = null;
            }
        }

        /// <summary>
        /// Usage page and usage ID that GetDeviceList passes to the selector.
        /// </summary>
        static ushort PCIPED_USAGE_PAGE = 0xFF20;
        static ushort PCIPED_USAGE_ID = 0x01;
        
        static string DYNAPRO_GET_SERIAL_NUMBER = "1A05";
        static byte DYNAPRO_GET_SERIAL_NUMBER_RESPONSE = 0x1A;

        /// <summary>
        /// Reads the feature report for reportId and copies its whole Data buffer into a new array
        /// of the same length.
        /// </summary>
        public static async Task<byte[]> GetFeature(HidDevice hid, byte reportId)
        {
            HidFeatureReport report = await hid.GetFeatureReportAsync(reportId);

            DataReader reader = DataReader.FromBuffer(report.Data);

            byte[] response = new byte[report.Data.Length];

            reader.ReadBytes(response);

            return response;
        }

        /// <summary>
        /// Writes the bytes at the start of a fresh feature report. The result is the count that
        /// SendFeatureReportAsync reports as sent.
        /// </summary>
        public static async Task<uint> SetFeature(HidDevice hid, byte[] report)
        {
            HidFeatureReport output = hid.CreateFeatureReport();
            Stream stream = output.Data.AsStream();
            stream.Write(report, 0, report.Length);
            return await hid.SendFeatureReportAsync(output);

        }

        public static async Task<uint> SetFeature(HidDevice hid, string hex)
        {
            return await SetFeature(hid, TelsaLio.utils.HexStringToByteArray(hex));
        }
        
        private static Mutex lockMutex = new Mutex();

        /// <summary>
        /// Returns 0 when no device is open, which looks the same as zero bytes sent.
        /// </summary>
        public async Task<uint> SetFeature(string hex)
        {
            if (hidDevice != null)
            {
                return await SetFeature(hidDevice, hex);
            }

            return 0;
        }

        public async Task<uint> SetFeature(byte[] report)
        {
            if (hidDevice != null)
            {
                return await SetFeature(hidDevice, report);
            }

            return 0;
        }

        /// <summary>
        /// Returns an empty array when no device is open or the read throws.
        /// </summary>
        public async Task<byte[]> GetFeature(byte reportId)
        {
            try
            {
                if (hidDevice != null)
                {
                    return await GetFeature(hidDevice, reportId);
                }
            }
            catch (Exception ex)
            {
            }

            return new byte[0];
        }
    }
}
