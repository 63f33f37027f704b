/*
 * Builds a display block from a six-byte header plus an ASCII string and sends it with
 * sendBigBlockData, then asks the device to show it with setDisplayMessage.
 * onDisplayRequestComplete clears Busy after the base handler runs; TDispCustMessage derives from
 * this class.
 */
using System;
using System.Windows.Forms;
using TelsaLio.MTPPSCRA;
using System.Text;

namespace MTPPSCRACS_Demo
{
    class TSendBigBlockData : TEST_MTPPSCRA
    {
        public
        TSendBigBlockData() : base("sendBigBlockData") { }

        public override void
        execute()
        {
            byte[] custString = System.Text.Encoding.ASCII.GetBytes("Contoso - Welcome");
            byte[] display_Message ={ 0x01, 0x00, 0x10, 0x10, 0x10, 0x00 };//default

            // Byte 1 holds the string length plus 5. The 17-byte string gives 22, and the final
            // buffer is 6 + 17 = 23 bytes.
            display_Message[1] = (byte)(custString.Length + 5);
            var final = new byte[display_Message.Length + custString.Length];
            Array.Copy(display_Message, final, display_Message.Length);
            Array.Copy(custString, 0, final, display_Message.Length, custString.Length);
            retCode = m_IPAD.sendBigBlockData(7, final, ref opStatus);
            retCode = m_IPAD.setDisplayMessage(2, 255, ref opStatus);
            if ((retCode != 0) || (opStatus != 0))
                Busy = false;
        }//execute

        public override void onDisplayRequestComplete(byte lpData)
        {
            base.onDisplayRequestComplete(lpData);
            Busy = false;
        }
    }
}
