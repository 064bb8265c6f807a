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
        /// <summary>The service restarted (a history entry).</summary>
        Restart = 12,
        /// <summary>The service shut down (a history entry).</summary>
        Shutdown = 13,
        /// <summary>Security audit success and failure (event log entries).</summary>
        AuditSuccess = 12,
        AuditFailure = 13,

        DEBUG = Debug,
        ROAP_DEBUG = Debug,
        VERBOSE = Verbose,
        Detail = Verbose,
        DETAIL = Verbose,
        Secondary = Verbose,
        ROAP_VERBOSE = Verbose,
        INFO = Info,
        ROAP_INFO = Info,
        INF = Info,
        Information = Info,
        INFORMATION = Info,
        LOG = Info,
        Nominal = Info,
        MONITORING = Info,
        Status = Info,
        Informational = Info,
        NOTICE = Notice,
        Special = Notice,
        Eventlog = Notice,
        SUCCESS = Success,
        OK = Success,
        WARNING = Warning,
        ROAP_WARNING = Warning,
        WARN = Warning,
        Warn = Warning,
        WRN = Warning,
        ERROR = Error,
        ROAP_ERROR = Error,
        ERR = Error,
        SystemError = Error,
        CRITICAL = Critical,
        Emergency = Critical,
        Emergent = Critical,
        Alert = Critical,
        Fatal = Critical,
        ALARM = Critical,
        ROAP_CRITICAL_AUDIT = Critical,
        EXCEPTION = Exception,
        RESTART = Restart,
        SHUTDOWN = Shutdown,
        /// <summary>The levels the Server Manager 2018 upgrade logs with.</summary>
        VeryLow = Verbose,
        Low = Info,
        Medium = Warning,
        High = Error,
    }
}
