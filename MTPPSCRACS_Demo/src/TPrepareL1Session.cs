/*
 * Runs a fixed chain of device calls: fetch challenge data, confirm a session, end the session,
 * then power up and reset the card. Each call overwrites retCode, so only the power-up result and
 * the status read after it decide whether Busy is cleared at once.
 */
using System;
using TelsaLio.MTPPSCRA;
using System.Reflection;

namespace MTPPSCRACS_Demo
{
    class TPrepareL1Session : TEST_MTPPSCRA
    {
        public TPrepareL1Session () : base("prepareL1Session") { }

        public override void
        execute()
        {
            byte[] cR = m_IPAD.requestChallengeAndSessionKey();
            printMessage(String.Format("{0} -> {1} -> (requestChallengeAndSessionKey): data={2}\r\n", MethodBase.GetCurrentMethod().Name, FUNCTION_NAME, TelsaLio.utils.ByteArrayToHexString(cR)));
            // The confirm call gets newly allocated 4-, 4- and 8-byte buffers together with SN 1.
            byte[] kSN = new byte[4];
            byte[] eSn = new byte[4];
            byte[] auth = new byte[8];

            int SN = 1;
            retCode = m_IPAD.requestConfirmSession(SN, kSN, eSn, auth, ref opStatus);
            printMessage(String.Format("{0} -> {1} -> requestConfirmSession): retCode={2}\r\n", MethodBase.GetCurrentMethod().Name, FUNCTION_NAME, retCode));
            retCode = m_IPAD.endSession(0);
            printMessage(String.Format("{0} (endSession): retCode={1}\r\n", FUNCTION_NAME, retCode));
            retCode = m_IPAD.requestPowerUpResetICC(30, 0x01);
            printMessage(String.Format("{0} (requestPowerUpResetICC): retCode={1}\r\n", FUNCTION_NAME, retCode));
            opStatus = m_IPAD.getStatusCode();
            if ((retCode != 0) || (opStatus != 0))
                Busy = false;
        }//execute

        /// <summary>
        /// Both callbacks only forward to the base handlers; neither one clears Busy.
        /// </summary>
        public override void
        onPowerUpICC(byte status, byte[] ATR) => base.onPowerUpICC(status, ATR);

        public override void
        onAPDUArrived(byte status, byte[] APDU) => base.onAPDUArrived(status, APDU);
    } //TPrepareL1Session
}//MTPPSCRACS_Demo
