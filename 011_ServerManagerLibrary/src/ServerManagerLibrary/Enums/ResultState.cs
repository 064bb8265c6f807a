namespace ServerManagerLibrary
{
    /// <summary>
    /// The state of a monitor result, ordered by severity: code raises a state only while the
    /// current one is below it (Unknown &lt; the states of a monitor that has no verdict (disabled,
    /// stopped, running, ...) &lt; Ignore &lt; OK &lt; Triggered &lt; Warning &lt; Critical &lt;
    /// Error). The other spellings are aliases.
    /// </summary>
    public enum ResultState : byte
    {
        /// <summary>Not judged yet.</summary>
        Unknown = 0,
        /// <summary>The monitor or its host is disabled.</summary>
        Disabled = 1,
        /// <summary>The monitor was stopped (service shutdown, template removed, ...).</summary>
        Stopped = 2,
        Paused = 3,
        /// <summary>A watched log or file has been idle.</summary>
        Idle = 4,
        /// <summary>A run is in progress.</summary>
        Executing = 5,
        /// <summary>The monitor's own thread or subscription is running.</summary>
        Running = 6,
        Cancelled = 7,
        /// <summary>Watched, and nothing has fired yet.</summary>
        NotTriggeredYet = 8,
        /// <summary>A problem that the template says to ignore, e.g. a missing folder.</summary>
        Ignore = 9,
        OK = 10,
        /// <summary>A problem that was reported before has gone.</summary>
        Resolved = 11,
        /// <summary>A log filter fired (an entry was found).</summary>
        Triggered = 12,
        Warning = 13,
        Critical = 14,
        /// <summary>The monitor itself failed (the exception says why).</summary>
        Error = 15,

        UNKNOWN = Unknown,
        Undefined = Unknown,
        None = Unknown,
        OFF = Disabled,
        RUNNING = Running,
        CANCELLED = Cancelled,
        CANCELED = Cancelled,
        Canceled = Cancelled,
        Cancel = Cancelled,
        Ignored = Ignore,
        Ok = OK,
        Success = OK,
        Normal = OK,
        NORMAL = OK,
        Fired = Triggered,
        AlertTriggered = Triggered,
        WARNING = Warning,
        CRITICAL = Critical,
        ERROR = Error,
        Errored = Error,
        FAILED = Error,
        CONFIG_ERROR = Error,
        EXECUTION_TRIGGER = Triggered,
        /// <summary>An account of the account lockout monitor is locked out.</summary>
        Locked = Critical,
        /// <summary>An account of the account lockout monitor was unlocked.</summary>
        Unlocked = Resolved,
        /// <summary>A monitor whose alert has gone (the next result puts it back to listening).</summary>
        Recovered = Resolved,
        /// <summary>Automatic re-enabling switched the item back on.</summary>
        AUTOMATION_ENABLED = OK,
        NoState = Unknown,
        Healthy = OK,
        COMPLETE = OK,
        Initializing = Executing,
        /// <summary>Watching with nothing to report (informational results).</summary>
        Listening = NotTriggeredYet,
        Info = NotTriggeredYet,
        /// <summary>The host cannot be reached or read.</summary>
        NoAccess = Disabled,
        WAITING = Idle,
        ALERT = Triggered,
        Unexpected = Error,
        Failure = Error,
        Done = OK,
        TRIGGERED_INFO = Triggered,
        TRIGGERED_WARNING = Warning,
        /// <summary>A folder or disk over its size limit.</summary>
        Full = Critical,
        /// <summary>A monitor whose problem has gone and whose recovered actions are due.</summary>
        Recovering = Resolved,
        /// <summary>A run that finished (an action told of a completed run).</summary>
        Completed = OK,
        /// <summary>A watched state changed without an alert (a logon).</summary>
        StateChanged = OK,
        /// <summary>The run did nothing this time (e.g. a backup whose log was locked).</summary>
        Skipped = Ignore,
    }
}
