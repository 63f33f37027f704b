/*
 * Requests challenge data in one synchronous call and logs it as hex. A null result is marked by
 * setting retCode to 7, and executeDelay forces wait to false.
 */
using System;
using System.Windows.Forms;
using TelsaLio.MTPPSCRA;
using System.Reflection;

namespace MTPPSCRACS_Demo
{
    class TGetChallengeAndSessionKey : TEST_MTPPSCRA
    {
        public TGetChallengeAndSessionKey() : base("requestChallengeAndSessionKey") { }

        public override void
        execute()
        {
            byte[] reData = m_IPAD.requestChallengeAndSessionForInformation();
            printMessage(string.Format("{0} -> {1} : data={2}\r\n", MethodBase.GetCurrentMethod().Name, FUNCTION_NAME, TelsaLio.utils.ByteArrayToHexString(reData)));
            // retCode is set only on null; a non-null result leaves whatever value retCode already
            // held.
            if (reData == null)
                retCode = 7;
        } //execute

        public override void
        executeDelay(Boolean wait, int timeOut) => base.executeDelay(false, timeOut);
    }//TGetChallengeAndSessionKey
}//MTPPSCRACS_Demo
