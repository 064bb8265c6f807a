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
        /// <summary>Security audit success and failure (event log entries).</summary>
        AuditSuccess = 12,
        AuditFailure = 13,

        DEBUG = Debug,
        ROAP_DEBUG = Debug,
        VERBOSE = Verbose,
        Detail = Verbose,
        ROAP_VERBOSE = Verbose,
        INFO = Info,
        ROAP_INFO = Info,
        INF = Info,
        Information = Info,
        INFORMATION = Info,
        LOG = Info,
        Informational = Info,
        NOTICE = Notice,
        Special = Notice,
        SUCCESS = Success,
        WARNING = Warning,
        ROAP_WARNING = Warning,
        WARN = Warning,
        Warn = Warning,
        WRN = Warning,
        ERROR = Error,
        ROAP_ERROR = Error,
        ERR = Error,
        CRITICAL = Critical,
        Emergency = Critical,
        ROAP_CRITICAL_AUDIT = Critical,
        EXCEPTION = Exception,
    }
}
