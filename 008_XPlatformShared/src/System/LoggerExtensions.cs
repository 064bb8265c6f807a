using XPlatformShared;
using System.Collections.Generic;

namespace System
{
    public static class LoggerExtensions
    {
        /// <summary>
        /// Logs the message with its key/value details appended, one "key: value" line each.
        /// </summary>
        public static void Log(this Logger logger, Level level, string message, Dictionary<string, object> kvps)
        {
            logger.Log(level, message.AppendKvps(kvps));
        }
    }
}
