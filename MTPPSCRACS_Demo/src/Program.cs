/*
 * Starts the demo: enables visual styles, keeps GDI text rendering, and runs the MTPPSCRADemo form
 * until it closes.
 */
using System;
using System.Windows.Forms;

namespace MTPPSCRACS_Demo
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new MTPPSCRADemo());
        }
    }
}
