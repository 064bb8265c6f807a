/*
 * Names each kind of result a template produces. Kinds count up by one from None = 0 (Cpu = 1,
 * Memory = 2, through TaskFunction = 61). Five alert flags sit in higher bits and combine with a
 * kind. Aliases reuse existing values. ResultModelAttribute on a member carries the model type for
 * that kind. A kind combined with flags can still be recovered by clearing
 * ResultTypesExtensions.ALERT_FLAGS.
 */
using System;

namespace ServerManagerLibrary
{
    /// <summary>
    /// The kind of result a template produces; SResultModel(ResultTypes) creates the result model
    /// named by the member's ResultModel attribute.
    /// </summary>
    public enum ResultTypes : ushort
    {
        None = 0,
        /// <summary>
        /// Members from here on get implicit numbers, so inserting or removing one shifts the value
        /// of every later kind; appending after TaskFunction keeps the existing numbers unchanged.
        /// </summary>
        [ResultModel(typeof(BaseCollectionResultModel))]
        Cpu,
        [ResultModel(typeof(BaseCollectionResultModel))]
        Memory,
        [ResultModel(typeof(DiskSpaceMonitorResultModel))]
        DiskSpaceMonitor,
        [ResultModel(typeof(DirectorySizeMonitorResultModel))]
        DirectorySize,
        [ResultModel(typeof(DirectoryCleanerResultModel))]
        DirectoryCleaner,
        [ResultModel(typeof(FileMonitorResultModel))]
        FileMonitor,
        [ResultModel(typeof(FileIntegrityMonitorResultModel))]
        FileIntegrity,
        [ResultModel(typeof(DeleteTempFilesResultModel))]
        DeleteTempFiles,
        [ResultModel(typeof(PerformanceCounterMonitorResultModel))]
        PerformanceCounter,
        [ResultModel(typeof(TextLogConsolidationResultModel))]
        TextLogConsolidation,
        [ResultModel(typeof(TextLogMonitorResultModel))]
        TextLogMonitor,
        [ResultModel(typeof(BaseCollectionResultModel))]
        EventLogConsolidation,
        [ResultModel(typeof(BaseCollectionResultModel))]
        EventLogMonitor,
        [ResultModel(typeof(BaseCollectionResultModel))]
        EventLogBackup,
        [ResultModel(typeof(ProcessMonitorResultModel))]
        Process,
        [ResultModel(typeof(ServiceMonitorResultModel))]
        Service,
        [ResultModel(typeof(RegistryMonitorResultModel))]
        Registry,
        [ResultModel(typeof(PowerShellMonitorResultModel))]
        PowerShell,
        [ResultModel(typeof(TcpPortMonitorResultModel))]
        TcpPort,
        [ResultModel(typeof(SqlServerTaskResultModel))]
        SqlServerTask,
        [ResultModel(typeof(BaseCollectionResultModel))]
        SmartMonitor,
        [ResultModel(typeof(DigitalSignatureMonitorResultModel))]
        DigitalSignature,
        [ResultModel(typeof(TextLogBackupResultModel))]
        TextLogBackup,
        [ResultModel(typeof(DirectoryWatcherMonitorResultModel))]
        DirectoryWatcher,
        [ResultModel(typeof(FileConsolidationResultModel))]
        FileConsolidation,
        /// <summary>
        /// These four kinds, like None and AutoConfig, carry no ResultModel attribute, so no model
        /// type is named for them here.
        /// </summary>
        GraphAuditLogMonitor,
        GraphAuditLogConsolidation,
        GraphAuditLogTypeItem,
        EventLogMonitorItem,
        [ResultModel(typeof(SyslogConsolidationResultModel))]
        SyslogConsolidation,
        [ResultModel(typeof(SyslogMonitorResultModel))]
        SyslogMonitor,
        [ResultModel(typeof(LogonDownloadMonitorResultModel))]
        Logon,
        [ResultModel(typeof(LogonDownloadMonitorResultModel))]
        LogonDownload,
        AutoConfig,
        /// <summary>A report's run: a state and a message (its content goes with its action data).</summary>
        [ResultModel(typeof(ResultModel))]
        Report,
        /// <summary>A plain result: a state and a message.</summary>
        [ResultModel(typeof(ResultModel))]
        OK,
        [ResultModel(typeof(SnmpTrapConsolidationResultModel))]
        SnmpTrapConsolidation,
        [ResultModel(typeof(PingMonitorResultModel))]
        Ping,
        [ResultModel(typeof(HttpMonitorResultModel))]
        Http,
        [ResultModel(typeof(DnsMonitorResultModel))]
        Dns,
        [ResultModel(typeof(DNSBLMonitorResultModel))]
        Dnsbl,
        [ResultModel(typeof(NtpMonitorResultModel))]
        Ntp,
        [ResultModel(typeof(SSLCertificateMonitorResultModel))]
        SslCertificate,
        [ResultModel(typeof(BaseCollectionResultModel))]
        WindowsSslCertificate,
        [ResultModel(typeof(DomainExpirationMonitorResultModel))]
        DomainExpiration,
        /// <summary>
        /// Smtp, Imap, Pop3 and Ldap share one response-time model type, while Email, declared
        /// among them, names its own.
        /// </summary>
        [ResultModel(typeof(ResponseTimeResultModel))]
        Smtp,
        [ResultModel(typeof(ResponseTimeResultModel))]
        Imap,
        [ResultModel(typeof(ResponseTimeResultModel))]
        Pop3,
        [ResultModel(typeof(EmailMonitorResultModel))]
        Email,
        [ResultModel(typeof(ResponseTimeResultModel))]
        Ldap,
        [ResultModel(typeof(SshMonitorResultModel))]
        Ssh,
        [ResultModel(typeof(TRMonitorResultModel))]
        Throughput,
        [ResultModel(typeof(SnmpGetMonitorResultModel))]
        SnmpGet,
        [ResultModel(typeof(SnmpTrapMonitorResultModel))]
        SnmpTrapMonitor,
        [ResultModel(typeof(BaseCollectionResultModel))]
        ADUser,
        [ResultModel(typeof(ADUserIntegrityMonitorResultModel))]
        ADUserIntegrity,
        [ResultModel(typeof(AccountLockoutMonitorResultModel))]
        AccountLockout,
        [ResultModel(typeof(BaseCollectionResultModel))]
        DefragAnalysis,
        [ResultModel(typeof(DatabaseMonitorResultModel))]
        Database,
        [ResultModel(typeof(BaseCollectionResultModel))]
        Retention,
        /// <summary>
        /// TaskFunction is the last implicitly numbered kind (61), far below the lowest flag bit,
        /// which leaves room to append kinds before they would reach 0x0800.
        /// </summary>
        [ResultModel(typeof(TaskFunctionResultModel))]
        TaskFunction,

        // How a result raises and clears alerts: flags above the result kinds (see
        // ResultTypesExtensions.ALERT_FLAGS), added to a kind with '|'.
        AlertIfResultEmpty = 0x0800,
        /// <summary>
        /// 0x0800 (2048) is the lowest flag bit and the highest kind is 61, so kind and flags never
        /// overlap; for example Ping (38) | AlertIfInternalError (0x4000) is 16422, and clearing
        /// ALERT_FLAGS gives back 38.
        /// </summary>
        SendPreviousAlertId = 0x1000,
        AlertIfResponseIsNotExist = 0x2000,
        AlertIfInternalError = 0x4000,
        /// <summary>
        /// 0x8000 is the top bit of the ushort base type; all five flags together make 0xF800
        /// (63488), still within range.
        /// </summary>
        ClearAlertsIfResponseIsGood = 0x8000,

        /// <summary>
        /// Aliases share a value with an earlier member, so comparisons treat them as that member,
        /// and Enum.ToString on such a value may return either name.
        /// </summary>
        Undefined = None,
        Unknown = None,
        TEXT_LOG_CONSOLIDATION = TextLogConsolidation,
        /// <summary>The text log monitor's result, as the agent's TextLogMonitorService names it.</summary>
        Success = TextLogMonitor,
        TEXT_LOG_BACKUP = TextLogBackup,
        FOLDER_MONITOR = DirectoryWatcher,
        EVENT_LOG_CONSOLIDATE_RESULT = EventLogConsolidation,
        Log_EventLogConsolidation = EventLogConsolidation,
        Log_EventLogMonitor = EventLogMonitor,
        Log_EventLogMonitorItem = EventLogMonitorItem,
        EventLogs = EventLogBackup,
        GRAPH_AUDIT_LOG_MONITOR = GraphAuditLogMonitor,
        GraphAuditLogConsolidationResult = GraphAuditLogConsolidation,
        TGACMON = GraphAuditLogConsolidation,
        SyslogConsolidationMonitor = SyslogConsolidation,
        /// <summary>
        /// Any alias added here must equal an existing member's value, or it becomes a new number
        /// that no kind or flag stands for.
        /// </summary>
        REPORT = Report,
    }

    /// <summary>
    /// Names the result model class of a ResultTypes member.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class ResultModelAttribute : Attribute
    {
        /// <summary>
        /// Keeps the given type as it is passed, without checking it; AttributeUsage limits the
        /// attribute to fields, which is what enum members are.
        /// </summary>
        public ResultModelAttribute(Type type)
        {
            Type = type;
        }

        /// <summary>
        /// Read-only after construction, so the model type named on a member cannot change at run
        /// time.
        /// </summary>
        public Type Type { get; }
    }
}
