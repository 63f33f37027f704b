/*
 * Asks the device to show message MESSAGE_ID for WAIT_TIME and waits for onDisplayRequestComplete,
 * which forwards to the base handler and clears Busy. A nonzero return code or status clears Busy
 * at once.
 */
using System.Windows.Forms;
using TelsaLio.MTPPSCRA;

namespace MTPPSCRACS_Demo
{
    class TSetDisplayMessage : TEST_MTPPSCRA
    {
        public
        TSetDisplayMessage() : base("setDisplayMessage") { }

        public override void
        execute()
        {
            retCode = m_IPAD.setDisplayMessage(WAIT_TIME, MESSAGE_ID, ref opStatus);

            if ((opStatus != 0) || (retCode != 0))
                Busy = false;
        }

        public override void 
        onDisplayRequestComplete(byte lpData)
        {
            base.onDisplayRequestComplete(lpData);
            Busy = false;
        }
    }//TSetDisplayMessage
}//MTPPSCRACS_Demo
