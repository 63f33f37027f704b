/*
 * Carries reader commands over a HID device wrapped by MTHIDPCL and sends every reply to
 * m_commandDataHandler. sendData turns a GET into a feature-report read and a SET into a
 * feature-report write followed by a read of the acknowledgement report, unless simulateReport1A
 * answers locally first. requestDeviceList caches enumerated devices in the static MTDeviceList,
 * which setAddress searches by name or path. connect and disconnect move the service through its
 * states with setState. disconnect discards m_hidDevice, and connect builds a new one and rewires
 * its events.
 */
using TelsaLio;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Windows.Devices.Enumeration.Pnp;
using Windows.Storage.Streams;
using Windows.Foundation;
using Windows.Devices.HumanInterfaceDevice;

namespace FENLAFEN
{
    /// <summary>
    /// HID transport. Incoming input reports and device removal are forwarded from the MTHIDPCL
    /// instance wired up in the constructor, and again by connect after a disconnect.
    /// </summary>
    public class MTPPHIDServicePCL : MTPPBaseService
    {
        private const string ContainerIdPropertyString = "System.Devices.ContainerId";
        /// <summary>
        /// Property key requested by the PnP watcher; OnConnectionUpdated reads it back to learn
        /// whether a container is connected.
        /// </summary>
        private const string ConnectedPropertyString = "System.Devices.Connected";
        /// <summary>
        /// Report ID read after a successful feature write, and also the first byte of a simulated
        /// SET reply.
        /// </summary>
        private const byte ACK_RESPONSE_ID = 0x01;
        /// <summary>
        /// Static, so shared by every instance; stays null until requestDeviceList gets a non-empty
        /// enumeration, and is replaced whole each time it does.
        /// </summary>
        private static List<MTDeviceInformation> MTDeviceList;
        /// <summary>
        /// Static index stored by a simulated SET of report 1A and read by a later simulated GET;
        /// starts at 0 and is shared across instances.
        /// </summary>
        static byte ind1A = 0;

        /// <summary>
        /// Set by StartConnectionWatcher and cleared by StopConnectionWatcher.
        /// </summary>
        private PnpObjectWatcher m_connectionWatcher;
        /// <summary>
        /// Null from disconnect until the next connect; sendData and getResponse do nothing while
        /// it is null.
        /// </summary>
        MTHIDPCL m_hidDevice = new MTHIDPCL();
        /// <summary>
        /// Guards only the null check and re-creation of m_hidDevice in connect.
        /// </summary>
        private object lockObject = new object();

        public MTPPHIDServicePCL() : base()
        {
            // Wired here, and again by connect on the new device it creates after disconnect has
            // nulled m_hidDevice.
            m_hidDevice.OnInputReported += OnInputReportReceived;
            // Device removal is reported as a plain disconnect through OnStateChanged(false).
            m_hidDevice.OnDeviceRemoved += (o, e) =>
            {
                OnStateChanged(false);
            };
        }

        #region Protected Methods 

        

        /// <summary>
        /// Shared sink for real and simulated replies; when no handler is registered, the data is
        /// dropped.
        /// </summary>
        private void handleCommandResponse(Byte[] data)
        {
            if (m_commandDataHandler != null)
                m_commandDataHandler(data);
        }

        /// <summary>
        /// Null or empty data is ignored, and exceptions thrown by the handler are swallowed, so
        /// none reach the caller.
        /// </summary>
        protected void OnFeatureReportReceived(Byte[] data)
        {
            try
            {
                if ((data != null) && (data.Length > 0))
                {
                    handleCommandResponse(data);
                }
            }
            catch (UnauthorizedAccessException)
            {

            }
            catch (System.Exception e)
            {

            }
        }

        /// <summary>
        /// Same filtering as OnFeatureReportReceived; exceptions from the handler are swallowed and
        /// do not escape into the device's event source.
        /// </summary>
        protected void OnInputReportReceived(object sender, byte[] data)
        {
            try
            {
                if ((data != null) && (data.Length > 0))
                {
                    handleCommandResponse(data);
                }
            }
            catch (UnauthorizedAccessException)
            {

            }
            catch (System.Exception e)

            {
                

            }
        }


        protected void OnStateChanged(bool isConnected)
        {
            if (isConnected)
            {
                setState(MTServiceState.STATE_CONNECTED);
            }
            else
            {
                setState(MTServiceState.STATE_DISCONNECTED);
            }
        }

        protected void setStateDisconnected()
        {
            setState(MTServiceState.STATE_DISCONNECTED);
        }
        #endregion

        #region Public Methods 
        /// <summary>
        /// `new static` hides the base method, so a call made through the base type runs the base
        /// version. The method returns at once, and the handler runs later on the continuation. An
        /// empty enumeration leaves MTDeviceList as it was and passes an empty list.
        /// </summary>
        public new static void requestDeviceList(Action<MTConnectionType, List<MTDeviceInformation>> deviceListEventHandler)
        {
            Task<List<HIDDeviceInfo>> listTask = MTHIDPCL.GetDeviceList();
            listTask.ContinueWith(t =>
            {
                List<HIDDeviceInfo> devices = listTask.Result;
                if (listTask.IsCompleted && devices.Count > 0)
                {
                    List<MTDeviceInformation> deviceNames = new List<MTDeviceInformation>();
                    // Counts only non-null entries, so the fallback names are numbered in order:
                    // the second non-null device with a blank name gets suffix 2.
                    int deviceCount = 0;

                    foreach (HIDDeviceInfo d in devices)
                    {
                        if (d != null)
                        {
                            MTDeviceInformation mtHidInfo = new MTDeviceInformation();
                            if (mtHidInfo != null)
                            {
                                deviceCount++;
                                // Id and Address both hold the device path; setAddress matches an
                                // address against Name or Address.
                                mtHidInfo.Id = d.DevicePath;
                                mtHidInfo.Name = d.Name;
                                mtHidInfo.Address = d.DevicePath;
                                mtHidInfo.ProductId = d.PID;

                                if (string.IsNullOrWhiteSpace(mtHidInfo.Name))
                                {
                                    mtHidInfo.Name = "TelsaLio HID PCI PED Device " + deviceCount;
                                }
                                deviceNames.Add(mtHidInfo);
                            }
                        }
                    }
                    // Replaces the cache rather than merging into it.
                    MTDeviceList = deviceNames;

                    if (deviceListEventHandler != null)
                    {
                        deviceListEventHandler(MTConnectionType.HID, deviceNames);
                    }
                }                
                else
                {
                    if (deviceListEventHandler != null)
                    {
                        deviceListEventHandler(MTConnectionType.HID, (new List<MTDeviceInformation>()));
                    }
                }
            });
        }

        /// <summary>
        /// Acts only on updates whose Id matches m_deviceID ignoring case. The property value is
        /// parsed from its ToString text. A value of true, or text that does not parse, changes
        /// nothing; only false moves to DISCONNECTED.
        /// </summary>
        private void OnConnectionUpdated(PnpObjectWatcher sender, PnpObjectUpdate args)
        {
            try
            {
                // A missing key or a null value throws here, and the general catch below absorbs
                // it.
                object isConnected = args.Properties[ConnectedPropertyString];
                string deviceId = args.Id;
                bool isOn = false;
                if (String.Compare(deviceId, m_deviceID, StringComparison.OrdinalIgnoreCase) == 0)
                {
                    if (bool.TryParse(isConnected.ToString(), out isOn))
                    {
                        if(!isOn)
                        {
                            setState(MTServiceState.STATE_DISCONNECTED);
                        }
                    }
                }
            }
            catch (UnauthorizedAccessException)
            {
                //This is a known error caused by trying to access a device that is no longer available
                //Simply completing the update because the device will be removed
            }
            catch (System.Exception e)
            {
                
            }
        }

        private void StartConnectionWatcher()
        {
            // Watches device containers for the Connected property only; the empty filter string
            // applies no query, and only Updated is handled.
            m_connectionWatcher = PnpObject.CreateWatcher(PnpObjectType.DeviceContainer, new string[] { ConnectedPropertyString }, String.Empty);

            m_connectionWatcher.Updated += OnConnectionUpdated;
            m_connectionWatcher.Start();
        }

        private void StopConnectionWatcher()
        {
            // Does nothing when no watcher is running.
            if (m_connectionWatcher != null)
            {
                m_connectionWatcher.Stop();
                m_connectionWatcher = null;
            }
        }


        /// <summary>
        /// async void, so callers cannot await it; the final CONNECTED or DISCONNECTED arrives
        /// later from setConnect.
        /// </summary>
        public async override void connect()
        {
            // With no address set, the first enumerated device is used: m_address gets its path
            // and m_deviceID its Name. An empty list leaves both unchanged.
            if (string.IsNullOrEmpty(m_address))
            {
                List<HIDDeviceInfo> deviceList = await MTHIDPCL.GetDeviceList();
                if (deviceList.Count > 0)
                {
                    m_address = deviceList[0].DevicePath;
                    m_deviceID = deviceList[0].Name;
                }
            }

            // Written directly, without going through setState, before CONNECTING is published.
            m_state = MTServiceState.STATE_DETACHED;
            lock (lockObject)
            {
                // After disconnect has nulled the device, builds a new one and attaches the same
                // two handlers as the constructor.
                if (m_hidDevice == null)
                {
                    m_hidDevice = new MTHIDPCL();
                    m_hidDevice.OnInputReported += OnInputReportReceived;
                    m_hidDevice.OnDeviceRemoved += (o, e) => OnStateChanged(false);
                }
            }


            if (m_hidDevice != null)
            {
                setState(MTServiceState.STATE_CONNECTING);
                try
                {
                    // Only exceptions thrown while starting Open are caught below; the task's
                    // outcome is handled by setConnect.
                    Task<bool> Opened = m_hidDevice.Open(m_address);
                    Opened.ContinueWith(setConnect);
                }
                catch
                {
                    setState(MTServiceState.STATE_DETACHED);
                }
            }
            else
                setState(MTServiceState.STATE_DETACHED);
        }

        /// <summary>
        /// Blocks the continuation thread for 200 ms, then maps true to CONNECTED and false to
        /// DISCONNECTED.
        /// </summary>
        private void setConnect(Task<bool> t)
        {
            Task.Delay(200).Wait();
            setState((t.Result) ? MTServiceState.STATE_CONNECTED : MTServiceState.STATE_DISCONNECTED);
            
        }

        /// <summary>
        /// Does nothing when there is no device, so a second call after a disconnect has no effect.
        /// </summary>
        public override void disconnect()
        {
            if (m_hidDevice != null)
            {
                // Close returns nothing to wait for. The state becomes DETACHED and the device
                // reference is dropped whatever Close does.
                setState(MTServiceState.STATE_DISCONNECTING);
                try
                {
                    m_hidDevice.Close();
                }
                catch
                {
                }
                finally
                {
                    setState(MTServiceState.STATE_DETACHED);                    
                    m_hidDevice = null;
                }
            }
        }



        /// <summary>
        /// Returns true only when it has answered the command itself, which tells sendData to skip
        /// the device. It applies only when m_deviceID contains the marker text and command[1] is
        /// report 1A. command[0] is the operation and command[2] the index. Replies are 64 zeroed
        /// bytes with fields filled in.
        /// </summary>
        private bool simulateReport1A(byte[] command)
        {
            try
            {
                string simDeviceName = m_deviceID;
                if (!String.IsNullOrWhiteSpace(simDeviceName) && simDeviceName.Contains("IPAD"))
                {
                    if ((command.Length >= 2) && (command[1] == MTPPSCRAConstants.SCRA_REPORT_1A))
                    {
                        Byte[] response = new Byte[64];

                        // SET replies with [ACK_RESPONSE_ID, 0, 1A] and stores command[2] for
                        // later GETs. A two-byte command throws on command[2]; the catch returns
                        // false, so the command goes to the real device.
                        if (command[0] == MTPPSCRAConstants.OPERATION_SET)
                        {
                            response[0] = ACK_RESPONSE_ID;
                            response[1] = 0;
                            response[2] = MTPPSCRAConstants.SCRA_REPORT_1A;
                            ind1A = command[2];
                        }
                        else if (command[0] == MTPPSCRAConstants.OPERATION_GET)
                        {
                            // The payload is chosen by the stored ind1A, not by this request's
                            // index, and byte 1 is overwritten with command[2] afterwards.
                            // Example: SET index 3, then GET index 0, returns the index-3 payload
                            // with byte 1 equal to 0.
                            response[0] = MTPPSCRAConstants.SCRA_REPORT_1A;                                                        
                            response[1] = ind1A;

                            switch (response[1])
                            {
                                case 0:
                                    System.Array.Copy(new Byte[] { 0x33, 0x30, 0x30, 0x34 }, 0, response, 2, 4);
                                    break;
                                case 1:
                                    System.Array.Copy(new Byte[] { 0x36, 0x34 }, 0, response, 2, 2);
                                    break;
                                case 2:
                                    Byte[] sc;
                                    // The presence of "SC" in the device ID picks between the two
                                    // fixed strings.
                                    if (simDeviceName.Contains("SC"))
                                        sc = System.Text.Encoding.UTF8.GetBytes("SC=1,UDE=2");
                                    else
                                        sc = System.Text.Encoding.UTF8.GetBytes("SC=0,UDE=2");
                                    System.Array.Copy(sc, 0, response, 2, sc.Length);
                                    break;
                                case 3:
                                    Byte[] manufactureName = System.Text.Encoding.UTF8.GetBytes("Telsalio");
                                    System.Array.Copy(manufactureName, 0, response, 2, manufactureName.Length);
                                    break;
                                case 4:
                                    // A device ID longer than 62 UTF-8 bytes makes Array.Copy
                                    // throw; the catch then returns false and the command goes to
                                    // the device.
                                    Byte[] customerProduct = System.Text.Encoding.UTF8.GetBytes(m_deviceID);
                                    System.Array.Copy(customerProduct, 0, response, 2, customerProduct.Length);
                                    break;
                                // Other indexes leave the payload all zeros.
                                default:
                                    break;
                            }
                            
                            //Echo index request
                            response[1] = command[2];
                        }
                        // Simulated replies go out through the same handler as real device
                        // replies.
                        handleCommandResponse(response);
                        return true;
                    }
                }
            }
            catch
            {

            }

            return false;
        }

        /// <summary>
        /// Does nothing without a device or with fewer than two bytes. data[0] selects the
        /// operation and data[1] the report.
        /// </summary>
        public override void sendData(byte[] data)
        {
            if ((m_hidDevice != null) && (data.Length > 1))
            {
                if (simulateReport1A(data))
                    return;

                // GET: data[1] is the report ID read by getResponse.
                if (data[0] == MTPPSCRAConstants.OPERATION_GET)
                {
                    getResponse(data[1]);
                }
                else if (data[0] == MTPPSCRAConstants.OPERATION_SET)
                {
                                        
                    // SET: the write is passed the data starting after the operation byte. The ACK
                    // report is read only if the write task ran to completion, so a failed write
                    // produces no reply.
                    Task<uint> set= m_hidDevice.SetFeature(TelsaLio.utils.SubArray<byte>(data, 1));                    
                    set.ContinueWith(setTask =>
                    {
                        getResponse(ACK_RESPONSE_ID);                        
                    }, TaskContinuationOptions.OnlyOnRanToCompletion);
                }
            }
        }
        #endregion

        #region Overrides
        public override void setAddress(string address)
        {
            if (address == null) address = "";
            if (address.StartsWith("USB://")) address = address.Replace("USB://", "");


            if (MTDeviceList != null && MTDeviceList.Count > 0)
            {
                if (string.IsNullOrWhiteSpace(address))
                {
                    base.setAddress( MTDeviceList[0].Address);
                    return;
                }

                foreach (MTDeviceInformation d in MTDeviceList)
                {
                    if (String.Compare(d.Name, address, StringComparison.OrdinalIgnoreCase) == 0)
                    {
                        base.setAddress(d.Address);
                        return;
                    }
                    else if (String.Compare(d.Address, address, StringComparison.OrdinalIgnoreCase) == 0)
                    {
                        base.setAddress(d.Address);
                        return;
                    }
                }
            }

            // No cache or no match: the list is refreshed and matching retried in the callback.
            // The method returns before the address is set.
            requestDeviceList((type, list) =>
            {
                if (MTDeviceList != null && MTDeviceList.Count > 0)
                {
                    if (string.IsNullOrWhiteSpace(address))
                    {
                        // Only this blank-address branch also sets the device ID, from the first
                        // device's Name.
                        base.setAddress(MTDeviceList[0].Address);
                        base.setDeviceID(MTDeviceList[0].Name);
                        return;
                    }

                    foreach (MTDeviceInformation d in MTDeviceList)
                    {
                        if (String.Compare(d.Name, address, StringComparison.OrdinalIgnoreCase) == 0)
                        {
                            base.setAddress(d.Address);
                            return;
                        }
                        else if (String.Compare(d.Address, address, StringComparison.OrdinalIgnoreCase) == 0)
                        {
                            base.setAddress(d.Address);
                            return;
                        }
                    }
                }
                // Reached when the refreshed list is empty or nothing matched, leaving the address
                // empty.
                base.setAddress("");
            });
        }
        /// <summary>
        /// Copies the whole report buffer into a byte array and passes it straight to
        /// m_commandDataHandler.
        /// </summary>
        private void OnInputReport(HidDevice sender, HidInputReportReceivedEventArgs eventArgs)
        {
            HidInputReport inputReport = eventArgs.Report;            
            IBuffer buffer = inputReport.Data;            
            DataReader reader = DataReader.FromBuffer(buffer);            
            byte[] bufferT = new Byte[inputReport.Data.Length];            
            reader.ReadBytes(bufferT);

            if (m_commandDataHandler != null)
            {
                m_commandDataHandler(bufferT);
            }
        }
        //Overrides Virtual Method in base Class
        protected override void getResponse(uint responseId)
        {
            // The report ID is cast to a byte, so 0x101 reads report 0x01. Only non-empty results
            // that ran to completion reach the handler; with no device, nothing happens.
            if (m_hidDevice != null)
            {
                Task<Byte[]> featureTask = m_hidDevice.GetFeature((Byte)responseId);
                
                featureTask.ContinueWith(dataTask =>
                {
                    if ((dataTask.Result != null) && dataTask.Result.Length > 0)
                        if (m_commandDataHandler != null)
                            m_commandDataHandler(dataTask.Result);
                }, TaskContinuationOptions.OnlyOnRanToCompletion);
            }
        }
        #endregion
    }
}
