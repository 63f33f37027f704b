/*
 * Builds the command list by reflection over every concrete TEST_MTPPSCRA subclass in the
 * assembly, keyed by FUNCTION_NAME, and routes each IPAD event through the running field to the
 * command prepared last. Opening the reader runs on a pool thread, and a command runs in
 * executeDelay on its own STA thread. Any thread reports through printMessage and showState, which
 * post to the UI thread with BeginInvoke. The static TEST_MTPPSCRA.Busy flag is the state the
 * window shares with the commands: start sets it, runCommand refuses while it is set, and
 * executeDelay clears it at the end.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using TelsaLio.MTPPSCRA;

namespace MTPPSCRACS_Demo
{
    /// <summary>
    /// The demo window: opens the reader over TCP/IP or USB, runs one command class at a time with
    /// the settings of its fields, and hands the reader's events to the running command.
    /// </summary>
    public class MTPPSCRADemo : Form, APP_UI_API
    {
        /// <summary>
        /// The single reader object; prepare hands this same instance to every command.
        /// </summary>
        internal readonly IPAD m_IPAD = new IPAD();
        /// <summary>
        /// Keyed by FUNCTION_NAME. Being sorted, it fills the combo box in alphabetical order.
        /// </summary>
        private readonly SortedDictionary<string, Type> commands = new SortedDictionary<string, Type>();
        /// <summary>
        /// Null until the first prepare; the event handlers use ?. so events that come earlier are
        /// dropped. It stays set after a command ends, so late callbacks still reach the last
        /// command.
        /// </summary>
        private TEST_MTPPSCRA running;

        internal readonly RadioButton rbTcpIp = new RadioButton { Text = "TCP/IP", Checked = true, AutoSize = true };
        internal readonly RadioButton rbUsb = new RadioButton { Text = "USB", AutoSize = true };
        internal readonly TextBox txtAddress = new TextBox { Text = "127.0.0.1", Width = 140 };
        internal readonly Button btnOpen = new Button { Text = "Open" };
        private readonly Button btnClose = new Button { Text = "Close" };
        private readonly Label lblState = new Label { Text = "Not Open", AutoSize = true };
        internal readonly TextBox txtWaitTime = new TextBox { Text = "20", Width = 40 };
        internal readonly TextBox txtTone = new TextBox { Text = "1", Width = 30 };
        internal readonly TextBox txtMessageId = new TextBox { Text = "0", Width = 30 };
        internal readonly TextBox txtOption = new TextBox { Text = "0", Width = 30 };
        internal readonly TextBox txtPan = new TextBox { Text = "4012345678909", Width = 140 };
        internal readonly TextBox txtAmount = new TextBox { Text = "1.00", Width = 70 };
        internal readonly TextBox txtCardType = new TextBox { Text = "2", Width = 30 };
        private readonly ComboBox cmbCommand = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 260 };
        private readonly Button btnRun = new Button { Text = "Run" };
        internal readonly TextBox txtLog = new TextBox { Multiline = true, ScrollBars = ScrollBars.Both, ReadOnly = true, Dock = DockStyle.Fill, Font = new Font(FontFamily.GenericMonospace, 9) };

        public MTPPSCRADemo()
        {
            Text = "MTPPSCRA Demo";
            ClientSize = new Size(900, 600);

            // Builds a throwaway instance only to read its FUNCTION_NAME. The true argument allows
            // a non-public parameterless constructor, which each subclass must have. If two
            // classes share a name, the one enumerated later wins.
            foreach (Type type in typeof(TEST_MTPPSCRA).Assembly.GetTypes().Where(t => t.IsSubclassOf(typeof(TEST_MTPPSCRA)) && !t.IsAbstract))
                commands[((TEST_MTPPSCRA)Activator.CreateInstance(type, true)).FUNCTION_NAME] = type;
            cmbCommand.Items.AddRange(commands.Keys.ToArray());
            // Throws if no command class was found, so the assembly needs at least one concrete
            // subclass.
            cmbCommand.SelectedIndex = 0;

            TableLayoutPanel layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 4 };
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            // The last row, the log, takes all the height the three auto-sized rows leave.
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            layout.Controls.Add(row(rbTcpIp, rbUsb, label("Address"), txtAddress, btnOpen, btnClose, lblState));
            layout.Controls.Add(row(label("WAIT_TIME"), txtWaitTime, label("TONE"), txtTone, label("MESSAGE_ID"), txtMessageId, label("OPTION"), txtOption,
                label("PAN"), txtPan, label("AMOUNT"), txtAmount, label("CARD_TYPE"), txtCardType));
            layout.Controls.Add(row(label("Command"), cmbCommand, btnRun));
            layout.Controls.Add(txtLog);
            Controls.Add(layout);

            btnOpen.Click += (s, e) => openDevice();
            btnClose.Click += (s, e) => closeDevice();
            btnRun.Click += (s, e) => runCommand((string)cmbCommand.SelectedItem);
            // Closes the reader link when the window goes away, so the connection is not left
            // open.
            FormClosed += (s, e) => m_IPAD.closeDevice();

            // Only logs and refreshes the buttons. It leaves Busy alone, so a command still
            // running keeps waiting until its timeout.
            m_IPAD.onError += code =>
            {
                printMessage("The reader's link was lost (error " + code + ")");
                showState();
            };
            m_IPAD.onDataReady += data => running?.onDataReady(data);
            m_IPAD.onProgressUpdated += (status, item, progress) => running?.onProgressUpdateEvent(status, item, progress);
            m_IPAD.onKeyInput += (status, key) => running?.onKeyInput(status, key);
            m_IPAD.onPINRequestComplete += data => running?.onPINRequestComplete(data);
            m_IPAD.onCardRequestComplete += data => running?.onCardRequestComplete(data);
            m_IPAD.onDisplayRequestComplete += status => running?.onDisplayRequestComplete(status);
            m_IPAD.onSignatureArrived += (status, data) => running?.onSignatureArrived(status, data);
            m_IPAD.onUserDataEntry += data => running?.onUserDataEntry(data);
            m_IPAD.onEMVTagsComplete += (status, data) => running?.onEMVTagsComplete(status, data);
            m_IPAD.onEMVDataComplete += (status, data) => running?.onEMVDataComplete(status, data);
            m_IPAD.onEMVTransactionComplete += (status, data) => running?.onEMVTransactionComplete(status, data);
            m_IPAD.onCardHolderStateChanged += state => running?.onCardHolderStateChanged(state);
            m_IPAD.onPowerUpICC += (status, atr) => running?.onPowerUpICC(status, atr);
            m_IPAD.onAPDUArrived += (status, apdu) => running?.onAPDUArrived(status, apdu);
            m_IPAD.onGetCAPublicKey += (status, key) => running?.onGetCAPublicKey(status, key);
        }

        private static Label label(string text)
        {
            // UseMnemonic is false so the underscores in names like WAIT_TIME show as written
            // instead of marking access keys.
            return new Label { Text = text, UseMnemonic = false, AutoSize = true, Anchor = AnchorStyles.Left, Padding = new Padding(0, 6, 0, 0) };
        }

        private static FlowLayoutPanel row(params Control[] controls)
        {
            // WrapContents lets the long settings row wrap onto more lines when the window is
            // narrow.
            FlowLayoutPanel panel = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill, WrapContents = true };
            panel.Controls.AddRange(controls);
            return panel;
        }

        /// <summary>"IP://host" for TCP/IP, "USB://" for the first reader on USB.</summary>
        private string deviceOpenString()
        {
            return rbTcpIp.Checked ? "IP://" + txtAddress.Text.Trim() : "USB://";
        }

        internal Task openDevice()
        {
            string address = deviceOpenString();
            printMessage("Opening " + address);
            // Open stays disabled until showState sets it from isDeviceOpened, so a second open
            // cannot start while one is pending.
            btnOpen.Enabled = false;
            return Task.Run(() =>
            {
                try
                {
                    int ret = m_IPAD.openDevice(rbTcpIp.Checked ? address : "");
                    printMessage(string.Format("openDevice({0}) = {1}", address, ret));
                }
                catch (Exception ex)
                {
                    // An exception is logged instead of leaving the task faulted unseen. showState
                    // still runs afterwards, so Open is enabled again if the device did not open.
                    printMessage(string.Format("openDevice({0}) failed: {1}", address, ex.Message));
                }
                showState();
            });
        }

        internal void closeDevice()
        {
            m_IPAD.closeDevice();
            printMessage("Device closed");
            showState();
        }

        private void showState()
        {
            // Posted to the UI thread because it is called from the open task and from the
            // library's error event.
            BeginInvoke((Action)(() =>
            {
                bool open = m_IPAD.isDeviceOpened();
                lblState.Text = open ? "Open" : "Not Open";
                btnOpen.Enabled = !open;
                btnClose.Enabled = open;
            }));
        }

        private static int number(TextBox box, int otherwise)
        {
            int value;
            // Text that does not parse falls back to the command's own default. For example, "abc"
            // in WAIT_TIME gives 20, while "-5" parses and is used as -5.
            return int.TryParse(box.Text, out value) ? value : otherwise;
        }

        /// <summary>Runs the command named functionName on its own thread; refused while one is busy.</summary>
        internal Thread runCommand(string functionName)
        {
            // Busy is only set after prepare has set running, so running is not null here.
            if (TEST_MTPPSCRA.Busy)
            {
                printMessage("Busy: " + running.FUNCTION_NAME + " is still running");
                return null;
            }
            // From here on the new command is running and gets reader events, including while its
            // dialog is open.
            TEST_MTPPSCRA command = prepare(functionName);
            printMessage("Run " + functionName);
            // The dialog runs on the UI thread. If it returns false, nothing starts and null is
            // returned.
            return command.showAppDialog() ? start(command) : null;
        }

        /// <summary>A new command with the window's device and the settings of its fields.</summary>
        internal TEST_MTPPSCRA prepare(string functionName)
        {
            // An unknown name throws KeyNotFoundException. Each run gets a fresh instance, so no
            // state carries over between runs.
            TEST_MTPPSCRA command = (TEST_MTPPSCRA)Activator.CreateInstance(commands[functionName], true);
            command.m_IPAD = m_IPAD;
            command.m_userLogArea = this;
            command.DeviceOpenString = deviceOpenString();
            command.WAIT_TIME = number(txtWaitTime, command.WAIT_TIME);
            command.TONE = number(txtTone, command.TONE);
            command.MESSAGE_ID = number(txtMessageId, command.MESSAGE_ID);
            command.OPTION = number(txtOption, command.OPTION);
            command.PAN = txtPan.Text.Trim();
            command.AMOUNT = txtAmount.Text.Trim();
            // The cast keeps the low byte, so "300" becomes 44 (300 − 256).
            command.CARD_TYPE = (byte)number(txtCardType, command.CARD_TYPE);
            running = command;
            return command;
        }

        /// <summary>Runs a prepared command (its dialog done) on its own thread.</summary>
        internal Thread start(TEST_MTPPSCRA command)
        {
            // Set again so that a command passed in without going through prepare also gets the
            // events.
            running = command;
            // Set before the thread starts, so a Run click in the gap is already refused;
            // executeDelay sets it again.
            TEST_MTPPSCRA.Busy = true;
            // As a background thread it does not keep the process alive once the window closes.
            // WAIT_TIME becomes the timeout in seconds.
            Thread thread = new Thread(() => command.executeDelay(true, command.WAIT_TIME)) { IsBackground = true };
            // STA is the apartment that Windows Forms and COM UI objects need, so command code on
            // this thread can create them.
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            return thread;
        }

        public void printMessage(string message)
        {
            // Messages that arrive after the window is closed are dropped, since posting to a
            // disposed control would throw.
            if (IsDisposed)
                return;
            // Line ends are normalized to CRLF for the TextBox, and trailing ones are trimmed. For
            // example, "a\nb\r\n" becomes "a\r\nb" and then gets one "\r\n" added.
            BeginInvoke((Action)(() => txtLog.AppendText(message.Replace("\r\n", "\n").Replace("\n", "\r\n").TrimEnd() + "\r\n")));
        }

        public void showMessage(string message)
        {
            // Shown on the UI thread, owned by the window, with the window's title as the caption.
            BeginInvoke((Action)(() => MessageBox.Show(this, message, Text)));
        }
    }
}
