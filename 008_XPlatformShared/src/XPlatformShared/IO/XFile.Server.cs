using System;
using System.IO;

namespace XPlatformShared.IO
{
    public static partial class XFile
    {
        /// <summary>
        /// The folder for temporary files; empty means the system's temporary folder. The server sets it from
        /// the TempPath of its security settings.
        /// </summary>
        public static string TempPath { get; set; }

        public static string GetTempPath()
        {
            return string.IsNullOrEmpty(TempPath) ? Path.GetTempPath() : TempPath;
        }

        /// <summary>A new, unique file name in the temporary folder; the file is not created.</summary>
        public static string GetTempFileName()
        {
            return Path.Combine(GetTempPath(), Guid.NewGuid().ToString("N") + ".tmp");
        }
    }
}
