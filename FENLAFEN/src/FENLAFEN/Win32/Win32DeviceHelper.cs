using System;
using System.Text;
using System.Runtime.InteropServices;

namespace FENLAFEN.Win32
{
    /// <summary>
    /// A class provides some static helper functions to get device info via Win32Device
    /// </summary>
    internal class Win32DeviceHelper
    {
        #region Functions
        /// <summary>
        /// Gets the device registry property.
        /// </summary>
        /// <param name="hDevInfo">A handle to the device information set.</param>
        /// <param name="propertyId">The property id.</param>
        /// <returns>String of the read property value</returns>
        internal static string GetDeviceRegistryProperty(IntPtr hDevInfo, ref Win32Device.DevInfoData devInfoData, uint propertyId)
        {
            // Returns "" when the call fails, including when the value does not fit in the
            // 1024-byte buffer.
            string propertyValue = "";
            uint propRegDataType = 0;
            uint propertyBufferSize = 0;
            byte[] propertyBuffer = new byte[1024];

            // read the property from win32 api
            if (Win32Device.SetupDiGetDeviceRegistryProperty(hDevInfo, ref devInfoData, propertyId, ref propRegDataType, propertyBuffer, 1024, ref propertyBufferSize))
            {
                if (propertyBufferSize > 1)
                {
                    // The byte count includes the trailing terminator, so one byte is dropped.
                    // Only sizes above 1 are decoded, which leaves an empty or terminator-only
                    // value as "".
                    propertyValue = System.Text.Encoding.UTF8.GetString(propertyBuffer, 0, (int)propertyBufferSize - 1);
                }
            }

            return propertyValue;
        }

        /// <summary>
        /// Gets the device property.
        /// </summary>
        /// <param name="hDevInfo">A handle to the device information set.</param>
        /// <param name="devKey">The property key.</param>
        /// <returns></returns>
        internal static string GetDeviceProperty(IntPtr hDevInfo, ref Win32Device.DevInfoData devInfoData, ref Win32Device.DevPropKey devKey)
        {
            string sValue = "";
            UInt32 propType = 0;
            // The unmanaged buffer is freed at the end of the method. A failed call leaves sValue
            // as "".
            IntPtr propertyBuffer = Marshal.AllocHGlobal(2048);
            UInt32 requireSize = 0;

            // read its property
            bool bRet = Win32Device.SetupDiGetDevicePropertyW(hDevInfo, ref devInfoData, ref devKey, out propType, propertyBuffer, 2048, out requireSize, 0);
            if (bRet)
            {
                if (requireSize > 0)
                {
                    byte[] tmpPropBuffer = new byte[requireSize];
                    Marshal.Copy(propertyBuffer, tmpPropBuffer, 0, (int)requireSize);
                    // The value is UTF-16 with a terminating character, so that character's bytes
                    // are cut off. For example, "COM3" plus its terminator is 10 bytes, and 8 are
                    // decoded.
                    sValue = Encoding.Unicode.GetString(tmpPropBuffer, 0, (int)requireSize - Marshal.SystemDefaultCharSize);
                }
            }
            else
            {
                // Get the error code
                int nError = Marshal.GetLastWin32Error();
                if (nError > 0)
                {
                    sValue = "";
                }
            }
            Marshal.FreeHGlobal(propertyBuffer);
            return sValue;
        }

        /// <summary>
        /// Gets the device int property.
        /// </summary>
        /// <param name="hDevInfo">A handle to the device information set.</param>
        /// <param name="devKey">The property key.</param>
        /// <returns></returns>
        internal static UInt32 GetDevicePropertyInt(IntPtr hDevInfo, ref Win32Device.DevInfoData devInfoData, ref Win32Device.DevPropKey devKey)
        {
            UInt32 dwRet = 0;
            UInt32 propType = 0;
            IntPtr propertyBuffer = Marshal.AllocHGlobal(2048);
            UInt32 requireSize = 0;

            // read its property
            bool bRet = Win32Device.SetupDiGetDevicePropertyW(hDevInfo, ref devInfoData, ref devKey, out propType, propertyBuffer, 2048, out requireSize, 0);
            if (bRet)
            {
                if (requireSize > 0)
                {
                    // Only the first four bytes are read, whatever the property type; a failed
                    // call returns 0.
                    dwRet = (UInt32)Marshal.ReadInt32(propertyBuffer);
                }
            }
            else
            {
                // Get the error code
                int nError = Marshal.GetLastWin32Error();
                if (nError > 0)
                {
                    dwRet = 0;
                }
            }
            Marshal.FreeHGlobal(propertyBuffer);
            return dwRet;
        }

        /// <summary>
        /// Gets the device path.
        /// </summary>
        /// <returns></returns>
        internal static string GetDevicePath(IntPtr hInfoSet, ref Win32Device.DeviceInterfaceData oInterface)
        {

            string devicePath = null;
            // Get the size of the interface detail struct
            uint detailSize = 0;
            // This first call passes no buffer and is expected to return false, filling detailSize
            // with the required size. A true result means no detail was obtained, so the path
            // stays null.
            if (!Win32Device.SetupDiGetDeviceInterfaceDetail(hInfoSet, ref oInterface, IntPtr.Zero, 0, ref detailSize, IntPtr.Zero)) //Get the needed struct size
            {
                // Get the specific device
                Win32Device.DeviceInterfaceDetailData tData = new Win32Device.DeviceInterfaceDetailData();

                // SetupAPI expects cbSize to be the size of the fixed header only, not the whole
                // struct: 8 on a 64-bit process because of 8-byte packing, and 4 + 1 (the DWORD
                // plus one character) on a 32-bit process. Any other value makes the call fail.
                if (UIntPtr.Size == 8)
                {
                    tData.Size = 8;
                }
                else
                {
                    tData.Size = (UIntPtr.Size + 1); //Set the struct size
                }

                uint nRequiredSize = 0;
                // On failure of this second call the method returns null, so callers must handle a
                // null path.
                if (Win32Device.SetupDiGetDeviceInterfaceDetail(hInfoSet, ref oInterface, ref tData, detailSize, ref nRequiredSize, IntPtr.Zero))
                {
                    devicePath = tData.DevicePath;
                }

            }
            return devicePath;
        }
        #endregion
    }
}
