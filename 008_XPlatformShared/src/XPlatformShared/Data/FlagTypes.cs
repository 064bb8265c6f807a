namespace XPlatformShared.Data
{
    /// <summary>The flag a user sets on a log entry; stored as one byte.</summary>
    public enum FlagTypes : byte
    {
        None = 0,
        Regular = 1,
        Complete = 2,
    }
}
