/*
 * Requests a signature capture and leaves Busy set until onSignatureArrived has passed the data to
 * the base handler. The exception is when the call or the status read after it reports a nonzero
 * failure.
 */
using System.Windows.Forms;
using TelsaLio.MTPPSCRA;

namespace MTPPSCRACS_Demo
{
    class TRequestSignature : TEST_MTPPSCRA
    {
        public
        TRequestSignature() : base("requestSignature") { }

        public override void
        execute()
        {
            retCode = m_IPAD.requestSignature(WAIT_TIME, MESSAGE_ID, TONE);
            opStatus = m_IPAD.getStatusCode();
            if ((retCode != 0) || (opStatus != 0))
                Busy = false;
        }

        public override void
        onSignatureArrived(byte status, byte[] data)
        {
            base.onSignatureArrived(status, data);
            Busy = false;
        }
    }
}//MTPPSCRACS_Demo
