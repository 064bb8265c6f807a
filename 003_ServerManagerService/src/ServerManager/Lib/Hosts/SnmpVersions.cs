namespace ServerManager.Lib.Hosts {
    /// <summary>
    /// Stored as one byte; the values match ServerManagerLibrary.SnmpVersionTypes, which the
    /// upgrade casts to through byte.
    /// </summary>
    public enum SnmpVersions : byte {
        V1 = 0,
        V2 = 1,
        V2U = 2,
        V3 = 3,
    }
}
