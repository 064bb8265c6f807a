namespace ServerManagerLibrary
{
    /// <summary>
    /// The unit of a waiting time (re-enable after, suppress duplicates for, ...).
    /// </summary>
    public enum ClearFrequencyUnits : byte
    {
        Minutes,
        Hours,
        Days,
        Weeks,
        /// <summary>The short units of a log filter's frequency rule.</summary>
        Milliseconds,
        Seconds,

        Minute = Minutes,
        MS = Milliseconds,
        SECONDS = Seconds,
        MINUTES = Minutes,
        HOURS = Hours,
        DAYS = Days,
    }
}
