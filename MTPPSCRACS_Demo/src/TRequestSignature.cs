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
            int waitTime = WAIT_TIME;
            int msgID = MESSAGE_ID;
            int tone = TONE;

            retCode = m_IPAD.requestSignature(waitTime, msgID, tone);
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
