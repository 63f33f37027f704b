/*
 * Asks the device for a card and keeps Busy set until onCardRequestComplete forwards the result to
 * the base handler and clears it.
 */
using System;
using System.Windows.Forms;
using TelsaLio.MTPPSCRA;
using System.Reflection;

namespace MTPPSCRACS_Demo
{
    class TRequestCard : TEST_MTPPSCRA
    {
        public
        TRequestCard() : base("requestCard") { }

        public override void
        execute()
        {
            printMessage(String.Format("{0} -> {1} : \r\n", MethodBase.GetCurrentMethod().Name, FUNCTION_NAME));
            // Any session under MESSAGE_ID is ended first. Its result is ignored; only requestCard
            // and the status read after it are checked.
            m_IPAD.endSession(MESSAGE_ID);

            retCode = m_IPAD.requestCard(WAIT_TIME, MESSAGE_ID, TONE, ",");
            opStatus = m_IPAD.getStatusCode();

            if ((retCode != 0) || (opStatus != 0))
                Busy = false;
        }//execute

        public override void
        onCardRequestComplete(string arg0)
        {
            base.onCardRequestComplete(arg0);
            Busy = false;
        }//onCardRequestComplete
    }//TRequestCard
}//MTPPSCRACS_Demo
