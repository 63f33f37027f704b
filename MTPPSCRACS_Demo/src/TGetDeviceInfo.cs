/*
 * Fetches device information with argument 2 and prints the returned string together with the
 * status written through the ref argument. Busy is cleared whatever the outcome, and executeDelay
 * forces wait to false.
 */
using System;
using System.Windows.Forms;
using TelsaLio.MTPPSCRA;

namespace MTPPSCRACS_Demo
{
    class TGetDeviceInfo : TEST_MTPPSCRA
    {
        public
        TGetDeviceInfo() : base("getDeviceInfo") { }

        public override void
        execute()
        {
            String data = m_IPAD.requestDeviceInformation(2, ref opStatus);
            {
                printMessage( String.Format( "Capability: {0}, opStatus:{1}\r\n", data, opStatus));
                Busy = false;
            }
        }//execute

        public override void 
        executeDelay(Boolean wait, int timeOut) => base.executeDelay(false, timeOut);
    }//TGetDeviceInfo
}//MTPPSCRACS_Demo
