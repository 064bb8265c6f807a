namespace ServerManagerLibrary
{
    /// <summary>
    /// The kind of log a log template reads. The other spellings are aliases.
    /// </summary>
    public enum LogTypes : byte
    {
        EventLogs = 1,
        /// <summary>Text log files read on schedule.</summary>
        TextLogs = 2,
        /// <summary>Text log files read when they change.</summary>
        TextLogsWatcher = 3,
        /// <summary>Text log lines a PowerShell command returns.</summary>
        TextLogsPs = 4,
        /// <summary>W3C extended log files (space-separated fields).</summary>
        TEXT_LOG_W3C = 5,

        None = 0,
        Syslog = 6,
        GraphAuditLog = 7,
        SnmpTrap = 8,
        CSVLog = 9,
        WMILog = 10,
        LogParser = 11,
        Monitor = 12,
        DataRow = 13,
        Hash = 14,
        IISLog = 15,
        Elfl = 16,
        Windows = 17,
        FileAcls = 18,
        DirectoryAcls = 19,
        AuditLog = 20,
        FileSystemLog = 21,
        FileSystemRaw = 22,
        File = 23,
        Twitter = 24,
        VmwareEventLog = 25,
        CompressFile = 26,
        DecompressFile = 27,
        GraphAuditLogConsolidation = 28,
        FileSystemText = 29,

        TEXT_LOG_CONSOLIDATION = TextLogs,
        EventLog = EventLogs,
        EVENT_LOG = EventLogs,
        EVENTLOG = EventLogs,
        Event = EventLogs,
        Eventlogs = EventLogs,
        SYSLOG = Syslog,
        TextLog = TextLogs,
        Text = TextLogs,
        TEXTLOG = TextLogs,
        TEXT_LOG = TextLogs,
        TextFile = TextLogs,
        GraphAudit = GraphAuditLog,
        GRAPH_AUDIT_LOG = GraphAuditLog,
        GRAPHAUDITLOG = GraphAuditLog,
        SnmpTraps = SnmpTrap,
        SNMPTRAPS = SnmpTrap,
        Csv = CSVLog,
        MonitorResult = Monitor,
        Iis = IISLog,
        Wc3 = TEXT_LOG_W3C,
        W3C = TEXT_LOG_W3C,
        FILE_SYSTEM_TEXT = FileSystemText,
    }
}
