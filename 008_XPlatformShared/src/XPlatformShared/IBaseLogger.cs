using System.Collections.Generic;

namespace XPlatformShared
{
    /// <summary>
    /// Something that takes log messages: services, monitors and repositories log through it
    /// without knowing where the lines end up.
    /// </summary>
    public interface IBaseLogger
    {
        void Log(Level level, string message);

        /// <summary>
        /// The message with its key/value details (file, error, ...) appended.
        /// </summary>
        void Log(Level level, string message, Dictionary<string, object> kvps);
    }
}
