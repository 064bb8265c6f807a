using System;
using System.Diagnostics;
using System.IO;

namespace ServerManagerWindowsLibrary.Tray
{
    /// <summary>
    /// Starts and closes the tray icon program (ServerManagerTrayIcon.exe), which is installed
    /// beside the console.
    /// </summary>
    public static class TrayIconHelper
    {
        public const string PROCESS_NAME = "ServerManagerTrayIcon";

        /// <summary>Starts the tray icon unless it already runs for this user.</summary>
        public static void Start()
        {
            if (Process.GetProcessesByName(PROCESS_NAME).Length > 0)
                return;
            Process.Start(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, PROCESS_NAME + ".exe"));
        }

        /// <summary>Asks every running tray icon to close, and ends those that do not within five seconds.</summary>
        public static void Close()
        {
            foreach (var process in Process.GetProcessesByName(PROCESS_NAME))
            {
                using (process)
                {
                    if (!process.CloseMainWindow() || !process.WaitForExit(5000))
                        process.Kill();
                }
            }
        }
    }
}
