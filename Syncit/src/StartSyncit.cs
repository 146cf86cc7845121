using System;
using System.Linq;
using System.Threading;
using System.Windows;
using Gallerel.Utilities.PInvoke;
using Syncit.View;

namespace Syncit
{
    /// <summary>
    /// Entry point of SyncIt.exe, run by the launcher in an AppDomain (args[0] is the product
    /// name). One instance per session: a second start asks the running one to show itself, or
    /// with "-exit" to close, and returns.
    /// </summary>
    public static class StartSyncit
    {
        private const string ExitSwitch = "-exit";
        private const string L10NTestSwitch = "-l10ntest";

        public static readonly int WM_SYNCNOWKITEDRIVE = User32.RegisterWindowMessage("WM_SYNCNOWKITEDRIVE");
        public static readonly int WM_EXITBRIDAFEN = User32.RegisterWindowMessage("WM_EXITBRIDAFEN");
        public static readonly int WM_SHOWSINGLEKITEDRIVE = User32.RegisterWindowMessage("WM_SHOWSINGLEKITEDRIVE");

        /// <summary>
        /// 2 asks the launcher to start the program again (restart or new version).
        /// </summary>
        public static int ReturnCode { get; set; }

        public static bool L10NTest { get; set; }

        [STAThread]
        public static int Main(string[] args)
        {
            L10NTest = args.Contains(L10NTestSwitch);
            bool createdNew;
            using (var mutex = new Mutex(true, "SyncIt-" + Properties.Settings.Default.ProductName, out createdNew))
            {
                if (!createdNew)
                {
                    User32.PostMessage(User32.HWND_BROADCAST, args.Contains(ExitSwitch) ? WM_EXITBRIDAFEN : WM_SHOWSINGLEKITEDRIVE, IntPtr.Zero, IntPtr.Zero);
                    return ReturnCode;
                }

                if (args.Contains(ExitSwitch) || !ComponentsFactory.InitializeComponents())
                {
                    return ReturnCode;
                }

                Helper.LogVersionUserAndLocaleInfo(true);
                var app = new App { ShutdownMode = ShutdownMode.OnExplicitShutdown };
                app.InitializeComponent();
                var mainWindow = new Bridafen();
                if (!args.Contains(Constants.StartHiddenSwitch))
                {
                    mainWindow.Show();
                }

                app.Run();
                mutex.ReleaseMutex();
            }

            return ReturnCode;
        }
    }
}
