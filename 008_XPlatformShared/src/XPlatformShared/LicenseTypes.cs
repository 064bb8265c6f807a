namespace XPlatformShared
{
    /// <summary>What a serialized License holds: a purchased licence, the evaluation, or nothing.</summary>
    public enum LicenseTypes : byte
    {
        EvriVio,
        Demo,
        Unlicensed,
    }
}
