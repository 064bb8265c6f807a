/*
 * Byte codes for a monitor's state, numbered in declared order from Disabled (0) to Error (6).
 */
namespace ServerManager.Lib.Monitors {
    public enum MonitorStates : byte {
        Disabled,
        Initialized,
        OK,
        Clear,
        Warning,
        Critical,
        Error,
    }
}
