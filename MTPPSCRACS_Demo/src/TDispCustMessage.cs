/*
 * Sends a fixed hex-encoded display block with sendBigBlockData and then calls requestResponse.
 * The class inherits onDisplayRequestComplete from TSendBigBlockData, so Busy clears either on
 * display completion or on a key press.
 */
using System.Windows.Forms;
using TelsaLio.MTPPSCRA;

namespace MTPPSCRACS_Demo
{
    class TDispCustMessage : TSendBigBlockData
    {
        /// <summary>
        /// This assignment runs after TSendBigBlockData's constructor has finished, so it takes
        /// effect after anything that constructor chain set.
        /// </summary>
        public
        TDispCustMessage() => FUNCTION_NAME = DISPLAYCUSTOMMESSAGE;

        public override void
        execute()
        {
            string hexCreditOnly = "03081338250059657307703825004E6F1A401E150041636365707420446562697420243535352E30303F";
            byte[] display_Message = TelsaLio.utils.HexStringToByteArray(hexCreditOnly);

            retCode = m_IPAD.sendBigBlockData(6, display_Message, ref opStatus);
            retCode = m_IPAD.requestResponse(10, 255, 5, 0);

            if ((retCode != 0) || (opStatus != 0))
                Busy = false;
        }//execute

        public override void 
        onKeyInput(byte status, byte key)
        {
            base.onKeyInput(status, key);
            Busy = false;
        }//onKeyInput
    }
}
