using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using XPlatformShared;
using XPlatformShared.Formatting;

namespace System
{
    /// <summary>
    /// Small helpers the monitor services and libraries share: one key/value appended to a message,
    /// byte comparison and hex text, file lengths, Windows access paths and display strings.
    /// </summary>
    public static class LibraryExtensions
    {
        /// <summary>
        /// The message followed by one indented "key: value" line.
        /// </summary>
        public static string AppendKvp(this string s, string key, object value)
        {
            return s.AppendKvps(new Dictionary<string, object> { { key ?? string.Empty, value } });
        }

        /// <summary>
        /// True when the name or address is this machine's (see NetworkUtil.IsHostNameOrIpLocal).
        /// </summary>
        public static bool IsHostNameOrIpLocal(this string host)
        {
            return NetworkUtil.IsHostNameOrIpLocal(host);
        }

        /// <summary>
        /// True when both arrays are null, or hold the same bytes in the same order.
        /// </summary>
        public static bool IsEquivalent(this byte[] value1, byte[] value2)
        {
            if (ReferenceEquals(value1, value2))
            {
                return true;
            }
            if (value1 == null || value2 == null || value1.Length != value2.Length)
            {
                return false;
            }
            for (int i = 0; i < value1.Length; i++)
            {
                if (value1[i] != value2[i])
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Two hex digits per byte, e.g. {0x0A, 0xFF} gives "0aff", or "0AFF" in upper case.
        /// </summary>
        public static string ToHexString(this byte[] bytes, bool upperCase)
        {
            if (bytes == null)
            {
                return null;
            }
            var sb = new StringBuilder(bytes.Length * 2);
            foreach (var b in bytes)
            {
                sb.Append(b.ToString(upperCase ? "X2" : "x2"));
            }
            return sb.ToString();
        }

        /// <summary>
        /// The length of the file in bytes.
        /// </summary>
        public static ulong GetLength(this FileInfo fi)
        {
            return (ulong)fi.Length;
        }

        /// <summary>
        /// A path on the host as this machine reaches it: a local drive path of a remote host
        /// becomes its administrative share, e.g. "D:\logs" on "srv" gives "\\srv\D$\logs". Paths
        /// on this machine and UNC paths stay as they are.
        /// </summary>
        public static string ToAccessPath(this string path, string host)
        {
            if (string.IsNullOrEmpty(path) || string.IsNullOrEmpty(host) || NetworkUtil.IsHostNameOrIpLocal(host))
            {
                return path;
            }
            if (path.Length >= 2 && path[1] == ':' && char.IsLetter(path[0]))
            {
                return $"\\\\{host}\\{path[0]}${path.Substring(2)}";
            }
            return path;
        }

        /// <summary>
        /// How a file given by an administrative share path is shown: "\\srv\D$\logs\a.log" gives
        /// "D:\logs\a.log" (see ToLocalPath).
        /// </summary>
        public static string GetCaptionFromUnc(this string path)
        {
            return path.ToLocalPath(null);
        }

        /// <summary>
        /// The reverse of ToAccessPath: "\\srv\D$\logs" gives "D:\logs" as the host itself sees it.
        /// Any other path stays as it is.
        /// </summary>
        public static string ToLocalPath(this string path, string host)
        {
            if (string.IsNullOrEmpty(path) || !path.StartsWith("\\\\"))
            {
                return path;
            }
            var parts = path.Substring(2).Split(new[] { '\\' }, 3);
            if (parts.Length >= 2 && parts[1].Length == 2 && parts[1][1] == '$' && char.IsLetter(parts[1][0]))
            {
                return parts[1][0] + ":\\" + (parts.Length == 3 ? parts[2] : string.Empty);
            }
            return path;
        }

        /// <summary>
        /// The date and time as log lines show it, e.g. "2024/03/05 14:07:09".
        /// </summary>
        public static string ToDisplayString(this DateTime dt)
        {
            return dt.ToString("yyyy/MM/dd HH:mm:ss", Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The date and time to the minute, as paging messages show a range, e.g.
        /// "2024/03/05 14:07".
        /// </summary>
        public static string ToShortDisplayString(this DateTime dt)
        {
            return dt.ToString("yyyy/MM/dd HH:mm", Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Days, hours, minutes and seconds in words, leaving out leading zero parts, e.g.
        /// "2 days 3 hours 0 minutes 5 seconds".
        /// </summary>
        public static string ToDetailString(this TimeSpan ts)
        {
            var parts = new List<string>();
            if (ts.Days != 0)
            {
                parts.Add($"{ts.Days} {(Math.Abs(ts.Days) == 1 ? "day" : "days")}");
            }
            if (parts.Count > 0 || ts.Hours != 0)
            {
                parts.Add($"{ts.Hours} {(Math.Abs(ts.Hours) == 1 ? "hour" : "hours")}");
            }
            if (parts.Count > 0 || ts.Minutes != 0)
            {
                parts.Add($"{ts.Minutes} {(Math.Abs(ts.Minutes) == 1 ? "minute" : "minutes")}");
            }
            parts.Add($"{ts.Seconds} {(Math.Abs(ts.Seconds) == 1 ? "second" : "seconds")}");
            return string.Join(" ", parts);
        }

        /// <summary>As ToDetailString(), followed by the milliseconds when showMilliseconds is set.</summary>
        public static string ToDetailString(this TimeSpan ts, bool showMilliseconds)
        {
            var text = ts.ToDetailString();
            return showMilliseconds ? $"{text} {ts.Milliseconds} {(Math.Abs(ts.Milliseconds) == 1 ? "millisecond" : "milliseconds")}" : text;
        }

        /// <summary>
        /// A clock speed in MHz as GHz text, e.g. 3400 gives "3.40 GHz".
        /// </summary>
        public static string ToGHz(this uint mhz)
        {
            return (mhz / 1000.0).ToString("0.00", CultureInfo.CurrentCulture) + " GHz";
        }

        /// <summary>
        /// A size in kilobytes as file-system text, e.g. 8192 gives "8 MB".
        /// </summary>
        public static string ForamtKBToFileSystem(this uint kilobytes)
        {
            return BinarySize.FormatKiloBytes(kilobytes);
        }
    }
}
