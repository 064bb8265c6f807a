/*
 * Expands curly-brace tags in a name template with values from a host and database, a file, or a
 * directory, plus date and time tags. Each ReplaceTags overload fills in its own tags and calls
 * ReplaceDateTimeTags, which reads the clock once so all date and time parts in one string agree.
 * File and directory values pass through XFile.ReplaceReservedCharacters before insertion, and
 * tags an overload does not know are left as written.
 */
using ServerManagerLibrary;
using System;
using System.IO;
using System.Linq;
using XPlatformShared.IO;

namespace ServerManagerWindowsLibrary
{
    public class WindowsLibraryFileNameReplacementTag : FileNameReplacementTag
    {
        /// <summary>
        /// Returns null for a null template; date and time tags are expanded after {HOST} and
        /// {NAME}.
        /// </summary>
        public static string ReplaceTags(string host, SqlServerDataProviderModel dpModel, string buf)
        {
            if (buf == null)
            {
                return null;
            }
            if (buf.Contains("{HOST}"))
            {
                buf = buf.Replace("{HOST}", host);
            }
            if (buf.Contains("{NAME}"))
            {
                buf = buf.Replace("{NAME}", dpModel.Database);
            }
            buf = ReplaceDateTimeTags(buf);
            return buf;
        }

        /// <summary>
        /// The template must not be null, since Contains is called on it directly. Widths are
        /// fixed: {DATE} eight digits, {TIME} six on a 24-hour clock, {MONTH} and {DAY} two, {YEAR}
        /// four.
        /// </summary>
        public static string ReplaceDateTimeTags(string buf)
        {
            DateTime dt = DateTime.Now;

            if (buf.Contains("{DATE}"))
            {
                buf = buf.Replace("{DATE}", dt.ToString("yyyyMMdd"));
            }
            if (buf.Contains("{TIME}"))
            {
                buf = buf.Replace("{TIME}", dt.ToString("HHmmss"));
            }
            if (buf.Contains("{MONTH}"))
            {
                buf = buf.Replace("{MONTH}", dt.ToString("MM"));
            }
            if (buf.Contains("{DAY}"))
            {
                buf = buf.Replace("{DAY}", dt.ToString("dd"));
            }
            if (buf.Contains("{YEAR}"))
            {
                buf = buf.Replace("{YEAR}", dt.ToString("yyyy"));
            }
            return buf;
        }
        
        /// <summary>
        /// {LOG} and {FULLNAME} both give the full path, {FILENAME} and {NAME} both give the name
        /// with its extension, and {EXT} includes the leading dot.
        /// </summary>
        public static string ReplaceTags(FileInfo fi, string buf)
        {
            buf = ReplaceDateTimeTags(buf);

            if (buf.Contains("{LOG}"))
            {
                buf = buf.Replace("{LOG}", XFile.ReplaceReservedCharacters(fi.FullName));
            }
            if (buf.Contains("{FULLNAME}"))
            {
                buf = buf.Replace("{FULLNAME}", XFile.ReplaceReservedCharacters(fi.FullName));
            }
            if (buf.Contains("{FILENAME}"))
            {
                buf = buf.Replace("{FILENAME}", XFile.ReplaceReservedCharacters(fi.Name));
            }
            if (buf.Contains("{PATH}"))
            {
                buf = buf.Replace("{PATH}", XFile.ReplaceReservedCharacters(fi.DirectoryName));
            }
            if (buf.Contains("{NAME}"))
            {
                buf = buf.Replace("{NAME}", XFile.ReplaceReservedCharacters(fi.Name));
            }
            if (buf.Contains("{EXT}"))
            {
                buf = buf.Replace("{EXT}", XFile.ReplaceReservedCharacters(fi.Extension));
            }
            return buf;
        }

        /// <summary>
        /// Only {FILENAME} and {NAME} are filled here, both with the directory's own name.
        /// </summary>
        public static string ReplaceTags(DirectoryInfo di, string buf)
        {
            buf = ReplaceDateTimeTags(buf);

            if (buf.Contains("{FILENAME}"))
            {
                buf = buf.Replace("{FILENAME}", XFile.ReplaceReservedCharacters(di.Name));
            }
            if (buf.Contains("{NAME}"))
            {
                buf = buf.Replace("{NAME}", XFile.ReplaceReservedCharacters(di.Name));
            }
            return buf;
        }
    }
}
