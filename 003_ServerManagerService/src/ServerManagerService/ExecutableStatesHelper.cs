/*
 * Extension method that maps a trigger level to the executable state of the same name.
 */
using ServerManagerLibrary;

namespace ServerManagerService
{
    public static class ExecutableStatesHelper
    {
        public static ExecutableState Map(this TriggerLevelTypes value)
        {
            switch (value)
            {
                case TriggerLevelTypes.Completed:
                    return ExecutableState.Completed;
                case TriggerLevelTypes.Triggered:
                    return ExecutableState.Triggered;
                case TriggerLevelTypes.CriticalTriggered:
                    return ExecutableState.CriticalTriggered;
            }
            // Any trigger level other than the three listed maps to Completed.
            return ExecutableState.Completed;
        }
    }
}
