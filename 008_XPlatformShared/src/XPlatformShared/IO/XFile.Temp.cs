using System;
using System.IO;

namespace XPlatformShared.IO
{
    public static partial class XFile
    {
        /// <summary>A new, empty folder of its own in the temporary folder.</summary>
        public static string GetUniqueTempPath()
        {
            var path = Path.Combine(GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(path);
            return path;
        }

        /// <summary>A new, unique file name with the extension (".html") in the folder; the file is not created.</summary>
        public static string GetTempFileName(string path, string extension)
        {
            return Path.Combine(path, Guid.NewGuid().ToString("N") + extension);
        }

        /// <summary>The whole text of the file.</summary>
        public static string FileToString(string fileName)
        {
            return File.ReadAllText(fileName);
        }
    }
}
