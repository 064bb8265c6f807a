namespace ServerManagerLibrary
{
    /// <summary>
    /// What a file system item is.
    /// </summary>
    public enum FileSystemItemTypes : byte
    {
        Unknown = 0,
        File = 1,
        Directory = 2,
        Drive = 3,
    }
}
