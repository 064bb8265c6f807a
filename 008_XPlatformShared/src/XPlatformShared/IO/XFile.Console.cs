using System;
using System.IO;

namespace XPlatformShared.IO
{
    /// <summary>File helpers of the console: writing a text file and keeping the previous one.</summary>
    public static partial class XFile
    {
        /// <summary>Writes the text to the file (UTF-8), creating its folder when needed.</summary>
        public static void StringToFile(string text, string fileName)
        {
            var directory = Path.GetDirectoryName(fileName);
            if (!string.IsNullOrEmpty(directory))
                Directory.CreateDirectory(directory);
            File.WriteAllText(fileName, text ?? "");
        }

        /// <summary>
        /// Keeps an existing file as "name.yyyyMMddHHmmss.ext" beside it, so a new one can be written
        /// under its name. Nothing happens when there is no such file.
        /// </summary>
        public static void BackupPreviousFile(string fileName)
        {
            if (!File.Exists(fileName))
                return;
            var backup = Path.Combine(Path.GetDirectoryName(fileName) ?? "", $"{Path.GetFileNameWithoutExtension(fileName)}.{DateTime.Now:yyyyMMddHHmmss}{Path.GetExtension(fileName)}");
            File.Move(fileName, backup);
        }
    }
}
