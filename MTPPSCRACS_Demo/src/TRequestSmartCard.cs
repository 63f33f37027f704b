/*
 * Starts an EMV smart-card transaction for AMOUNT, converted to six packed BCD bytes, and keeps
 * Busy set until onEMVTransactionComplete. The state-change and EMV-data callbacks only forward to
 * the base. executeDelay uses the sum of the two wait times as its timeout.
 */
using System;
using System.Windows.Forms;
using TelsaLio.MTPPSCRA;

namespace MTPPSCRACS_Demo
{
    class TRequestSmartCard : TEST_MTPPSCRA
    {
        public TRequestSmartCard() : base("requestSmartCard") { }

        /// <summary>
        /// executeDelay also adds these two waits together, so changing either one changes the
        /// timeout.
        /// </summary>
        byte confirmWaitTime = 20;
        byte pinWaitTime = 20;

        public override void
        execute()
        {
            byte[] amounts = { 0, 0, 0, 0, 0, 0 };
            amounts[3]=1;

            byte[] cashback = new byte[6];
            printMessage(String.Format("Start a emv transaction"));
            byte [] rfu = new byte[26];
            byte cardType = CARD_TYPE;
            byte transType = 1;				//transaction type goods and services
            byte forceOnline = 0x00;    //0 = don't force online, 1 = force online
            byte timeoutConfirmAmountPage = 0x04;

            // AMOUNT is read as a decimal value and scaled to hundredths, so 12.34 becomes 1234.
            int amt = (int)Math.Round(System.Convert.ToDouble(AMOUNT) * 100);

            // Fills all six bytes from the right, two decimal digits per byte, with the higher
            // digit in the high nibble. For example, 1234 gives amounts[5]=0x34, amounts[4]=0x12
            // and zero in the rest.
            for (int i = 0; i < 6; i++)
            {
                int digit1, digit2;
                digit1 = amt % 10;
                amt = amt / 10;
                digit2 = amt % 10;
                amt = amt / 10;
                amounts[5 - i] = (byte)((digit2 << 4) + digit1);
            }
            retCode = m_IPAD.requestSmartCard(cardType, confirmWaitTime, pinWaitTime, transType, forceOnline, amounts, timeoutConfirmAmountPage, cashback, rfu);
            opStatus = m_IPAD.getStatusCode();
            if ((retCode != 0) || (opStatus != 0))
                Busy = false;
        }//execute

        public override void
        executeDelay(Boolean wait, int timeOut)
        {
            // The timeOut passed in is ignored. 20 + 20 gives 40, which is also written back to
            // WAIT_TIME.
            WAIT_TIME = confirmWaitTime + pinWaitTime;
            base.executeDelay(wait, WAIT_TIME);
        }//executeDelay

        public override void 
        onCardHolderStateChanged(byte state)
        {
            base.onCardHolderStateChanged(state);
        }//onCardHolderStateChanged

        public override void
        onEMVDataComplete(byte status, byte[] emvData)
        {
            base.onEMVDataComplete(status, emvData);
        }//onEMVDataComplete

        public override void
        onEMVTransactionComplete(byte status, byte[] data)
        {
            base.onEMVTransactionComplete(status, data);
            Busy = false;
        }//onEMVTransactionComplete
    }
}
