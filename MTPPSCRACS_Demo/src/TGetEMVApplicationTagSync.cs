/*
 * Reads EMV tags through the synchronous call, which hands back the data in an EMV_DATA object and
 * a status through ref arguments. It prints both and clears Busy in execute itself instead of
 * waiting for a callback.
 */
using System;
using System.Windows.Forms;
using TelsaLio.MTPPSCRA;
using System.Reflection;

namespace MTPPSCRACS_Demo
{
    class TGetEMVApplicationTagSync : TEST_MTPPSCRA
    {
        public
        TGetEMVApplicationTagSync() : base("getEMVApplicationTagSync") { }

        public override void
        execute()
        {
            int tagDataSize = 0x03;
            int accessory = 0;
            int isICCR = 128;
            int aAccessory = accessory | isICCR;
            byte opt = (byte)OPTION;
            byte tagListSize = 0;
            byte[] tags = null;
            EMV_DATA emvData = new EMV_DATA(2048);
            int emvStatus = 0;

            // The arguments match TGetEMVApplicationTag's asynchronous request: first argument
            // 0x80, tag data size 3, no tag list.
            retCode = m_IPAD.requestGetEMVTagsSync((byte) aAccessory, tagDataSize, null, 0, opt, tagListSize, tags, ref emvData, ref emvStatus);
            printMessage(String.Format("{0} -> {1}: retCode = {2}\r\n", MethodBase.GetCurrentMethod().Name, FUNCTION_NAME, retCode));

            //treat the received data like a synchronous emvData
            printMessage(String.Format("\r\n{0} : OpStatus={1}, data={2}\r\n", MethodBase.GetCurrentMethod().Name, emvStatus, TelsaLio.utils.ByteArrayToHexString(emvData.getData())));
            opStatus = m_IPAD.getStatusCode();
            Busy = false;
        }//execute

        /// <summary>
        /// This override has an empty body. A tag completion event therefore neither reaches the
        /// base handler nor touches Busy, which execute has already cleared.
        /// </summary>
        public override void
        onEMVTagsComplete(byte status, byte[] tags)
        { }//onEMVTagsComplete
    }
}
