/*
 * Starts the updater window with visual styles, or, when the first argument is --self-test, runs
 * MainForm.SelfTest without a window and exits with its code.
 */
using System;
using System.Windows.Forms;

namespace LANTETIA.PrimaUpdater
{
    internal static class Program
    {
        [STAThread]
        static int Main(string[] args)
        {
            if (args.Length > 0 && args[0] == "--self-test")
                return MainForm.SelfTest();
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new MainForm());
            return 0;
        }
    }
}
