/*
 * Sends AMOUNT to the device with first argument 0x00 and reads the status through the ref
 * argument. A failure clears Busy, and executeDelay forces wait to false.
 */
using System;
using System.Windows.Forms;
using TelsaLio.MTPPSCRA;

namespace MTPPSCRACS_Demo
{
    class TSendAmount : TEST_MTPPSCRA
    {
        public
        TSendAmount() : base("sendAmount") { }

        public override void
        execute()
        {
            retCode = m_IPAD.setAmount(0x00, AMOUNT, ref opStatus);
            if ((retCode != 0) || (opStatus != 0))
                Busy = false;
        }

        public override void
        executeDelay(Boolean wait, int timeOut) => base.executeDelay(false, timeOut);
    }//TSendAmount
}//MTPPSCRACS_Demo
