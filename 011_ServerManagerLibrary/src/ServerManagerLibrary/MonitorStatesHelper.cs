using XPlatformShared;

namespace ServerManagerLibrary
{
    /// <summary>
    /// Maps the states of monitors to log levels, and the trigger levels of log filters to result
    /// states.
    /// </summary>
    public static class MonitorStatesHelper
    {
        /// <summary>The log level a result of this state is logged at.</summary>
        public static Level MapToLevel(ResultState state) => state.ToLevel();

        /// <summary>The result state of a message logged at this level.</summary>
        public static ResultState MapToState(Level level)
        {
            switch (level)
            {
                case Level.Critical:
                case Level.Exception:
                    return ResultState.Critical;
                case Level.Error:
                    return ResultState.Error;
                case Level.Warning:
                    return ResultState.Warning;
                case Level.Success:
                case Level.Info:
                case Level.Notice:
                case Level.Notification:
                    return ResultState.OK;
                default:
                    return ResultState.Unknown;
            }
        }

        /// <summary>The result state of a filter that fired at this level.</summary>
        public static ResultState Map(TriggerLevelTypes triggerLevel)
        {
            if (triggerLevel >= TriggerLevelTypes.Alert)
                return ResultState.Critical;
            if (triggerLevel >= TriggerLevelTypes.Major)
                return ResultState.Error;
            if (triggerLevel >= TriggerLevelTypes.Warning)
                return ResultState.Warning;
            if (triggerLevel == TriggerLevelTypes.None)
                return ResultState.Unknown;
            return ResultState.OK;
        }
    }
}
