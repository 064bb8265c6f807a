namespace XPlatformShared.Data
{
    /// <summary>
    /// Type of a DataTableEx column; written as one byte. IsText treats the image types 28 to 30 as not text.
    /// </summary>
    public enum DataTableDataTypes : byte
    {
        String = 0,
        DropDown = 1,
        Bool = 2,
        Byte = 3,
        Int16 = 4,
        Int32 = 5,
        Int64 = 6,
        UInt16 = 7,
        UInt32 = 8,
        UInt64 = 9,
        Float = 10,
        Double = 11,
        Decimal = 12,
        DateTime = 13,
        TimeSpan = 14,
        Level = 15,
        Flag = 16,
        Percent = 17,
        Gauge = 18,
        EventId = 19,
        FileSystemSize = 20,
        IsRunning = 21,
        ISerializable = 22,
        Image = 28,
        ResultImage = 29,
        RawImage = 30,
    }
}
