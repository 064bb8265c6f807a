/*
 * Selects which of three operations to apply to a service, implicitly numbered 0 to 2 in declared
 * order.
 */
namespace ServerManager.Lib.Actions.ManageService {
    public enum ServiceFunction {
        Start,
        Stop,
        Restart,
    }
}
