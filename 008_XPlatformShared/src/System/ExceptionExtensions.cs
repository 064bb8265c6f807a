using System.Collections.Generic;

namespace System
{
    /// <summary>
    /// Builds exceptions whose message carries key/value details, e.g. "File not found." followed
    /// by "File: C:\x.log".
    /// </summary>
    public static class ExceptionExtensions
    {
        /// <summary>
        /// Called as ExceptionExtensions.Create(message, kvps[, inner]) or on the message itself.
        /// </summary>
        public static Exception Create(this string message, Dictionary<string, object> kvps, Exception innerException = null)
        {
            return new Exception(message.AppendKvps(kvps), innerException);
        }

        /// <summary>
        /// Called as ExceptionExtensions.Create(message, key, value[, inner]): one detail.
        /// </summary>
        public static Exception Create(this string message, string key, object value, Exception innerException = null)
        {
            return new Exception(message.AppendKvp(key, value), innerException);
        }
    }
}
