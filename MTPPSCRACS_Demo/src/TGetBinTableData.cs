/*
 * Reads the BIN table in one synchronous call and prints it as hex. executeDelay always passes
 * false for wait, whatever the caller asked.
 */
using System;
using System.Windows.Forms;
using TelsaLio.MTPPSCRA;

namespace MTPPSCRACS_Demo
{
    class TGetBinTableData : TEST_MTPPSCRA
    {
        public
        TGetBinTableData() : base("getBINTableData") { }

        public override void
        execute()
        {
            try
            {
                byte[] retData = m_IPAD.getBINTableData();
                printMessage(String.Format("\r\n{0}: data={1}\r\n", FUNCTION_NAME, TelsaLio.utils.ByteArrayToHexString(retData)));
                // Busy is cleared only after a successful read and print. An exception from the
                // call or the hex conversion goes to the catch, which only prints the message.
                Busy = false;
            }
            catch (Exception e)
            {
                printMessage("Exception = " + e.Message);
            }
        }//execute

        public override void
        executeDelay(Boolean wait, int timeOut) => base.executeDelay(false, timeOut);

    }//TGetBinTableData
}//MTPPSCRACS_Demo
