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

        Minute = Minutes,
    }
}
