namespace FENLAFEN
{
    /// <summary>
    /// A command is [operation, report id, payload...]; GET and SET agree with the type bytes of
    /// MTPPNETServicePCL's frames. Report 0x1A answers device information by index.
    /// </summary>
    public static class MTPPSCRAConstants
    {
        public const byte OPERATION_GET = 0x00;
        public const byte OPERATION_SET = 0x01;
        public const byte SCRA_REPORT_1A = 0x1A;
    }
}
