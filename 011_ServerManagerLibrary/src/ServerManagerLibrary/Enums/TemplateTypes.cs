/*
 * Numbers the kinds of templates as 16-bit values. The three general kinds sit below 1000, and the
 * check kinds sit in bands of a thousand, with gaps between numbers. Alias names reuse an existing
 * member's value, so a stored number decodes to the same member whichever spelling wrote it.
 */
namespace ServerManagerLibrary
{
    /// <summary>
    /// What a template does; MonitorFactory maps each monitor type to its monitor. Values are
    /// grouped by thousands by check family. The other spellings are aliases.
    /// </summary>
    public enum TemplateTypes : ushort
    {
        /// <summary>
        /// The general kinds stay under 1000, apart from every check band.
        /// </summary>
        Host = 1,
        Monitor = 2,
        Function = 3,

        PingMonitor = 1001,
        ADUserMonitor = 1002,
        DNSMonitor = 1003,
        SSH = 1004,
        TCPPortMonitor = 1006,
        ADUserIntegrity = 1007,
        LDAPMonitor = 1008,
        CpuMonitor = 1011,
        MemoryMonitor = 1012,
        TRMonitor = 1013,
        HTTPMonitor = 1021,
        DomainExpiration = 1022,
        SSLCertificate = 1023,
        DigitalSignature = 1024,
        SMTPMonitor = 1031,
        IMAPMonitor = 1032,
        POP3Monitor = 1033,
        DNSBLMonitor = 1034,
        EmailMonitor = 1035,
        SqlServer = 1041,
        DatabaseMonitor = 1042,

        UnusedTempFiles = 2001,
        ServiceMonitor = 2002,
        ProcessMonitor = 2003,
        NTPMonitor = 2004,
        RegistryMonitor = 2006,
        WindowsSSLCertificate = 2007,
        AccountLockouts = 2008,
        PerformanceCounterMonitor = 2009,
        LogonMonitor = 2010,
        WindowsPowerShell = 2011,
        LinuxPowerShell = 2012,
        WmiMonitorMemoryUsage = 2013,

        DiskSpace = 3001,
        Smart = 3002,
        DefragAnalysis = 3003,
        DiskSpaceShares = 3004,

        DirectorySize = 4001,
        DirectoryCleaner = 4002,
        DirectoryWatcher = 4003,
        FileIntegrity = 4004,
        FileMonitor = 4005,
        FileConsolidation = 4006,

        SNMPGetMonitor = 6001,
        SNMPTrapMonitor = 6002,
        SNMPTrapConsolidation = 6003,
        SNMPHostDevicesObsolete = 6004,

        /// <summary>
        /// LogBackup (7207) sits in the same 7000 band as the text-log numbers; LogRetention and
        /// Retention below alias it.
        /// </summary>
        LogBackup = 7207,
        TextLogConsolidation = 7301,
        TextLogMonitor = 7303,
        TextLogBackup = 7304,

        /// <summary>
        /// 65535 is ushort.MaxValue, the top of the range, above every band.
        /// </summary>
        All = 65535,

        /// <summary>
        /// Aliases share the value, so a switch may list only one spelling per value as a case.
        /// Enum.ToString on such a value may return any of its names.
        /// </summary>
        CPU = CpuMonitor,
        MonitorCpuUsage = CpuMonitor,
        MonitorMemoryUsage = MemoryMonitor,
        Process = ProcessMonitor,
        Service = ServiceMonitor,
        SnmpTrap = SNMPTrapConsolidation,
        SnmpTrapConsolidation = SNMPTrapConsolidation,
        TemplateSnmpTrapConsolidation = SNMPTrapConsolidation,
        LogConsolidation = TextLogConsolidation,
        EventLogConsolidation = TextLogConsolidation,
        EventLogBackupItem = TextLogBackup,
        TemplateLogConsolidation = TextLogConsolidation,
        TEXTLOG_CONSOLIDATION = TextLogConsolidation,
        LogRetention = LogBackup,
        Retention = LogBackup,
    }
}
