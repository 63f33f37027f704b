/*
 * Runs the confirmAmount request on the device and keeps Busy set until a key event arrives.
 * onKeyInput passes the key to the base handler first and only then clears Busy.
 */
using System;
using System.Windows.Forms;
using TelsaLio.MTPPSCRA;
using System.Reflection;

namespace MTPPSCRACS_Demo
{
    class TConfirmAmount : TEST_MTPPSCRA
    {
        public
        TConfirmAmount() : base("confirmAmount") { }

        public override void
        execute()
        {
            retCode = m_IPAD.confirmAmount(WAIT_TIME, TONE);
            opStatus = m_IPAD.getStatusCode();

            // On failure Busy is cleared here at once rather than left for onKeyInput.
            if ((retCode != 0) || (opStatus != 0))
                Busy = false;

            printMessage(String.Format("{0} -> {1} -> confirmAmount: retCode={2}, opStatus={3}\r\n", MethodBase.GetCurrentMethod().Name, FUNCTION_NAME, retCode, opStatus));
        }//execute

        public override void 
        onKeyInput(byte status, byte key)
        {
            base.onKeyInput(status, key);
            Busy = false;
        }
    }//TConfirmAmount
}//MTPPSCRACS_Demo
