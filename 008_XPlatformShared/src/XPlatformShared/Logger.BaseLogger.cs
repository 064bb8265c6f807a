using System;
using System.Collections.Generic;

namespace XPlatformShared
{
    /// <summary>
    /// A logger is also a base logger, so the library's services can log to it directly.
    /// </summary>
    public partial class Logger : IBaseLogger
    {
        public void Log(Level level, string message, Dictionary<string, object> kvps)
        {
            Log(level, message.AppendKvps(kvps));
        }
    }
}
