/*
 * Wraps error text in one exception type, optionally appending the thread's last recorded Win32
 * error code in hex.
 */
using System.Runtime.InteropServices;
using System;

namespace JalleTro
{
    public class JalleTroException : System.ApplicationException
    {
        public JalleTroException(string strMessage) : base(strMessage)
        {;}
        public static JalleTroException GenerateWithWinError(string strMessage)
        {
            // X8 pads the code to eight uppercase hex digits, so error code 5 appears as
            // WinEr:00000005.
            return new JalleTroException(string.Format("Msg:{0} WinEr:{1:X8}",strMessage,Marshal.GetLastWin32Error()));
        }
        public static JalleTroException GenerateError(string strMessage)
        {
            return new JalleTroException(string.Format("Msg:{0}", strMessage));
        }
    }
}
