/*
 * Base class for the demo's command objects. The window sets the public fields, then calls
 * executeDelay on a worker thread; that runs the subclass's execute and polls the static Busy flag
 * every 50 ms until something clears it or the time is up. The callbacks here only log their
 * arguments, with byte arrays as hex, to m_userLogArea when it implements APP_UI_API. None of them
 * clears Busy, so a subclass that does not override them ends only by timeout.
 */
using System;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using TelsaLio.MTPPSCRA;

namespace MTPPSCRACS_Demo
{
    /// <summary>
    /// Base of the commands: one IPAD call per class. execute sends it; executeDelay sets Busy, runs
    /// execute and, with wait, waits until a callback clears Busy or the time runs out. The callbacks
    /// log what they got.
    /// </summary>
    public abstract class TEST_MTPPSCRA
    {
        protected const string DISPLAYCUSTOMMESSAGE = "displayCustomMessage";

        /// <summary>Set while a command runs; its callbacks clear it when the reader has answered.</summary>
        public static volatile bool Busy;

        /// <summary>
        /// Both the key in the window's command list and the prefix of every log line.
        /// </summary>
        public string FUNCTION_NAME;
        public IPAD m_IPAD;
        /// <summary>The window: it takes the log (APP_UI_API) and owns the command's dialogs.</summary>
        public Form m_userLogArea;
        public string DeviceOpenString = "";
        /// <summary>
        /// Only printed in the final "done" line; both stay 0 unless a subclass sets them.
        /// </summary>
        public int retCode;
        public int opStatus;

        /// <summary>
        /// These defaults are what the window falls back to when a field's text does not parse.
        /// </summary>
        public int WAIT_TIME = 20;
        public int TONE = 1;
        public int MESSAGE_ID = 0;
        public int OPTION = 0;
        public string PAN = "4012345678909";
        public string AMOUNT = "1.00";
        public byte CARD_TYPE = 2;

        protected TEST_MTPPSCRA(string functionName)
        {
            FUNCTION_NAME = functionName;
        }

        public void printMessage(string message)
        {
            // With a null window, or one that does not implement APP_UI_API, messages are silently
            // dropped.
            APP_UI_API ui = m_userLogArea as APP_UI_API;
            if (ui != null)
                ui.printMessage(message);
        }

        public abstract void execute();

        /// <summary>Asks the user what the command needs before it runs; false cancels it.</summary>
        public virtual bool showAppDialog()
        {
            return true;
        }

        /// <summary>timeOut is in seconds.</summary>
        public virtual void executeDelay(bool wait, int timeOut)
        {
            // Set here as well so that a direct call also marks the command as busy.
            Busy = true;
            try
            {
                execute();
            }
            catch (Exception ex)
            {
                printMessage(string.Format("{0} failed: {1}", FUNCTION_NAME, ex.Message));
                // Clearing Busy after a failure makes the wait loop below end at once instead of
                // running the full timeout.
                Busy = false;
            }
            // The deadline starts when execute returns. An execute that takes 5 s with a timeout
            // of 20 can therefore keep the thread up to about 25 s.
            DateTime deadline = DateTime.Now.AddSeconds(timeOut);
            // With wait false, or a timeout of zero or less, this loop does not wait at all.
            while (wait && Busy && DateTime.Now < deadline)
                Thread.Sleep(50);
            // Reaching here with Busy still set, and wait true, means the deadline passed.
            if (wait && Busy)
                printMessage(string.Format("{0}: no callback ended it within {1} s", FUNCTION_NAME, timeOut));
            // Always cleared so that the next command can run. A callback that arrives later is
            // still logged.
            Busy = false;
            printMessage(string.Format("{0} done: retCode={1}, opStatus={2}\r\n", FUNCTION_NAME, retCode, opStatus));
        }

        private void log(string callback, string text)
        {
            printMessage(string.Format("{0} -> {1} : {2}", FUNCTION_NAME, callback, text));
        }

        private static string hex(byte[] data)
        {
            // Null becomes "" so the logging callbacks do not throw.
            return data == null ? "" : TelsaLio.utils.ByteArrayToHexString(data);
        }

        public virtual void onKeyInput(byte status, byte key)
        {
            log("onKeyInput", string.Format("status={0}, key={1}", status, key));
        }

        public virtual void onPINRequestComplete(string pinData)
        {
            log("onPINRequestComplete", "KSN,EPB,status=" + pinData);
        }

        /// <summary>Given "", it reports the card data the reader last sent.</summary>
        public virtual void onCardRequestComplete(string cardData)
        {
            // An empty string makes it fetch the data from the reader; null is not "", so it logs
            // as "card data=" with nothing after it.
            log("onCardRequestComplete", "card data=" + (cardData == "" ? m_IPAD.getCardData() : cardData));
        }

        public virtual void onDisplayRequestComplete(byte status)
        {
            log("onDisplayRequestComplete", "status=" + status);
        }

        public virtual void onSignatureArrived(byte status, byte[] data)
        {
            log("onSignatureArrived", string.Format("status={0}, data={1}", status, hex(data)));
        }

        public virtual void onUserDataEntry(USER_ENTRY_DATA data)
        {
            // Uses USER_ENTRY_DATA's own format: Status, MessageId and Data.
            log("onUserDataEntry", data.ToString());
        }

        public virtual void onEMVTagsComplete(byte status, byte[] tags)
        {
            log("onEMVTagsComplete", string.Format("status={0}, tags={1}", status, hex(tags)));
        }

        public virtual void onEMVDataComplete(byte status, byte[] data)
        {
            log("onEMVDataComplete", string.Format("status={0}, data={1}", status, hex(data)));
        }

        public virtual void onEMVTransactionComplete(byte status, byte[] data)
        {
            log("onEMVTransactionComplete", string.Format("status={0}, data={1}", status, hex(data)));
        }

        public virtual void onCardHolderStateChanged(byte state)
        {
            log("onCardHolderStateChanged", "state=" + state);
        }

        public virtual void onPowerUpICC(byte status, byte[] ATR)
        {
            log("onPowerUpICC", string.Format("status={0}, ATR={1}", status, hex(ATR)));
        }

        public virtual void onAPDUArrived(byte status, byte[] APDU)
        {
            log("onAPDUArrived", string.Format("status={0}, APDU={1}", status, hex(APDU)));
        }

        public virtual void onGetCAPublicKey(byte status, byte[] key)
        {
            log("onGetCAPublicKey", string.Format("status={0}, key={1}", status, hex(key)));
        }

        public virtual void onProgressUpdateEvent(byte opStatus, int UpdateItem, double updateProgress)
        {
            log("onProgressUpdateEvent", string.Format("status={0}, item={1}, progress={2}", opStatus, UpdateItem, updateProgress));
        }

        public virtual void onDataReady(byte[] data)
        {
            log("onDataReady", "data=" + hex(data));
        }
    }
}
