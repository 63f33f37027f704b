/*
 * Ends any open session with endSession(0), then calls setCAPublicKey for index 0x0F with null
 * data and length 0. It then waits for onGetCAPublicKey, which runs the base handler before
 * clearing Busy.
 */
using System;
using System.Windows.Forms;
using TelsaLio.MTPPSCRA;
using System.Reflection;

namespace MTPPSCRACS_Demo
{
    public class TGetCAPublicKey : TEST_MTPPSCRA
    {
        public TGetCAPublicKey () : base("getCAPublicKey") {}
        
        public override void
        execute()
        {
            // The endSession result is not checked. Only setCAPublicKey and the status read after
            // it decide whether Busy clears now.
            m_IPAD.endSession(0);
            byte index = 0x0F;
            retCode = m_IPAD.setCAPublicKey(index, null, 0);
            printMessage(String.Format("{0} -> {1}: retCode = {2}", MethodBase.GetCurrentMethod().Name, FUNCTION_NAME, retCode));
            opStatus = m_IPAD.getStatusCode();

            if ((retCode != 0) || (opStatus != 0))
                Busy = false;
        }
        
        public override void
        onGetCAPublicKey(byte status, byte[] key)
        {
            base.onGetCAPublicKey(status, key);
            Busy = false;
        }
    }
}
