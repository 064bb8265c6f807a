namespace ServerManagerLibrary
{
    /// <summary>
    /// How often a fixed schedule fires.
    /// </summary>
    public enum FrequencyTypes : byte
    {
        /// <summary>Every EveryXMinutes minutes.</summary>
        MinuteIncrements = 1,
    }
}
