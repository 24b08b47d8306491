/*
 * Starts the app either as a tray host or as a main window, and named mutexes allow one of each
 * per Windows session. A second window launch does not open a new window. It finds the running
 * one, restores and focuses it, and passes it an optional fully qualified program path through
 * WM_COPYDATA. The mutex is held for the life of the process and released on exit.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using Qualarix.AppFirewall.Core;
using Qualarix.AppFirewall.Properties;
using Qualarix.Design.Localization;

namespace Qualarix.AppFirewall
{
    public partial class App : Application
    {
        private Mutex _instance;

        [DllImport("user32.dll")] private static extern bool SetForegroundWindow(IntPtr window);
        [DllImport("user32.dll")] private static extern bool ShowWindow(IntPtr window, int command);
        [DllImport("user32.dll")] private static extern bool IsIconic(IntPtr window);
        [DllImport("user32.dll")] private static extern IntPtr SendMessageW(IntPtr window, int message, IntPtr wParam, ref CopyData lParam);

        internal const int WmCopyData = 0x004A;
        internal const int OpenProgramData = 1;
        internal struct CopyData
        {
            public IntPtr Data;
            public int Size;
            public IntPtr Pointer;
        }

        protected override void OnStartup(StartupEventArgs e)
        {
            ApplicationCulture.Apply();
            base.OnStartup(e);
            // Tray mode needs exactly the single argument "--tray". A program path is taken only
            // from exactly two arguments with a fully qualified path, otherwise it is null.
            bool tray = e.Args != null && e.Args.Length == 1 && e.Args[0] == "--tray";
            string program = e.Args != null && e.Args.Length == 2 && e.Args[0] == "--program" && Path.IsPathFullyQualified(e.Args[1])
                ? e.Args[1]
                : null;

            // Tray and window use separate names, so one of each can run at once. created is false
            // when another process already holds this name.
            _instance = new Mutex(true, tray ? @"Local\Qualarix.AppFirewall.Tray.v1" : @"Local\Qualarix.AppFirewall.Window.v1", out bool created);
            if (!created)
            {
                // A duplicate tray launch simply exits without activating anything.
                if (!tray) ActivateExisting(program);
                Shutdown();
                return;
            }

            IntentStore.Layout.Prepare();
            if (tray) new TrayHost(this).Start();
            else
            {
                var window = new MainWindow(program);
                window.Closed += (_, _) => Shutdown();
                window.Show();
            }
        }

        private static void ActivateExisting(string program)
        {
            using var current = Process.GetCurrentProcess();
            foreach (var p in Process.GetProcessesByName(current.ProcessName))
            {
                using (p)
                {
                    // Skips this process, other sessions, windowless processes and any window
                    // whose title is not the product display name.
                    if (p.Id == current.Id || p.SessionId != current.SessionId
                        || p.MainWindowHandle == IntPtr.Zero
                        || p.MainWindowTitle != Qualarix.AppFirewall.Properties.Resources.ProductDisplayName) continue;
                    if (IsIconic(p.MainWindowHandle)) ShowWindow(p.MainWindowHandle, 9);
                    SetForegroundWindow(p.MainWindowHandle);
                    if (program != null) SendProgram(p.MainWindowHandle, program);
                    break;
                }
            }
        }

        private static void SendProgram(IntPtr window, string program)
        {
            IntPtr text = Marshal.StringToHGlobalUni(program);
            try
            {
                // Size is the UTF-16 byte count including the terminator, so "C:\a" gives (4 + 1)
                // * 2 = 10.
                var data = new CopyData { Data = OpenProgramData, Size = (program.Length + 1) * 2, Pointer = text };
                // SendMessageW returns only after the receiver handles the message, and only then
                // is the buffer freed.
                SendMessageW(window, WmCopyData, IntPtr.Zero, ref data);
            }
            finally { Marshal.FreeHGlobal(text); }
        }

        protected override void OnExit(ExitEventArgs e)
        {
            if (_instance != null)
            {
                // ReleaseMutex throws ApplicationException when this thread does not own the
                // mutex, and that exception is ignored here.
                try { _instance.ReleaseMutex(); } catch (ApplicationException) { }
                _instance.Dispose();
            }
            base.OnExit(e);
        }
    }
}
