using XPlatformShared;

namespace ServerManagerLibrary
{
    /// <summary>
    /// The level a filter's trigger level is logged at (through the result state it maps to).
    /// </summary>
    public static class TriggerLevelHelper
    {
        public static Level MapToLevel(TriggerLevelTypes triggerLevel) => MonitorStatesHelper.MapToLevel(MonitorStatesHelper.Map(triggerLevel));
    }
}
