/*
 * Writes a fixed EMV tag block asynchronously with first argument 0, tag data size 4 and no tag
 * list. It then waits for onEMVTagsComplete to forward the result and clear Busy.
 */
using System;
using TelsaLio.MTPPSCRA;
using System.Reflection;

namespace MTPPSCRACS_Demo
{
    class TSetEMVReaderTag : TEST_MTPPSCRA
    {
        public
        TSetEMVReaderTag() : base("setEMVReaderTag") { }

        public override void
        execute()
        {
            byte[] demoEMVTags = {0x00, 0x27, 0xF9, 0x82, 0x00, 0x23, 0xDF, 0xDF, 0x55, 0x01, 0x02, 0xDF, 0xDF,
            0x25, 0x08, 0x98, 0xAE, 0x18, 0x02, 0x0C, 0x13, 0x01, 0x0C, 0xFA, 0x82, 0x00, 0x0E, 0x5F, 0x2A,
            0x02, 0x08, 0x40, 0x5F, 0x16, 0x01, 0x02, 0x9F, 0x1A, 0x02, 0x08, 0x40, 0x00, 0x00, 0x00, 0x00,
            0x00, 0x00, 0x00, 0xB8, 0xD2, 0xE6, 0x92};

            int tagDataSize = 4;
            byte opt = (byte)OPTION;
            byte tagListSize = 0;
            byte[] tags = null;

            // The array's own length is passed as the data size, so editing the table keeps the
            // count in step.
            retCode = m_IPAD.requestSetEMVTags(0, tagDataSize, demoEMVTags, demoEMVTags.Length, opt, tagListSize, tags);
            printMessage(String.Format("{0} -> {1}: retCode = {2}\r\n", MethodBase.GetCurrentMethod().Name, FUNCTION_NAME, retCode));
            opStatus = m_IPAD.getStatusCode();

            // A status below 0x80 is not a failure here, unlike the nonzero tests in the display
            // and card requests; it leaves Busy set for the callback.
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
