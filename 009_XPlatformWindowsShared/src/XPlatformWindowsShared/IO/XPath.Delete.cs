using System.IO;

namespace XPlatformWindowsShared.IO
{
    public static partial class XPath
    {
        /// <summary>Deletes the folder with everything in it; a missing folder is no error.</summary>
        public static void Delete(string path)
        {
            if (!string.IsNullOrEmpty(path) && Directory.Exists(path))
            {
                Directory.Delete(path, true);
            }
        }
    }
}
