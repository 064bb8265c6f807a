namespace ServerManagerLibrary
{
    /// <summary>
    /// How a measured value is compared with a threshold. The other spellings are aliases.
    /// </summary>
    public enum OperandTypes : byte
    {
        GreaterThan = 0,
        GreaterThanOrEqual = 1,
        LessThan = 2,
        LessThanOrEqual = 3,
        Equal = 4,
        NotEqual = 5,

        GreaterThanEqualTo = GreaterThanOrEqual,
        LessThanEqualTo = LessThanOrEqual,
        EqualTo = Equal,
        NotEqualTo = NotEqual,
        GREATER_THAN = GreaterThan,
        GREATER_THAN_OR_EQUAL_TO = GreaterThanOrEqual,
        LESS_THAN = LessThan,
        LESS_THAN_OR_EQUAL_TO = LessThanOrEqual,
        EQUAL_TO = Equal,
        NOT_EQUAL_TO = NotEqual,
    }

    /// <summary>
    /// Units of a size threshold. The names are the unit names BinarySize converts from, so
    /// ToString() of a member can be passed to it.
    /// </summary>
    /// <summary>How two thresholds are joined.</summary>
    public enum LogicalTypes : byte
    {
        Or = 0,
        And = 1,
    }

    public enum SizeThresholdUnitTypes : byte
    {
        Bytes = 0,
        KB = 1,
        MB = 2,
        GB = 3,
        TB = 4,
        Percent = 5,
    }

    /// <summary>
    /// Where a temporary folder comes from.
    /// </summary>
    public enum TempDirectoryTypes : byte
    {
        System = 0,
        User = 1,
        Internet = 2,
    }

    /// <summary>
    /// Win32_LogicalDisk.DriveType.
    /// </summary>
    public enum DriveTypes : byte
    {
        Unknown = 0,
        NoRootDirectory = 1,
        Removable = 2,
        LocalDisk = 3,
        Network = 4,
        CompactDisc = 5,
        RamDisk = 6,
    }

    /// <summary>
    /// Win32_Processor.Architecture.
    /// </summary>
    public enum ArchitectureValues : ushort
    {
        x86 = 0,
        MIPS = 1,
        Alpha = 2,
        PowerPC = 3,
        ARM = 5,
        ia64 = 6,
        x64 = 9,
        ARM64 = 12,
    }
}
