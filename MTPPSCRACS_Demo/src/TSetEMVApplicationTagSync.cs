/*
 * Writes EMV settings through four synchronous calls in a fixed order, printing each return code
 * and status. No result stops the later calls. Each call's status is copied into opStatus, so only
 * the last one remains there, and Busy is cleared at the end because no completion callback is
 * awaited.
 */
using System;
using System.Windows.Forms;
using TelsaLio.MTPPSCRA;
using System.Reflection;

namespace MTPPSCRACS_Demo
{
    class TSetEMVApplicationTagSync : TEST_MTPPSCRA
    {
        public
        TSetEMVApplicationTagSync() : base("setEMVApplicationTagSync") { }

        public override void
        execute()
        {
            byte[] demoEMVTags = {0x00, 0x1E, 0xF9, 0x82, 0x00, 0x1A, 0xDF, 0xDF, 0x55, 0x01, 0x02, 0xDF, 0xDF,
                0x25, 0x08, 0x98, 0xAE, 0x18, 0x02, 0x18, 0x1C, 0x19, 0x0C, 0xFA, 0x82, 0x00, 0x05, 0x9F, 0x09,
                0x02, 0x00, 0x01, 0xE6, 0x8F, 0x73, 0x2F};
            byte[] clean = TelsaLio.utils.HexStringToByteArray("008AF9820086DFDF550102DFDF250898AE1802181C190CFA8200718405A00000000397035F24039F01060000000000019F0607A00000000310109F1B04000027109F490A9F37045A085F34019A03DFDF2301019F0902008CDFDF7005C000000000DFDF71050000000000DFDF7205C000000000DFDF1006000000004000DFDF110132DFDF120146DFDF73010300000000CAA9D050");
            int tagDataSize = 5;
            byte accessory = 0x00;
            byte opt = (byte)OPTION;
            byte tagListSize = 0;
            byte[] tags = null;
            int status = 0;
            EMV_DATA emvData = new EMV_DATA();

            // First call: first argument 0x00, second argument 0xFF, no data, OPTION as the option
            // byte and a default-constructed EMV_DATA.
            retCode = m_IPAD.requestSetEMVTagsSync(0x00, 0xFF, null, 0, opt, 0x00, null, ref emvData, ref status);
            printMessage(String.Format("{0} -> {1}: retCode = {2}, opStatus = {3} \r\n", MethodBase.GetCurrentMethod().Name, FUNCTION_NAME, retCode, status));
            opStatus = status;

            // Each later call gets a new EMV_DATA(2048), so none of them reuses the object filled
            // by the previous call.
            emvData = new EMV_DATA(2048);
            accessory = 0x82;
            opt = 0x00;
            // The second call sends the hex-built block with first argument 0x82, option 0x00 and
            // tag data size 5.
            retCode = m_IPAD.requestSetEMVTagsSync(accessory, tagDataSize, clean, clean.Length, opt, tagListSize, tags, ref emvData, ref status);
            printMessage(String.Format("{0} -> {1}: retCode = {2}, opStatus = {3} \r\n", MethodBase.GetCurrentMethod().Name, FUNCTION_NAME, retCode, status));
            opStatus = status;

            // The third call sends demoEMVTags with first argument 0x80 and option 0x01.
            accessory = 0x80;
            opt = 0x01;
            emvData = new EMV_DATA(2048);
            retCode = m_IPAD.requestSetEMVTagsSync(accessory, tagDataSize, demoEMVTags, demoEMVTags.Length, opt, tagListSize, tags, ref emvData, ref status);
            printMessage(String.Format("{0} -> {1}: retCode = {2}, opStatus = {3} \r\n", MethodBase.GetCurrentMethod().Name, FUNCTION_NAME, retCode, status));
            opStatus = status;

            byte[] aidtags = TelsaLio.utils.HexStringToByteArray("001EF982001ADFDF550102DFDF250898AE1802181C190CFA8200055F2A0208408A6F6C4C");
            accessory = 0x00;
            opt = 0x01;
            emvData = new EMV_DATA(2048);

            // The fourth call sends aidtags with first argument 0x00 and option 0x01.
            retCode = m_IPAD.requestSetEMVTagsSync(accessory, tagDataSize, aidtags, aidtags.Length, opt, tagListSize, tags, ref emvData, ref status);
            printMessage(String.Format("{0} -> {1}: retCode = {2}, opStatus = {3} \r\n", MethodBase.GetCurrentMethod().Name, FUNCTION_NAME, retCode, status));
            opStatus = status;

            Busy = false;
        }//execute

        /// <summary>
        /// This override is empty, so any tag completion event skips the base handler and leaves
        /// Busy alone; execute clears Busy itself.
        /// </summary>
        public override void
        onEMVTagsComplete(byte status, byte[] tags)
        { }//onEMVTagsComplete
    }
}
