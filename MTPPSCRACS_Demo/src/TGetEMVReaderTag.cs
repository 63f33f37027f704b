/*
 * Starts an asynchronous EMV tag read with 0 as the first argument, 0x01 as the second and no tag
 * list. It then waits for onEMVTagsComplete to forward the result and clear Busy.
 */
using System;
using System.Windows.Forms;
using TelsaLio.MTPPSCRA;
using System.Reflection;

namespace MTPPSCRACS_Demo
{
    class TGetEMVReaderTag : TEST_MTPPSCRA
    {
        public
        TGetEMVReaderTag() : base("getEMVReaderTag") { }

        public override void
        execute() 
        {
            byte accessory = 0x01;//IPAD_EMV;
            byte opt = (byte)OPTION;
            byte tagListSize = 0;
            byte[] tags = null;

            retCode = m_IPAD.requestGetEMVTags(0, accessory, null, 0, opt, tagListSize, tags);
            printMessage(String.Format("{0} -> {1}: retCode = {2}\r\n", MethodBase.GetCurrentMethod().Name, FUNCTION_NAME, retCode));
            opStatus = m_IPAD.getStatusCode();

            // As in the application-tag read, a status below 0x80 is not a failure and leaves Busy
            // set for the callback.
            if ((retCode != 0) || (opStatus >= 0x80))
                Busy = false;
        }//execute
       
        public override void
        onEMVTagsComplete(byte status, byte[] tags)
        {
            base.onEMVTagsComplete(status, tags);
            Busy = false;
        }
    }
}
