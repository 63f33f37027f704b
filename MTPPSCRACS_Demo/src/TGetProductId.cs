/*
 * Reads the device info record synchronously and prints its PID in lower-case hex with at least
 * two digits, so 5 prints as 05. executeDelay forces wait to false.
 */
using System;
using System.Windows.Forms;
using TelsaLio.MTPPSCRA;

namespace MTPPSCRACS_Demo
{
    class TGetProductId : TEST_MTPPSCRA
    {
        public
        TGetProductId() : base("getProductId") { }

        public override void
        execute()
        {
            IPADDevInfo retData = m_IPAD.getIPADInfoData();
            printMessage(String.Format("\r\nProductId: {0:x2}\r\n", retData.PID));
        }//execute

        public override void
        executeDelay(Boolean wait, int timeOut) => base.executeDelay(false, timeOut);
    }//TGetProductId
}//MTPPSCRACS_Demo
