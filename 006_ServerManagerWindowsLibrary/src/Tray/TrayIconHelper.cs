using System;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;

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
    
        private const string RUN_KEY = @"Software\Microsoft\Windows\CurrentVersion\Run";

        /// <summary>Whether the tray icon starts when the user signs in (its value under the user's Run key).</summary>
        public static bool IsEnabled()
        {
            using (var key = Registry.CurrentUser.OpenSubKey(RUN_KEY))
                return key?.GetValue(PROCESS_NAME) != null;
        }

        /// <summary>Starts the tray icon now and whenever the user signs in.</summary>
        public static void EnableTrayIcon()
        {
            using (var key = Registry.CurrentUser.CreateSubKey(RUN_KEY))
                key.SetValue(PROCESS_NAME, "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, PROCESS_NAME + ".exe") + "\"");
            Start();
        }

        /// <summary>Closes the tray icon and no longer starts it when the user signs in.</summary>
        public static void DisableTrayIcon()
        {
            using (var key = Registry.CurrentUser.OpenSubKey(RUN_KEY, true))
                key?.DeleteValue(PROCESS_NAME, false);
            Close();
        }

        /// <summary>Closes and starts the tray icon again (it reads the language when it starts).</summary>
        public static void Restart()
        {
            Close();
            Start();
        }
    }
}
