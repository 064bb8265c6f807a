namespace XPlatformWindowsShared.ConsoleCtrl
{
    /// <summary>
    /// The console control handler's type, as programs name its events (ConsoleCtrl.ConsoleEvent);
    /// the values are those of the namespace's ConsoleEvent.
    /// </summary>
    public class ConsoleCtrl
    {
        public enum ConsoleEvent
        {
            CTRL_C = global::XPlatformWindowsShared.ConsoleCtrl.ConsoleEvent.CTRL_C,
            CTRL_BREAK = global::XPlatformWindowsShared.ConsoleCtrl.ConsoleEvent.CTRL_BREAK,
            CTRL_CLOSE = global::XPlatformWindowsShared.ConsoleCtrl.ConsoleEvent.CTRL_CLOSE,
            CTRL_LOGOFF = global::XPlatformWindowsShared.ConsoleCtrl.ConsoleEvent.CTRL_LOGOFF,
            CTRL_SHUTDOWN = global::XPlatformWindowsShared.ConsoleCtrl.ConsoleEvent.CTRL_SHUTDOWN,
        }
    }
}
