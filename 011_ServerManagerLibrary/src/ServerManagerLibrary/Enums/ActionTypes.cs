namespace ServerManagerLibrary
{
    /// <summary>
    /// The kind of an action. Values start at 1, so a zero byte names no action kind; keep each
    /// number fixed when adding kinds. The other spellings are aliases.
    /// </summary>
    public enum ActionTypes : byte
    {
        Email = 1,
        EventLog = 2,
        File = 3,
        /// <summary>A popup or sound shown by the tray app.</summary>
        Desktop = 4,
        Sms = 5,
        SnmpTrap = 6,
        ExecuteProcess = 8,
        Service = 9,
        Syslog = 10,
        Database = 11,
        /// <summary>A script (PowerShell, batch) run by the service.</summary>
        Executable = 12,

        SMS = Sms,
        Snmp = SnmpTrap,
    }
}
