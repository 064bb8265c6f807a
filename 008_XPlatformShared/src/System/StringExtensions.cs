using System.Collections.Generic;
using System.Globalization;
using System.Text;
using XPlatformShared.Formatting;

namespace System
{
    /// <summary>
    /// Text helpers for log messages, CSV output and number display.
    /// </summary>
    public static class StringExtensions
    {
        public static int Count(this string s, char c)
        {
            int count = 0;
            foreach (var ch in s)
                if (ch == c)
                    count++;
            return count;
        }

        /// <summary>
        /// One CSV field: quoted, with inner quotes doubled, when it holds a comma, a quote or a line break.
        /// </summary>
        public static string ToCsv(this string s)
        {
            if (s.IndexOfAny(new[] { ',', '"', '\r', '\n' }) < 0)
                return s;
            return "\"" + s.Replace("\"", "\"\"") + "\"";
        }

        /// <summary>
        /// The message followed by one indented "key: value" line for each entry.
        /// </summary>
        public static string AppendKvps(this string s, Dictionary<string, object> kvps)
        {
            if (kvps == null || kvps.Count == 0)
                return s;
            return (string.IsNullOrEmpty(s) ? "" : s + "\r\n") + kvps.ToMultiLine();
        }

        /// <summary>
        /// The same, with the entries given as key, value, key, value...
        /// </summary>
        public static string AppendKvps(this string s, object[] keysAndValues)
        {
            var kvps = new Dictionary<string, object>();
            for (int i = 0; i + 1 < keysAndValues.Length; i += 2)
                kvps.TryAdd(keysAndValues[i]?.ToString() ?? "", keysAndValues[i + 1]);
            return s.AppendKvps(kvps);
        }

        /// <summary>The string cut to at most maxLength characters.</summary>
        public static string Truncate(this string s, int maxLength)
        {
            return s == null || s.Length <= maxLength ? s : s.Substring(0, maxLength);
        }

        public static string ToIntegerString(this int value)
        {
            return value.ToString("N0", CultureInfo.CurrentCulture);
        }

        public static string ToIntegerString(this long value)
        {
            return value.ToString("N0", CultureInfo.CurrentCulture);
        }

        public static string ToIntegerString(this uint value)
        {
            return value.ToString("N0", CultureInfo.CurrentCulture);
        }

        public static string ToIntegerString(this ulong value)
        {
            return value.ToString("N0", CultureInfo.CurrentCulture);
        }

        /// <summary>A byte count in the unit that fits it (KB, MB, GB...).</summary>
        public static string ToFileSystemString(this ulong bytes)
        {
            return BinarySize.Format(bytes);
        }

        /// <summary>The text made fit for a file name: reserved characters become "_".</summary>
        public static string ToFileName(this string s)
        {
            return XPlatformShared.IO.XFile.ReplaceReservedCharacters(s);
        }
    }
}
