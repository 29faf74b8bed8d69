/*
 * Hosts the setup window inside a WPF application's message loop.
 */
using System;
using System.Diagnostics;
using System.Threading;
using FenbeTec;

namespace BraviVia
{
    internal static class Program
    {
        /// <summary>
        /// WPF windows need a single-threaded apartment thread.
        /// </summary>
        [STAThread]
        private static int Main()
        {
            // "--after-install <pid>": the installer's launcher hands over; wait until it has exited.
            string[] args = Environment.GetCommandLineArgs();
            int oldPid;
            if (args.Length > 2 && args[1] == "--after-install" && int.TryParse(args[2], out oldPid))
                try { Process.GetProcessById(oldPid).WaitForExit(15000); } catch { }
            bool createdNew;
            MainWindow._singleMux = new Mutex(true, "ZenveVexLauncher", out createdNew);
            if (!createdNew) { MainWindow._singleMux = null; MainWindow.FocusExistingWindow(false); return 0; }
            var application = new System.Windows.Application();
            application.Run(new MainWindow(false));
            MainWindow.ReleaseSingleMutex();
            return 0;
        }
    }
}
