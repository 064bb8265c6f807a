namespace ServerManagerLibrary.LogRepository.FileSystem
{
    /// <summary>
    /// Format version of a file-system Graph audit log file (its first byte). Version7 files are
    /// read as well as version 0 ones; new files are written as version 0.
    /// </summary>
    public enum GLFVersion : byte
    {
        Version0 = 0,
        Version7 = 7,
    }

    /// <summary>
    /// Format version of a file-system SNMP trap file (its first byte); there is one.
    /// </summary>
    public enum SNMPTrapFVersion : byte
    {
        SNMPTrapFVersion = 0,
    }
}
