/*
 * Builds file names for backed-up logs by filling host, log and date/time tags into a template,
 * with reserved file-name characters replaced in the log name.
 */
using ServerManagerWindowsLibrary;
using System.IO;
using XPlatformShared.IO;

namespace ServerManagerService
{
    public class BackupLogFileNameReplacementTagEx : WindowsLibraryFileNameReplacementTag
    {
        public static string ReplaceTags(string host, string log, string buf)
        {
            if (buf == null)
                return null;
            buf = HostReplacementTagEx.ReplaceTags(buf, host);
            if (buf.Contains("{LOG}"))
                buf = buf.Replace("{LOG}", XFile.ReplaceReservedCharacters(log));
            buf = WindowsLibraryFileNameReplacementTag.ReplaceDateTimeTags(buf);
            return buf;
        }

        /// <summary>
        /// Inserts the log name without its extension and appends the extension to the whole
        /// result. For example, template "{HOST}_{LOG}" with App.evtx becomes the host-filled text,
        /// then "_App", then ".evtx". Unlike the string overload, host replacement here passes
        /// isWindows.
        /// </summary>
        public static string ReplaceTags(string host, FileInfo log, string buf)
        {
            if (buf == null)
                return null;
            buf = HostReplacementTagEx.ReplaceTags(buf, host, isWindows: true);
            if (buf.Contains("{LOG}"))
            {
                var bare = log.Name.Substring(0, log.Name.Length - log.Extension.Length);
                buf = buf.Replace("{LOG}", XFile.ReplaceReservedCharacters(bare));
                buf += log.Extension;
            }
            buf = WindowsLibraryFileNameReplacementTag.ReplaceDateTimeTags(buf);
            return buf;
        }
    }
}
