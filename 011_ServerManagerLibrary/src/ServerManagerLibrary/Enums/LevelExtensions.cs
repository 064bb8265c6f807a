using XPlatformShared;

namespace ServerManagerLibrary
{
    /// <summary>
    /// Levels of results: a result state shown as one of the five levels the history and the tray
    /// icon know (Debug, Info, Notice, Critical, Error), and a level's display name.
    /// </summary>
    public static class LevelExtensions
    {
        /// <summary>
        /// Unknown and Ignore are Debug, OK is Info, Warning is Notice; Critical and Error stay.
        /// </summary>
        public static Level ToLevel(this ResultState state)
        {
            switch (state)
            {
                case ResultState.OK:
                    return Level.Info;
                case ResultState.Warning:
                    return Level.Notice;
                case ResultState.Critical:
                    return Level.Critical;
                case ResultState.Error:
                    return Level.Error;
                default:
                    return Level.Debug;
            }
        }

        public static string ToLocalizedString(this Level level)
        {
            switch (level)
            {
                case Level.None: return "None";
                case Level.Debug: return "Debug";
                case Level.Verbose: return "Verbose";
                case Level.Trace: return "Trace";
                case Level.Info: return "Information";
                case Level.Notice: return "Notice";
                case Level.Notification: return "Notification";
                case Level.Success: return "Success";
                case Level.Warning: return "Warning";
                case Level.Error: return "Error";
                case Level.Critical: return "Critical";
                case Level.Exception: return "Exception";
                default: return ((byte)level).ToString();
            }
        }
    }
}
