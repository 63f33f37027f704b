/*
 * Requests keypad data entry and waits for onUserDataEntry, which forwards the entry to the base
 * handler and clears Busy.
 */
using System.Windows.Forms;
using TelsaLio.MTPPSCRA;

namespace MTPPSCRACS_Demo
{
    class TRequestUserEntry : TEST_MTPPSCRA
    {
        public
        TRequestUserEntry() : base("requestUserDataEntry") { }

        public override void
        execute()
        {
            retCode = m_IPAD.requestUserDataEntry(WAIT_TIME, MESSAGE_ID, TONE, ref opStatus);
            // The status written through the ref argument is replaced by getStatusCode before the
            // failure check.
            opStatus = m_IPAD.getStatusCode();
            if ((retCode != 0) || (opStatus != 0))
                Busy = false;
        }//execute

        public override void
        onUserDataEntry(USER_ENTRY_DATA data)
        {
            base.onUserDataEntry(data);
            Busy = false;
        }
    }//TRequestUserEntry
}//MTPPSCRACS_Demo
