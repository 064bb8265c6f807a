namespace XPlatformWindowsShared.ConsoleCtrl
{
    /// <summary>
    /// The control events a console window sends to its process (the values of Windows' CTRL_*_EVENT).
    /// </summary>
    public enum ConsoleEvent
    {
        CTRL_C = 0,
        CTRL_BREAK = 1,
        CTRL_CLOSE = 2,
        CTRL_LOGOFF = 5,
        CTRL_SHUTDOWN = 6,
    }
}
