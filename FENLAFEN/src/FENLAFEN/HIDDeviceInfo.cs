namespace FENLAFEN
{
    /// <summary>
    /// Describes one HID device by path, vendor and product ids, version and product name; init
    /// fills these fields from an open handle.
    /// </summary>
    public class HIDDeviceInfo
    {
        public string DevicePath;
        public ushort PID;
        public ushort VID;

        public ushort HardwareVersion;
        public string Name;

        /// <summary>
        /// Fills the ids, version and product name from an open HID handle.
        /// </summary>
        internal void init(System.IntPtr hHandle)
        {
            Win32.Win32HID.HiddAttributes attributes = new Win32.Win32HID.HiddAttributes();
            // The attributes structure must carry its own size before the query, so it is set from
            // the marshalled size.
            attributes.Size = System.Runtime.InteropServices.Marshal.SizeOf(attributes);
            // If the query fails, the ids and version keep their earlier values, zero on a fresh
            // object.
            if (Win32.Win32HID.HidD_GetAttributes(hHandle, ref attributes))
            {
                VID = attributes.VendorID;
                PID = attributes.ProductID;
                HardwareVersion = attributes.VersionNumber;
            }
            System.Text.StringBuilder product = new System.Text.StringBuilder(128);
            // If reading the product string fails, Name keeps its earlier value.
            if (Win32.Win32HID.HidD_GetProductString(hHandle, product, 256))
                Name = product.ToString();
        }

        public override string ToString()
        {
            // Returns null when no product name has been read.
            return Name;
        }
    }
}
