using XPlatformShared.IO;

namespace ServerManagerService
{
    /// <summary>
    /// Replaces the {HOST} tag of a file name with the host's name, made safe for a file name.
    /// </summary>
    public static class HostReplacementTagEx
    {
        /// <param name="isWindows">The name is a Windows file's; the host name is made safe for
        /// Windows file names whether it is set or not.</param>
        public static string ReplaceTags(this string buf, string host, bool isWindows = false)
        {
            if (buf == null)
                return null;
            if (buf.Contains("{HOST}"))
                buf = buf.Replace("{HOST}", XFile.ReplaceReservedCharacters(host ?? string.Empty));
            return buf;
        }
    }
}
