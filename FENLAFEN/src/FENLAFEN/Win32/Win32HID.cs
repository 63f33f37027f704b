/*
 * Declares the Windows HID functions from hid.dll and the structures they pass, and adds helpers
 * for device-change notifications and the HID interface class GUID. The structures follow the
 * native layouts field by field, so marshalling places each value at the offset the native call
 * reads. A caller gets preparsed data from a device handle, reads capabilities or builds reports
 * from it, and must free it afterwards with HidD_FreePreparsedData.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace FENLAFEN.Win32
{
	internal class Win32HID : Win32Device
	{
		#region HID
		/// <summary>
		/// Explicit offsets copy the native union: RawValue and On share offset 4, and On,
		/// marshalled as one byte, reads only the low byte of RawValue.
		/// </summary>
		[StructLayout(LayoutKind.Explicit)]
		internal struct HIDP_DATA
		{
			[FieldOffset(0)]
			internal short DataIndex;

			[FieldOffset(2)]
			internal short Reserved;

			[FieldOffset(4)]
			internal int RawValue;

			[FieldOffset(4), MarshalAs(UnmanagedType.U1)]
			internal bool On;
		}

		[StructLayout(LayoutKind.Sequential, Pack = 1)]
		internal struct HidCaps
		{
			internal short Usage;
			internal short UsagePage;
			internal short InputReportByteLength;
			internal short OutputReportByteLength;
			internal short FeatureReportByteLength;

			/// <summary>
			/// The 17 reserved shorts hold the place of the native reserved block, so the counts
			/// after it land at the right offsets.
			/// </summary>
			[MarshalAs(UnmanagedType.ByValArray, SizeConst = 17)]
			internal short[] Reserved;

			internal short NumberLinkCollectionNodes;
			internal short NumberInputButtonCaps;
			internal short NumberInputValueCaps;
			internal short NumberInputDataIndices;
			internal short NumberOutputButtonCaps;
			internal short NumberOutputValueCaps;
			internal short NumberOutputDataIndices;
			internal short NumberFeatureButtonCaps;
			internal short NumberFeatureValueCaps;
			internal short NumberFeatureDataIndices;
		}

		internal enum HIDP_REPORT_TYPE
		{
			HidP_Input,
			HidP_Output,
			HidP_Feature
		}

		/// <summary>
		/// 0x11 shifted left 16 gives 0x00110000, the status value that HidP_ functions return as
		/// an int on success.
		/// </summary>
		internal const int HIDP_STATUS_SUCCESS = (0x11 << 16);

		/// <summary>
		/// The native call expects Size to be set to the structure size before HidD_GetAttributes
		/// is called.
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		internal struct HiddAttributes
		{
			internal int Size;
			internal ushort VendorID;
			internal ushort ProductID;
			internal ushort VersionNumber;
		}

		[DllImport("hid.dll", SetLastError = true)]
		internal static extern bool HidD_GetAttributes(IntPtr hFile, ref HiddAttributes attributes);

		[DllImport("hid.dll", SetLastError = true)]
		internal static extern void HidD_GetHidGuid(out Guid gHid);

		[DllImport("hid.dll", SetLastError = true)]
		internal static extern bool HidD_GetPreparsedData(IntPtr hFile, out IntPtr lpData);

		[DllImport("hid.dll", SetLastError = true)]
		internal static extern bool HidD_FreePreparsedData(IntPtr pData);

		[DllImport("hid.dll", SetLastError = true)]
		internal static extern int HidP_GetCaps(IntPtr lpData,
			out HidCaps oCaps);

		/// <summary>
		/// SizeParamIndex counts parameters from zero, so index 4 marks reportLength as the byte
		/// count of report.
		/// </summary>
		[DllImport("hid.dll", SetLastError = true)]
		internal static extern int HidP_InitializeReportForID(
			HIDP_REPORT_TYPE reportType,
			byte reportID,
			IntPtr preparsedData,
			[MarshalAs(UnmanagedType.LPArray,
				SizeParamIndex = 4)] byte[] report,
			int reportLength);

		/// <summary>
		/// Here reportLength is the sixth parameter, so SizeParamIndex is 5.
		/// </summary>
		[DllImport("hid.dll", SetLastError = true)]
		internal static extern int HidP_SetData(
			HIDP_REPORT_TYPE reportType,
			[In, Out] HIDP_DATA[] dataList,
			ref int dataLength,
			IntPtr preparsedData,
			[MarshalAs(UnmanagedType.LPArray,
				SizeParamIndex = 5)] byte[] report,
			int reportLength);

		[DllImport("hid.dll", SetLastError = true)]
		internal static extern bool HidD_SetFeature(IntPtr hDevice,
			byte[] lpReportBuffer,
			int reportBufferLength);

		[DllImport("hid.dll", SetLastError = true)]
		internal static extern bool HidD_GetFeature(IntPtr hDevice,
			byte[] lpReportBuffer,
			int reportBufferLength);

		/// <summary>
		/// The string getters write UTF-16 text into the builder; sLength gives the buffer size
		/// passed to the native call.
		/// </summary>
		[DllImport("hid.dll", SetLastError = true)]
		internal static extern bool HidD_GetProductString(IntPtr hFile,
			[MarshalAs(UnmanagedType.LPWStr)] StringBuilder s,
			int sLength);

		[DllImport("hid.dll", SetLastError = true)]
		internal static extern bool HidD_GetManufacturerString(IntPtr hFile,
			[MarshalAs(UnmanagedType.LPWStr)] StringBuilder s,
			int sLength);

		[DllImport("hid.dll", SetLastError = true)]
		internal static extern bool HidD_GetPhysicalDescriptor(IntPtr hFile,
			[MarshalAs(UnmanagedType.LPWStr)] StringBuilder s,
			int sLength);

		[DllImport("hid.dll", SetLastError = true)]
		internal static extern bool HidD_GetSerialNumberString(IntPtr hFile,
			[MarshalAs(UnmanagedType.LPWStr)] StringBuilder s,
			int sLength);

		[DllImport("hid.dll", SetLastError = true)]
		internal static extern bool HidD_GetIndexedString(IntPtr hFile,
			int StringIndex,
			[MarshalAs(UnmanagedType.LPWStr)] StringBuilder s,
			int sLength);
		#endregion


		#region Notification

		/// <summary>
		/// Fills a device-interface broadcast filter for one class GUID and registers the window to
		/// receive its arrival and removal messages; the returned handle is what
		/// UnregisterForUsbEvents releases.
		/// </summary>
		internal static IntPtr RegisterForUsbEvents(IntPtr hWnd, Guid gClass)
		{
			DeviceBroadcastInterface devBI = new DeviceBroadcastInterface();

			// The native call reads Size to know the structure's length, so it is set before the
			// call.
			devBI.Size = Marshal.SizeOf(devBI);
			devBI.ClassGuid = gClass;
			devBI.DeviceType = DeviceBroadcastInterface.DBT_DEVTYP_DEVICEINTERFACE;
			devBI.Reserved = 0;
			return RegisterDeviceNotification(hWnd, devBI, DEVICE_NOTIFY_WINDOW_HANDLE);
		}

		internal static bool UnregisterForUsbEvents(IntPtr hHandle)
		{
			return UnregisterDeviceNotification(hHandle);
		}
		#endregion
		/// <summary>
		/// Each read calls HidD_GetHidGuid again; nothing is cached.
		/// </summary>
		internal static Guid HIDGuid
		{
			get
			{
				Guid guid;

				HidD_GetHidGuid(out guid);
				return (guid);
			}
		}
    } // Win32HID
} //FENLAFEN.Win32
