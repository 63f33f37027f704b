/*
 * P/Invoke declarations for opening a device path with CreateFile, listing the present interfaces
 * of a device class through SetupAPI and reading their registry and device properties, and
 * registering a window for device-interface notifications. The structs follow the native layouts,
 * and the native calls expect each Size field to be filled in first. Handles from CreateFile,
 * SetupDiGetClassDevs and RegisterDeviceNotification are released with CloseHandle,
 * SetupDiDestroyDeviceInfoList and UnregisterDeviceNotification respectively.
 */
using System;
using System.Runtime.InteropServices;

namespace FENLAFEN.Win32
{
	/// <summary>
	/// Win32 file and SetupAPI declarations shared by the device classes: opening a device path,
	/// enumerating device interfaces and reading their properties, and device notifications.
	/// </summary>
	internal class Win32Device
	{
		/// <summary>
		/// CreateFile returns this handle value, all bits set, when it fails; compare against it
		/// rather than against IntPtr.Zero.
		/// </summary>
		internal static readonly IntPtr InvalidHandleValue = new IntPtr(-1);
		/// <summary>
		/// Passed as the flags of RegisterDeviceNotification to say that its first argument is a
		/// window handle.
		/// </summary>
		internal const int DEVICE_NOTIFY_WINDOW_HANDLE = 0;

		[Flags]
		internal enum eGeneric : uint
		{
			/// <summary>
			/// Access flags for CreateFile; OR them together for a read-write handle.
			/// </summary>
			Read = 0x80000000,
			Write = 0x40000000
		}

		internal enum eCreationDisposition : uint
		{
			/// <summary>
			/// CreateFile fails instead of creating anything when the path does not exist.
			/// </summary>
			OpenExisting = 3
		}

		internal enum eFileAttributes : uint
		{
			/// <summary>
			/// Opens the handle for overlapped (asynchronous) I/O, so reads and writes need an
			/// OVERLAPPED structure.
			/// </summary>
			Overlapped = 0x40000000
		}

		[Flags]
		internal enum eDeviceEnumeratorFlags : uint
		{
			/// <summary>
			/// With SetupDiGetClassDevs, PRESENT limits the set to attached devices, and
			/// DEVICEINTERFACE makes the GUID an interface class rather than a setup class.
			/// </summary>
			DIGCF_PRESENT = 0x02,
			DIGCF_DEVICEINTERFACE = 0x10
		}

		/// <summary>
		/// Size must be set to Marshal.SizeOf of this struct before SetupDiEnumDeviceInterfaces, or
		/// the call fails.
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		internal struct DeviceInterfaceData
		{
			internal int Size;
			internal Guid InterfaceClassGuid;
			internal int Flags;
			internal IntPtr Reserved;
		}

		/// <summary>
		/// Also needs Size set to its own marshalled size before SetupDiEnumDeviceInfo.
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		internal struct DevInfoData
		{
			internal uint Size;
			internal Guid ClassGuid;
			internal uint DevInst;
			internal IntPtr Reserved;
		}

		/// <summary>
		/// A property key is a format GUID plus a property id within that set, as
		/// SetupDiGetDevicePropertyW expects.
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		internal struct DevPropKey
		{
			internal Guid fmtid;
			internal uint pid;
		}

		/// <summary>
		/// Size must hold the size of the native header (the size field plus the first character of
		/// the path), not the size of this struct with its 256-character buffer.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
		internal struct DeviceInterfaceDetailData
		{
			internal int Size;
			/// <summary>
			/// The path is marshalled inline as a fixed buffer of 256 characters in the platform's
			/// character set.
			/// </summary>
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
			internal string DevicePath;
		}

		/// <summary>
		/// Declared as a class, so it is marshalled by reference, as RegisterDeviceNotification
		/// takes a pointer to the filter.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
		internal class DeviceBroadcastInterface
		{
			internal const int DBT_DEVTYP_DEVICEINTERFACE = 5;
			/// <summary>
			/// Set Size to the marshalled size and DeviceType to DBT_DEVTYP_DEVICEINTERFACE before
			/// registering.
			/// </summary>
			internal int Size;
			internal int DeviceType;
			internal int Reserved;
			internal Guid ClassGuid;
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
			internal string Name;
		}

		/// <summary>
		/// SetLastError lets Marshal.GetLastWin32Error report why an open returned
		/// InvalidHandleValue.
		/// </summary>
		[DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Auto)]
		internal static extern IntPtr CreateFile(string lpFileName, uint dwDesiredAccess, uint dwShareMode, IntPtr lpSecurityAttributes, uint dwCreationDisposition, uint dwFlagsAndAttributes, IntPtr hTemplateFile);

		[DllImport("kernel32.dll", SetLastError = true)]
		internal static extern bool CloseHandle(IntPtr hObject);

		/// <summary>
		/// Returns a device information set handle that must be released with
		/// SetupDiDestroyDeviceInfoList.
		/// </summary>
		[DllImport("setupapi.dll", SetLastError = true, CharSet = CharSet.Auto)]
		internal static extern IntPtr SetupDiGetClassDevs(ref Guid gClass, string strEnumerator, IntPtr hParent, uint nFlags);

		[DllImport("setupapi.dll", SetLastError = true)]
		internal static extern bool SetupDiDestroyDeviceInfoList(IntPtr lpInfoSet);

		/// <summary>
		/// Called with nIndex counting up from 0 until it returns false; a zero nDeviceInfoData
		/// applies no device filter.
		/// </summary>
		[DllImport("setupapi.dll", SetLastError = true)]
		internal static extern bool SetupDiEnumDeviceInterfaces(IntPtr lpDeviceInfoSet, uint nDeviceInfoData, ref Guid gClass, uint nIndex, ref DeviceInterfaceData oInterfaceData);

		[DllImport("setupapi.dll", SetLastError = true)]
		internal static extern bool SetupDiEnumDeviceInfo(IntPtr lpDeviceInfoSet, uint nIndex, ref DevInfoData oDeviceInfoData);

		/// <summary>
		/// This overload takes a zero pointer and size 0 to learn the needed buffer size in
		/// nRequiredSize.
		/// </summary>
		[DllImport("setupapi.dll", SetLastError = true, CharSet = CharSet.Auto)]
		internal static extern bool SetupDiGetDeviceInterfaceDetail(IntPtr lpDeviceInfoSet, ref DeviceInterfaceData oInterfaceData, IntPtr lpDeviceInterfaceDetailData, uint nDeviceInterfaceDetailDataSize, ref uint nRequiredSize, IntPtr lpDeviceInfoData);

		/// <summary>
		/// This overload fills the managed detail struct once the size is known.
		/// </summary>
		[DllImport("setupapi.dll", SetLastError = true, CharSet = CharSet.Auto)]
		internal static extern bool SetupDiGetDeviceInterfaceDetail(IntPtr lpDeviceInfoSet, ref DeviceInterfaceData oInterfaceData, ref DeviceInterfaceDetailData oDetailData, uint nDeviceInterfaceDetailDataSize, ref uint nRequiredSize, IntPtr lpDeviceInfoData);

		/// <summary>
		/// Reads a registry property chosen by its numeric code into the caller's buffer;
		/// nRequiredSize reports the size needed.
		/// </summary>
		[DllImport("setupapi.dll", SetLastError = true, CharSet = CharSet.Auto)]
		internal static extern bool SetupDiGetDeviceRegistryProperty(IntPtr lpDeviceInfoSet, ref DevInfoData oDeviceInfoData, uint nProperty, ref uint nPropertyRegDataType, byte[] lpPropertyBuffer, uint nPropertyBufferSize, ref uint nRequiredSize);

		[DllImport("setupapi.dll", SetLastError = true)]
		internal static extern bool SetupDiGetDevicePropertyW(IntPtr lpDeviceInfoSet, ref DevInfoData oDeviceInfoData, ref DevPropKey oPropertyKey, ref uint nPropertyType, byte[] lpPropertyBuffer, uint nPropertyBufferSize, ref uint nRequiredSize, uint nFlags);

		/// <summary>
		/// This overload, with a zero pointer and size 0, only queries the property type and
		/// required size.
		/// </summary>
		[DllImport("setupapi.dll", SetLastError = true)]
		internal static extern bool SetupDiGetDevicePropertyW(IntPtr lpDeviceInfoSet, ref DevInfoData oDeviceInfoData, ref DevPropKey oPropertyKey, out uint nPropertyType, IntPtr lpPropertyBuffer, uint nPropertyBufferSize, out uint nRequiredSize, uint nFlags);

		/// <summary>
		/// The returned handle stays valid until it is passed to UnregisterDeviceNotification.
		/// </summary>
		[DllImport("user32.dll", SetLastError = true)]
		internal static extern IntPtr RegisterDeviceNotification(IntPtr hwnd, DeviceBroadcastInterface oInterface, uint nFlags);

		[DllImport("user32.dll", SetLastError = true)]
		internal static extern bool UnregisterDeviceNotification(IntPtr hHandle);
	}
}
