namespace ServerManagerLibrary
{
    /// <summary>
    /// The state of a monitor result, ordered by severity: code raises a state only while the
    /// current one is below it (Unknown &lt; Ignore &lt; OK &lt; Warning &lt; Critical &lt; Error).
    /// The other spellings are aliases.
    /// </summary>
    public enum ResultState : byte
    {
        /// <summary>Not judged yet.</summary>
        Unknown = 0,
        /// <summary>A problem that the template says to ignore, e.g. a missing folder.</summary>
        Ignore = 1,
        OK = 2,
        Warning = 3,
        Critical = 4,
        /// <summary>The monitor itself failed (the exception says why).</summary>
        Error = 5,

        UNKNOWN = Unknown,
        Undefined = Unknown,
        None = Unknown,
        Ignored = Ignore,
        Ok = OK,
        Success = OK,
        Normal = OK,
        NORMAL = OK,
        WARNING = Warning,
        CRITICAL = Critical,
        ERROR = Error,
        Errored = Error,
        FAILED = Error,
    }
}
