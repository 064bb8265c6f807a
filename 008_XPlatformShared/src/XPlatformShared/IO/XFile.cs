using System.IO;

namespace XPlatformShared.IO
{
    /// <summary>
    /// File helpers shared by the server, the service and the programs.
    /// </summary>
    public static partial class XFile
    {
        /// <summary>Opens the file for appending text, creating it if it is missing; others may open it as share allows.</summary>
        public static StreamWriter Append(string fileName, FileShare share)
        {
            var fs = new FileStream(fileName, FileMode.Append, FileAccess.Write, share);
            return new StreamWriter(fs);
        }

        /// <summary>Deletes the file even when it is read-only; a missing file is no error.</summary>
        public static void ForceDelete(string fileName)
        {
            if (File.Exists(fileName))
            {
                File.SetAttributes(fileName, FileAttributes.Normal);
                File.Delete(fileName);
            }
        }
    }
}
