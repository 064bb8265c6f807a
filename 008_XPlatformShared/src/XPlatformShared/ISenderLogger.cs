using System.Collections.Generic;

namespace XPlatformShared
{
    /// <summary>
    /// A logger that also takes the object that runs the work (the session or controller that
    /// asked for it), so the line can be sent back to that sender.
    /// </summary>
    public interface ISenderLogger : IBaseLogger
    {
        void Log(object sender, Level level, string message);

        void Log(object sender, Level level, string message, Dictionary<string, object> kvps);
    }
}
