/*
 * Resolves the display text of an event log entry by finding a message file through the registry
 * and formatting a message from it with the entry's insertion strings. The extension LoadString
 * looks up the message file path in the EventLog service key for the entry's log and source. It
 * caches the result, including failures, in the shared CBEventLogEntry.MessageFileNames
 * dictionary. It then passes one path, or each path in a semicolon-separated list, to the
 * file-based LoadString, which loads the module and calls the Win32 FormatMessage.
 */
using System;
using System.Runtime.InteropServices;

using Microsoft.Win32;

using ServerManagerLibrary;

namespace ServerManagerWindowsLibrary
{
    public static class CBEventLogEntryExtensions
    {
        private const uint LOAD_LIBRARY_AS_DATAFILE = 2U;
        private const uint FORMAT_MESSAGE_FROM_HMODULE = 2048U;
        private const uint FORMAT_MESSAGE_ALLOCATE_BUFFER = 256U;
        private const uint FORMAT_MESSAGE_ARGUMENT_ARRAY = 8192U;
        /// <summary>
        /// Equals 256 + 2048 + 8192, the allocate-buffer, from-module and argument-array flags
        /// above combined.
        /// </summary>
        private const uint FORMAT_MESSAGE_FLAGS = 10496U;

        [DllImport("kernel32.dll", CharSet = CharSet.Auto)]
        private static extern IntPtr LoadLibraryEx([MarshalAs(UnmanagedType.LPTStr)] string lpFileName, IntPtr hFile, uint dwFlags);

        [DllImport("kernel32.dll", CharSet = CharSet.Auto)]
        private static extern int FormatMessage(uint dwFormatFlags, IntPtr lpSource, uint dwMessageId, uint dwLanguageId, ref IntPtr lpBuffer, uint nSize, string[] args);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool FreeLibrary(IntPtr hModule);

        /// <summary>
        /// Returns null when the log key, source key or registry value is missing or not a string,
        /// or when no message file yields text.
        /// </summary>
        public static string LoadString(this CBEventLogEntry entry, uint messageId, string val)
        {
            string msg = null;

            string messageFile = null;

            // The cache key mixes the source name with the registry value name, so different value
            // names under one source are cached separately.
            int key = entry.Source.GetHashCode() ^ val.GetHashCode();

            if (CBEventLogEntry.MessageFileNames.ContainsKey(key))
            {
                messageFile = CBEventLogEntry.MessageFileNames[key];
            }
            else
            {
                using (RegistryKey key1 = Registry.LocalMachine.OpenSubKey("SYSTEM\\CurrentControlSet\\Services\\EventLog\\" + entry.Log))
                {
                    if (key1 == null)
                    {
                        // Null is cached for every failed lookup, so later calls for the same
                        // source and value skip the registry and return null at the null check
                        // below.
                        CBEventLogEntry.MessageFileNames.Add(key, null);
                        return null;
                    }

                    using (RegistryKey key2 = key1.OpenSubKey(entry.Source))
                    {
                        if (key2 == null)
                        {
                            CBEventLogEntry.MessageFileNames.Add(key, null);
                            return null;
                        }

                        var obj = key2.GetValue(val);
                        if (obj == null)
                        {
                            CBEventLogEntry.MessageFileNames.Add(key, null);
                            return null;
                        }

                        messageFile = obj as string;
                        if (messageFile == null)
                        {
                            CBEventLogEntry.MessageFileNames.Add(key, null);
                            return null;
                        }

                        CBEventLogEntry.MessageFileNames.Add(key, messageFile);
                    }
                }
            }

            if (messageFile == null)
            {
                return null;
            }

            // A path that does not exist and has no semicolon falls through both branches and
            // yields null.
            if (System.IO.File.Exists(messageFile))
            {
                msg = LoadString(messageFile, entry.InsertionStrings, messageId);
            }
            else if (messageFile.Contains(";"))
            {
                // Each listed file is tried in order and the first non-empty message wins; files
                // that fail simply give null and the loop moves on.
                foreach (string mf in messageFile.Split(';'))
                {
                    msg = LoadString(mf, entry.InsertionStrings, messageId);
                    if (!string.IsNullOrEmpty(msg))
                    {
                        break;
                    }
                }
            }
            return msg;
        }

        /// <summary>
        /// Any exception, or a zero return from FormatMessage, leaves the result null, so callers
        /// cannot tell a missing file from a missing message id.
        /// </summary>
        public static string LoadString(string fileName, string[] insertionStrings, uint messageId)
        {
            string str = null;
            try
            {
                // 2U matches LOAD_LIBRARY_AS_DATAFILE, so the module is mapped only to read its
                // message resources, not run.
                IntPtr ptr = LoadLibraryEx(fileName, IntPtr.Zero, 2U);
                try
                {
                    IntPtr lpBuffer = IntPtr.Zero;
                    // The language id is the current UI culture's LCID, and the insertion strings
                    // fill the message's placeholders as an argument array. With the
                    // allocate-buffer flag, FormatMessage sets lpBuffer to memory it allocates
                    // itself, which is why nSize is 0.
                    int num = FormatMessage(CBEventLogEntryExtensions.FORMAT_MESSAGE_FLAGS, ptr, messageId, (uint)System.Globalization.CultureInfo.CurrentUICulture.LCID, ref lpBuffer, 0U, insertionStrings);
                    if (num != 0)
                    {
                        // The text is read as UTF-16, matching the Unicode FormatMessage that
                        // CharSet.Auto selects on Windows.
                        str = Marshal.PtrToStringUni(lpBuffer);
                        Marshal.FreeHGlobal(lpBuffer);
                    }
                }
                finally
                {
                    // The finally block releases the module even when formatting throws; a zero
                    // handle means loading failed and there is nothing to free.
                    if (ptr != IntPtr.Zero)
                    {
                        FreeLibrary(ptr);
                    }
                }
            }
            catch (Exception)
            {
            }
            return str;
        }
    }
}
