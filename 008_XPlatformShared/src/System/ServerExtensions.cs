using System.Collections.Generic;

namespace System
{
    /// <summary>
    /// Helpers the object server and its clients use for log text and configured timeouts.
    /// </summary>
    public static class ServerExtensions
    {
        /// <summary>
        /// The message followed by one indented "key: value" line for each entry (the same as AppendKvps).
        /// </summary>
        public static string AppendKvpsOnNewLine(this string s, Dictionary<string, object> kvps)
        {
            return s.AppendKvps(kvps);
        }

        /// <summary>
        /// The message followed by one indented "key: value" line.
        /// </summary>
        public static string AppendKvpOnNewLine(this string s, string key, object value)
        {
            return s.AppendKvp(key, value);
        }

        /// <summary>
        /// A timeout configured in seconds as the milliseconds sockets take; 0 stays 0 (no timeout).
        /// </summary>
        public static int ToMillisecondsFromSeconds(this uint seconds)
        {
            return (int)Math.Min(int.MaxValue, seconds * 1000UL);
        }
    }
}
