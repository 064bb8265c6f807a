namespace ServerManagerLibrary
{
    /// <summary>
    /// Where a text log is read from: Default goes on from where the last run stopped (the start
    /// of the file the first time); ReadFromBeginning reads the whole file every time; Tail goes on
    /// from where the last run stopped (the end of the file the first time).
    /// </summary>
    public enum ReadMethodTypes : byte
    {
        Default = 0,
        ReadFromBeginning = 1,
        Tail = 2,

        BOF = Default,
        ReadAll = ReadFromBeginning,
        Minimal = ReadFromBeginning,
        EOF = Tail,
    }
}
