using System;
using System.Threading;
using System.Windows.Forms;
using MTPPSCRACS_Demo;
using Reader;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Runs the reader stand-in on 127.0.0.1 and the demo window on its own UI thread, for the tests
    /// of the "reader" collection.
    /// </summary>
    public class ReaderFixture : IDisposable
    {
        public readonly ReaderStandIn Reader = new ReaderStandIn(new ReaderSettings { Delay = 50 });
        public MTPPSCRADemo Demo;

        public ReaderFixture()
        {
            Reader.Start();
            ManualResetEvent shown = new ManualResetEvent(false);
            Thread ui = new Thread(() =>
            {
                Demo = new MTPPSCRADemo();
                Demo.Shown += (s, e) => shown.Set();
                Application.Run(Demo);
            }) { IsBackground = true };
            ui.SetApartmentState(ApartmentState.STA);
            ui.Start();
            shown.WaitOne();
        }

        public void Dispose()
        {
            Demo.Invoke((Action)Demo.Close);
            Reader.Dispose();
        }

        /// <summary>Waits until the condition holds, for at most five seconds.</summary>
        public static bool Eventually(Func<bool> condition)
        {
            DateTime deadline = DateTime.Now.AddSeconds(5);
            while (!condition() && DateTime.Now < deadline)
                Thread.Sleep(20);
            return condition();
        }

        public T OnWindow<T>(Func<T> action)
        {
            return (T)Demo.Invoke(action);
        }

        /// <summary>Opens the reader from the window over TCP/IP (127.0.0.1) or USB.</summary>
        public void Open(bool tcp)
        {
            OnWindow(() => Demo.rbTcpIp.Checked = tcp);
            OnWindow(() => Demo.rbUsb.Checked = !tcp);
            OnWindow(Demo.openDevice).Wait();
            Assert.True(Demo.m_IPAD.isDeviceOpened());
        }

        /// <summary>Runs a command as the Run button does, and returns what it logged.</summary>
        public string Run(string functionName)
        {
            return RunOnWindow(() => Demo.runCommand(functionName));
        }

        /// <summary>Runs a command, set up past what its dialog would ask, as the window runs it.</summary>
        public string Start(string functionName, Action<TEST_MTPPSCRA> setup)
        {
            return RunOnWindow(() =>
            {
                TEST_MTPPSCRA command = Demo.prepare(functionName);
                setup(command);
                return Demo.start(command);
            });
        }

        private string RunOnWindow(Func<Thread> begin)
        {
            Thread running = OnWindow(() =>
            {
                Demo.txtLog.Clear();
                return begin();
            });
            Assert.True(running == null || running.Join(TimeSpan.FromSeconds(30)));
            return OnWindow(() => Demo.txtLog.Text);
        }
    }

    [CollectionDefinition("reader")]
    public class ReaderCollection : ICollectionFixture<ReaderFixture> { }
}
