namespace ServerManagerLibrary
{
    /// <summary>What an entry of a directory service is.</summary>
    public enum ObjectTypes : byte
    {
        NONE = 0,
        ORGANIZATIONAL_UNIT = 1,
        COMPUTER = 2,
        /// <summary>A directory service itself, the root of a browse.</summary>
        Other = 3,

        // other spellings (the console's directory path window)
        OrganizationalUnit = ORGANIZATIONAL_UNIT,
    }
}
