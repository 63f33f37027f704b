/*
 * Opens a HID device by path, waits for it to answer a feature-report handshake, and then reads
 * input reports in the background, handing them to overridable hooks. Open starts the reader and
 * polls the device; the reader and Close share the connection flags, the stream and the
 * cancellation source, and every connection change goes through SetConnected so subclasses are
 * told once. Static helpers enumerate present HID interfaces and pick them by vendor and product
 * ID, gathering product name, serial number and an indexed string for each.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32.SafeHandles;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using FENLAFEN.Win32;

namespace FENLAFEN.WindowsHID
{
    /// <summary>
    /// Subclasses receive input reports, feature replies and connection changes by overriding the
    /// three Handle hooks.
    /// </summary>
    abstract internal class PPHIDDevice : Win32HID, IDisposable
    {
        internal HIDDeviceInfo m_DeviceInfo = new HIDDeviceInfo();

        /// <summary>
        /// Built on a SafeFileHandle that owns m_hHandle, so closing the stream also closes the
        /// device handle.
        /// </summary>
        private FileStream m_fileStream;
        private int m_inputReportLength;
        private int m_outputReportLength;
        private int m_featureReportLength;
        /// <summary>
        /// Raw device handle; reset to IntPtr.Zero whenever the device is closed or opening fails.
        /// </summary>
        protected IntPtr m_hHandle = IntPtr.Zero;

        private bool m_isConnected;
		/// <summary>
		/// True while Open is connecting and the reader runs; it keeps the read loop alive before
		/// m_isConnected becomes true, and Close or the reader's exit clears it.
		/// </summary>
		private bool m_tryConnect;

		/// <summary>
		/// Reused by every read, so handlers get copies, never this array.
		/// </summary>
		private byte [] m_arrInputReport;
		private IAsyncResult m_pendingAsyncRead;
		/// <summary>
		/// Created by the reader at each start and cancelled by Close to end a pending read.
		/// </summary>
		private CancellationTokenSource m_cancellationTokenSource;

		internal PPHIDDevice()
        {
            m_isConnected = false;
        }

		/// <summary>
		/// Cancels a pending read, flushes and closes the stream, and swallows every exception; the
		/// finally block then always clears the handle, reports disconnection and stops the reader
		/// loop, so the method returns true even when nothing was open.
		/// </summary>
		internal bool Close()
		{
			try
			{
				if (m_fileStream != null)
				{
					try
					{
						// Request cancel

						if (m_cancellationTokenSource != null)
						{
							m_cancellationTokenSource.Cancel();
						}

						// Flush the file

						m_fileStream.Flush();

						// Close the file

						m_fileStream.Close();
					}
					catch (IOException)
					{
					}
					catch (OperationCanceledException)
					{
					}
					catch (Exception)
					{
					}
					finally
					{
						// Cleared even when closing threw, so a second Close skips the stream.
						m_fileStream = null;
					}

				}
			}
			catch(Exception)
			{
			}
			finally
			{
				m_hHandle = IntPtr.Zero;
				// Raises HandleStateChanged only if the device was connected.
				SetConnected(false);
				m_tryConnect = false;
			}
			return true;
		}
		
        /// <summary>
        /// Returns m_isConnected: false when CreateFile fails or the handshake gives up, true once
        /// the device answered; throws when the preparsed data can't be read.
        /// </summary>
        internal bool Open(string strPath)
        {
            IntPtr pPreparsed;
            HidCaps oCaps = new HidCaps();
            int nRetriesLeft;
            bool ready = false;

            // Share mode 0 opens the device exclusively; the overlapped flag is what lets the
            // stream below read asynchronously.
            m_hHandle = CreateFile(strPath, (uint)(eGeneric.Read | eGeneric.Write), 0, IntPtr.Zero, (uint) eCreationDisposition.OpenExisting, (uint)eFileAttributes.Overlapped, IntPtr.Zero);

            if (m_hHandle != InvalidHandleValue)
            {
                // Fill device informations
                m_DeviceInfo.init(m_hHandle);

                pPreparsed = IntPtr.Zero;

                if (HidD_GetPreparsedData(m_hHandle, out pPreparsed))
                {
                    try
                    {
                        HidP_GetCaps(pPreparsed, out oCaps);

                        m_inputReportLength = oCaps.InputReportByteLength;
                        m_outputReportLength = oCaps.OutputReportByteLength;
                        m_featureReportLength = oCaps.FeatureReportByteLength;

                        // Buffer size equals the input report length, and isAsync matches the
                        // overlapped handle.
                        m_fileStream = new FileStream(new SafeFileHandle(m_hHandle, true), FileAccess.ReadWrite, m_inputReportLength, true);

						m_arrInputReport = new byte[m_inputReportLength];
						
						// Set before the thread starts so the reader's loop condition already
						// holds at its first check.
						m_tryConnect = true;
						// The thread runs the async lambda only up to its first awaited read that
						// doesn't finish at once; the rest of ReadInput continues on pool threads.
						new Thread(async () => { await ReadInput(); }).Start();
						// Up to 60 attempts one second apart, so Open can block for about a
						// minute.
						nRetriesLeft = 60;
						while (nRetriesLeft > 0)
						{
							// BuildFeatureReportData pads these two bytes with zeros to the full
							// feature report length.
							byte[] data = new byte[] { 2, 0 };

							if (SetFeatureReport(data))
							{
								byte[] bufferToRead = new byte[256];
								// HidD_GetFeature takes the report ID in the first byte of the
								// buffer.
								bufferToRead[0] = 0x01;
								bool result = HidD_GetFeature(m_hHandle, bufferToRead, bufferToRead.Length);
								// Success needs the call to succeed, byte 1 to differ from 0x86
								// and byte 2 to equal 0x02; anything else counts as not ready.
								if (result && bufferToRead[1] != 0x86 && bufferToRead[2] == 0x02)
								{
									ready = true;
									nRetriesLeft = 0;
								}
								else
								{
									Thread.Sleep(1000);
									nRetriesLeft--;
								}
							}
							else
							{
								nRetriesLeft--;
								Thread.Sleep(1000);
							}
						}

						// The device is marked connected only when the ready reply arrived and the
						// reader thread still runs; otherwise it is closed and Open returns false.
						if (ready && m_tryConnect)
							SetConnected(true);
						else
							Close();
                    }
                    finally
                    {
                        // Runs on every path, including an exception from the handshake, so the
                        // preparsed data is freed once.
                        if (pPreparsed != IntPtr.Zero)
                        {
                            HidD_FreePreparsedData(pPreparsed);
                            pPreparsed = IntPtr.Zero;
                        }
                    }
                }
                else
                {
                    // The handle is closed and m_hHandle reset before the throw.
                    CloseHandle(m_hHandle);
                    m_hHandle = IntPtr.Zero;
                    throw JalleTro.JalleTroException.GenerateWithWinError("GetPreparsedData failed");
                }
            }
            else
            {
                // The handle stays zero, so Open returns the current m_isConnected without
                // starting a reader.
                m_hHandle = IntPtr.Zero;
            }

            return m_isConnected;
        }

		/// <summary>
		/// Notifies only on a real change, so the repeated SetConnected(false) calls from Close and
		/// the reader end in one notification.
		/// </summary>
		void SetConnected(bool isConnected)
		{
			if (m_isConnected != isConnected)
			{
				m_isConnected = isConnected;
				HandleStateChanged(m_isConnected);
			}
		}

		/// <summary>
		/// Loops while either flag is set, passing each non-empty read to
		/// HandleInputReportDataReceived; a zero-length read just starts the next read.
		/// Cancellation by Close or an IO error on removal lands in the catch and reports
		/// disconnection.
		/// </summary>
		private async Task ReadInput()
	    {
		    if (m_fileStream == null)
			    return;
		    try
		    {
		        // Close cancels whichever source is current, so the read awaiting this token ends.
		        m_cancellationTokenSource = new CancellationTokenSource();
				while (m_isConnected || m_tryConnect)
		        {
		            int nReadLength = await m_fileStream.ReadAsync(m_arrInputReport, 0, m_inputReportLength, m_cancellationTokenSource.Token);
		            if (nReadLength > 0)
		            {
		                // Cloned because the next read overwrites the shared buffer while the
		                // handler may still use it.
		                HandleInputReportDataReceived((byte[]) m_arrInputReport.Clone());
		            }
		        }
				SetConnected(false);
		    }
		    catch (Exception)
		    {
				SetConnected(false);
			}
			// Clearing this tells Open's handshake that the reader stopped, so Open closes instead
			// of connecting.
			m_tryConnect = false;
		}


		/// <summary>
		/// Another read loop that runs only while m_isConnected is true; any failure or zero-length
		/// read reports disconnection, which ends the loop.
		/// </summary>
		private async Task BeginAsyncReadTask ()
		{
			if (m_fileStream == null)
				return;

			try
			{
				m_cancellationTokenSource = new CancellationTokenSource();

				while (m_isConnected)
				{
					int nReadLength = 0;

					try
					{
						Task <int> readAsyncTask = null;

						nReadLength = m_inputReportLength;

						readAsyncTask = m_fileStream.ReadAsync(m_arrInputReport, 0, m_inputReportLength, m_cancellationTokenSource.Token);

						// Wait indefinitely for read to complete, cancellation request will exit the wait

						await readAsyncTask;

						// The task has already completed here, so Result returns without blocking.
						nReadLength = readAsyncTask.Result;
					}
					catch (TaskCanceledException)
					{
						// Task was gracefully cancelled by user: no read performed

						nReadLength = 0;
					}
					catch (OperationCanceledException)
					{
						// Operation canceled

						nReadLength = 0;

						SetConnected(false);
					}
					catch (IOException)
					{
						// ReadFile() failed due to device being disconnected as opposed to graceful shutdown by user

						nReadLength = 0;

						// Advertise disconnection

						SetConnected(false);
					}
					catch (Exception)
					{
						// Something unexpected occurred

						nReadLength = 0;

						// Advertise disconnection

						SetConnected(false);
					}

					// Copies just the bytes read: a 5-byte read gives a 5-byte array even when the
					// input report length is larger.
					if (nReadLength > 0)
					{
						Action action = null;
						{
							var inputBuffer = new byte[nReadLength];
							Array.Copy(m_arrInputReport, inputBuffer, nReadLength);

							if (inputBuffer.Length > 0)
							{
								// task run to avoid reentrancy, fire and forget the handler
								if (action == null)
								{
									action = () =>
									{
										HandleInputReportDataReceived(inputBuffer);
									};
								}
								// The loop does not wait for the handler; each handler call runs
								// on a thread-pool thread of its own.
								Task.Run(action);
							}
						}
					}
					else
					{
						// Advertise disconnection

						SetConnected(false);
					}
				}
			}
			catch (TaskCanceledException)
			{
				// Task was gracefully cancelled by user: no read performed

				SetConnected(false);
			}
			catch (OperationCanceledException)
			{
				// Operation canceled

				SetConnected(false);
			}
			catch (IOException)
			{
				// ReadFile() failed due to device being disconnected as opposed to graceful shutdown by user

				// Advertise disconnection

				SetConnected(false);
			}
			catch (Exception)
			{
				// Something unexpected occurred

				// Advertise disconnection

				SetConnected(false);
			}
		}

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        /// <summary>
        /// Closes only the stream, and does nothing when bDisposing is false; the connection flags
        /// are left as they are.
        /// </summary>
        protected virtual void Dispose(bool bDisposing)
        {
            if (bDisposing)
            {
                if (m_fileStream != null)
                {
                    m_fileStream.Close();
                    m_fileStream = null;
                }
            }
        }

		/// <summary>
		/// Returns false without calling the device for empty data, and also when building or
		/// sending the report throws.
		/// </summary>
		protected bool SetFeatureReport (byte [] data)
		{
			bool result = false;

			if (data.Length > 0)
			{
				try
				{
					// Initialize feature report data and copy data

					var buffer = BuildFeatureReportData(data);

					// Send the report

					result = HidD_SetFeature(m_hHandle, buffer, buffer.Length);
				}
				catch (Exception)
				{
				}
			}

			return result;
		}

		/// <summary>
		/// The caller's buffer must already hold the report ID in byte 0; on success a copy of the
		/// whole buffer goes to HandleFeatureReportDataReceived, and the native result is returned.
		/// </summary>
		protected bool GetFeatureReport (byte [] data)
		{
			bool result = false;

			// Read the report

			result = HidD_GetFeature(m_hHandle, data, data.Length);

			if (result)
			{
				try
				{
					int nFeatureReportDataLength = data.Length;

					if (nFeatureReportDataLength > 0)
					{
						byte[] featureReportDataBuffer = new byte[nFeatureReportDataLength];

						Array.Copy(data, 0, featureReportDataBuffer, 0, nFeatureReportDataLength);

						// Handle data

						HandleFeatureReportDataReceived(featureReportDataBuffer);
					}
				}
				catch (Exception)
				{
				}
			}

			return result;
		}

		/// <summary>
		/// Allocates m_featureReportLength + 1 zero bytes and copies data from index 0, so data[0]
		/// is the report ID. With a feature length of 64 and data {2, 0}, the result is 65 bytes:
		/// 2, 0 and 63 zeros. Data longer than the buffer makes Array.Copy throw.
		/// </summary>
		protected byte[] BuildFeatureReportData(byte[] data)
		{
			// First byte is for HID ID, then pad to feature report size

			byte[] buffer = new byte[m_featureReportLength + 1];

			Array.Clear(buffer, 0, buffer.Length);

			// Copy data if any

			if (data != null && data.Length > 0)
			{
				Array.Copy(data, 0, buffer, 0, data.Length);
			}

			return (buffer);
		}

		protected virtual void HandleFeatureReportDataReceived(byte[] data)
		{
		}

		protected virtual void HandleInputReportDataReceived(byte[] data)
		{
		}

		/// <summary>
		/// Called from SetConnected, so it can run on Open's caller thread, on the reader's thread
		/// or inside Close.
		/// </summary>
		protected virtual void HandleStateChanged(bool isConnected)
		{
		}

#region Utility Function
		/// <summary>
		/// Builds a lowercase four-digit hex key, so vid 0x1234 and pid 0xAB give
		/// "vid_1234&amp;pid_00ab", and returns the first present interface path containing it
		/// (case-sensitive), or null.
		/// </summary>
		internal static string FindDevice(int nVid, int nPid)
		{
			string strDevicePath = String.Empty;
			string strVidPid = string.Format("vid_{0:x4}&pid_{1:x4}", nVid, nPid);

			Guid className;

			HidD_GetHidGuid(out className);
			IntPtr pDevSetInfoData = SetupDiGetClassDevs(ref className, null, IntPtr.Zero, (uint) (eDeviceEnumeratorFlags.DIGCF_PRESENT | eDeviceEnumeratorFlags.DIGCF_DEVICEINTERFACE));
			try
			{
				DeviceInterfaceData diDevData = new DeviceInterfaceData();
				diDevData.Size = Marshal.SizeOf(diDevData);
				// Enumeration stops when no interface exists at index i.
				for (int i = 0; SetupDiEnumDeviceInterfaces(pDevSetInfoData, 0, ref className, (uint) i, ref diDevData); i++)
				{
					strDevicePath = Win32DeviceHelper.GetDevicePath(pDevSetInfoData, ref diDevData);
					if (strDevicePath.IndexOf(strVidPid) >= 0)
					{
						return strDevicePath;
					}
				}
			}
			finally
			{
				// Cleanup
				SetupDiDestroyDeviceInfoList(pDevSetInfoData);
			}
			return null;
		}

		/// <summary>
		/// Returns the position in nPidArray of the first PID whose vid/pid key appears in the
		/// path, or -1 when none does or the search throws.
		/// </summary>
		public static int getDevicePidIndex(string strDevicePath, UInt16 nVid, UInt16 [] nPidArray)
		{
			int nIndex = -1;

			try
			{
				string strPid;
				for (int i = 0; i < nPidArray.Length; i++)
				{
					strPid = string.Format("vid_{0:x4}&pid_{1:x4}", nVid, nPidArray [i]);
					if (strDevicePath.IndexOf(strPid) >= 0)
					{
						nIndex = i;
						break;
					}
				}
			}
			catch (Exception)
			{
			}
			return nIndex;
		}

		/// <summary>
		/// Collects every present interface whose path matches the VID and one of the PIDs, in
		/// enumeration order, with the matching PID, product name, serial number and indexed string
		/// 6.
		/// </summary>
		internal static List<HIDDeviceInformation> FindDevices(UInt16 nVid, UInt16 [] nPidArray)
		{
			List<HIDDeviceInformation> hidDeviceInformationList = new List<HIDDeviceInformation>();
			int nIndex = 0;

			Guid className;

			HidD_GetHidGuid(out className);
			IntPtr pDevSetInfoData = SetupDiGetClassDevs(ref className, null, IntPtr.Zero, (uint)(eDeviceEnumeratorFlags.DIGCF_PRESENT | eDeviceEnumeratorFlags.DIGCF_DEVICEINTERFACE));
			try
			{
				DevInfoData devInfoData = new DevInfoData();
				devInfoData.Size = (uint) Marshal.SizeOf(devInfoData);
				DeviceInterfaceData diDevData = new DeviceInterfaceData();
				diDevData.Size = Marshal.SizeOf(diDevData);
				// Loop through all interfaces and keep those with the vid and one of the pids desired.
				while (SetupDiEnumDeviceInterfaces(pDevSetInfoData, 0, ref className, (uint) nIndex, ref diDevData))
				{
					// Get device info to get device description
					SetupDiEnumDeviceInfo(pDevSetInfoData, (uint) nIndex, ref devInfoData);

					// Get device path
					string strDevicePath = Win32DeviceHelper.GetDevicePath(pDevSetInfoData, ref diDevData);

					// VID/PID check
					int nPidIndex = getDevicePidIndex(strDevicePath, nVid, nPidArray);
					if (nPidIndex >= 0)
					{
						HIDDeviceInformation hidDeviceInformation = new HIDDeviceInformation();

						DevPropKey deviceName;
						deviceName.fmtid = new Guid(0x4340A6C5u, (ushort)0x93FA, (ushort)0x4706, 0x97, 0x2C, 0x7B, 0x64, 0x80, 0x08, 0xA5, 0xA7);
						deviceName.pid = 2;

						uint propKeyType = 0;
						byte [] propKeyValue = new byte[16];
						uint nameBufferSize = 16;

						bool result = SetupDiGetDevicePropertyW(pDevSetInfoData, ref devInfoData, ref deviceName,
							ref propKeyType, propKeyValue, 16, ref nameBufferSize, 0);

						hidDeviceInformation.DevicePath = strDevicePath;
						hidDeviceInformation.ProductId = nPidArray [nPidIndex];

						// Try to get device name

						// Opened for queries only (no access) and shared for read and write, so a device held open
						// elsewhere still gives its strings.
						IntPtr handle = CreateFile(strDevicePath, 0, 3, IntPtr.Zero, (uint) eCreationDisposition.OpenExisting, (uint) eFileAttributes.Overlapped, IntPtr.Zero);
						StringBuilder deviceDescriptionStringBuilder = new StringBuilder(128);
						if (HidD_GetProductString(handle, deviceDescriptionStringBuilder, 128))
						{
							hidDeviceInformation.FriendlyName = deviceDescriptionStringBuilder.ToString();
						}

						// Taken before the serial query overwrites the builder; it is the base for
						// any duplicate suffix.
						string name = deviceDescriptionStringBuilder.ToString();

						// Try to get serial number

						if (HidD_GetSerialNumberString(handle, deviceDescriptionStringBuilder, 128))
						{
							hidDeviceInformation.SerialNumber = deviceDescriptionStringBuilder.ToString();
						}

						// Get UID

						if (HidD_GetIndexedString(handle, 6, deviceDescriptionStringBuilder, 128))
						{
							hidDeviceInformation.HardwareId = deviceDescriptionStringBuilder.ToString();
						}

						CloseHandle(handle);



						// Check for name duplication

						int nDuplication = 0;
						// The suffix count grows across the list: three devices named "Pad" come
						// out as "Pad", "Pad 1" and "Pad 2", since the third matches "Pad" and
						// then "Pad 1".
						foreach (HIDDeviceInformation hid in hidDeviceInformationList)
						{
							if (hid.FriendlyName == hidDeviceInformation.FriendlyName)
							{
								nDuplication++;
								hidDeviceInformation.FriendlyName = name + " " + nDuplication;
							}
						}

						hidDeviceInformationList.Add(hidDeviceInformation);
					}
					nIndex++;
				}
			}
			finally
			{
				// Cleanup
				SetupDiDestroyDeviceInfoList(pDevSetInfoData);
			}
			return hidDeviceInformationList;
		}
#endregion
		
	} // PPHIDDevice

	/// <summary>
	/// FindDevices sets DevicePath, ProductId, FriendlyName, SerialNumber and HardwareId;
	/// InstanceId and ParentInstanceId are not set there.
	/// </summary>
	internal class HIDDeviceInformation
	{
		internal string DevicePath { get; set; }
		internal string FriendlyName { get; set; }
		internal string HardwareId { get; set; }
		internal string SerialNumber { get; set; }
		internal string InstanceId { get; set; }
		internal string ParentInstanceId { get; set; }
		internal UInt16 ProductId { get; set; }
	}
} //FENLAFEN.WindowsHID
