/*
 * Requests manually entered card data. The status comes back through the ref argument, not
 * getStatusCode; failure clears Busy at once, while success waits for onCardRequestComplete.
 */
using System;
using System.Windows.Forms;
using TelsaLio.MTPPSCRA;
using System.Reflection;

namespace MTPPSCRACS_Demo
{
    class TRequestManualCard : TEST_MTPPSCRA
    {
        public
        TRequestManualCard() : base("requestManualCard") { }

        public override void
        execute()
        {
            printMessage(String.Format("{0} -> {1} : \r\n", MethodBase.GetCurrentMethod().Name, FUNCTION_NAME));

            retCode = m_IPAD.requestManualCardData(WAIT_TIME, TONE, OPTION, ref opStatus);
            if ((retCode != 0) || (opStatus != 0))
                Busy = false;
        }//execute

        public override void
        onCardRequestComplete(string arg0)
        {
            // The base handler runs before Busy clears, so it has processed the data by the time
            // the wait ends.
            base.onCardRequestComplete(arg0);
            Busy = false;
        }//onCardRequestComplete
    }//TRequestManualCard
}//MTPPSCRACS_Demo
