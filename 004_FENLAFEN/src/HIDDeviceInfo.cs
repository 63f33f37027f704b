namespace FENLAFEN
{
    public class HIDDeviceInfo
    {
        public string DevicePath;
        public ushort PID;
        public ushort VID;

        public ushort HardwareVersion;
        public string Name;

        /// <summary>
        /// Returns Name unchanged, so a null Name gives null text.
        /// </summary>
        public override string ToString()
        {
            return Name;
        }
    }
}
