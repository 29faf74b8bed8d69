/*
 * Hosts the setup window inside a WPF application's message loop.
 */
using System;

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
            var application = new System.Windows.Application();
            application.Run(new RiotSetupWindow());
            return 0;
        }
    }
}
