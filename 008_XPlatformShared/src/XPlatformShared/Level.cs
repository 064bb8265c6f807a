namespace XPlatformShared
{
    /// <summary>
    /// Severity of a log message. It travels as one byte (log events, data-table columns).
    /// The upper-case and short names are other spellings of the same member.
    /// </summary>
    public enum Level : byte
    {
        None = 0,
        Debug = 1,
        Verbose = 2,
        Trace = 3,
        Info = 4,
        Notice = 5,
        Notification = 6,
        Success = 7,
        Warning = 8,
        Error = 9,
        Critical = 10,
        Exception = 11,

        DEBUG = Debug,
        VERBOSE = Verbose,
        INFO = Info,
        INF = Info,
        Information = Info,
        INFORMATION = Info,
        LOG = Info,
        Informational = Info,
        NOTICE = Notice,
        SUCCESS = Success,
        WARNING = Warning,
        WARN = Warning,
        Warn = Warning,
        WRN = Warning,
        ERROR = Error,
        ERR = Error,
        CRITICAL = Critical,
        EXCEPTION = Exception,
    }
}
