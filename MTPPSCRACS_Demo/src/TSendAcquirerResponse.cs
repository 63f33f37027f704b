/*
 * Sends an acquirer response to the device and waits for onEMVTransactionComplete to forward the
 * outcome and clear Busy.
 */
using System.Windows.Forms;
using TelsaLio.MTPPSCRA;

namespace MTPPSCRACS_Demo
{
    class TSendAcquirerResponse : TEST_MTPPSCRA
    {
        public
        TSendAcquirerResponse() : base("sendAcquirerResponse") { }

        public override void
        execute()
        {
            // This is a newly allocated 64-byte buffer, so every byte sent is zero, and its full
            // length is passed as the size.
            byte[] data = new byte[64];
            retCode = m_IPAD.sendAcquirerResponse(data, data.Length);
            opStatus = m_IPAD.getStatusCode();
            if ((retCode != 0) || (opStatus != 0))
                Busy = false;
        }

        public override void
        onEMVTransactionComplete(byte status, byte[] data)
        {
            base.onEMVTransactionComplete(status, data);
            Busy = false;
        }
    }//TSendAcquirerResponse
}//MTPPSCRACS_Demo
