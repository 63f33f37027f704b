/*
 * Starts an asynchronous EMV tag read with no tag list. Busy stays set until onEMVTagsComplete,
 * which forwards to the base handler and then clears it.
 */
using System;
using System.Windows.Forms;
using TelsaLio.MTPPSCRA;
using System.Reflection;

namespace MTPPSCRACS_Demo
{
    class TGetEMVApplicationTag : TEST_MTPPSCRA
    {
        public
        TGetEMVApplicationTag() : base("getEMVApplicationTag") { }

        public override void
        execute() 
        {
            int tagDataSize = 0x03;
            int accessory = 0;
            int isICCR = 128;
            // OR-ing 0 with isICCR gives 128 (0x80), which is cast to byte for the first argument.
            int aAccessory = accessory | isICCR;
            byte opt = (byte)OPTION;
            byte tagListSize = 0;
            byte[] tags = null;

            retCode = m_IPAD.requestGetEMVTags((byte) aAccessory, tagDataSize, null, 0, opt, tagListSize, tags);
            printMessage(String.Format("{0} -> {1}: retCode = {2}\r\n", MethodBase.GetCurrentMethod().Name, FUNCTION_NAME, retCode));
            opStatus = m_IPAD.getStatusCode();

            // Only a status of 0x80 or above counts as failure here. A status such as 0x01 leaves
            // Busy set, so the wait continues until the callback.
            if ((retCode != 0) || (opStatus >= 0x80))
                Busy = false;
        }//execute

        public override void
        onEMVTagsComplete(byte status, byte[] tags)
        {
            base.onEMVTagsComplete(status, tags);
            Busy = false;
        }//onEMVTagsComplete
    }
}
