/*
 * Adapts a single delegate to two logging interfaces. Every overload forwards only level and
 * message to that delegate and drops any sender. The dictionary overloads append the pairs
 * rendered by ToLine, after two spaces.
 */
#region using

using System.Collections.Generic;

using XPlatformShared;

#endregion

namespace ServerManagerService
{
    public class ActionLogger : ISenderLogger, IBaseLogger
    {
        /// <summary>
        /// Set only in the constructor and not checked for null, so a null delegate makes every Log
        /// call throw NullReferenceException.
        /// </summary>
        public readonly System.Action<Level, string> Logger;

        public ActionLogger(System.Action<Level, string> logger)
        {
            this.Logger = logger;
        }

        public void Log(Level level, string message)
        {
            Logger.Invoke(level, message);
        }
        
        public void Log(object sender, Level level, string message)
        {
            Logger.Invoke(level, message);
        }

        public void Log(Level level, string message, Dictionary<string, object> kvps)
        {
            Log(level, message + "  " + kvps.ToLine());
        }

        public void Log(object sender, Level level, string message, Dictionary<string, object> kvps)
        {
            Log(sender, level, message + "  " + kvps.ToLine());
        }
    }
}
