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
