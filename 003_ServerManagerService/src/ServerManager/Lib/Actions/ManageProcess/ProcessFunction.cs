/*
 * Selects which of three operations to apply to a process; Start is the zero default.
 */
namespace ServerManager.Lib.Actions.ManageProcess {
    public enum ProcessFunction {
        Start,
        Stop,
        Restart,
    }
}
