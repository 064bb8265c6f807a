/*
 * Byte-backed identifiers for each kind of dat file, split into three numeric bands: configuration
 * files counting up from 0, state files from 128, and settings files from 200. Members without an
 * explicit value take the previous value plus one. Because the underlying type is byte, every
 * value must stay at or below 255.
 */
namespace ServerManager.Lib.Dat {
    public enum DatFileTypes : byte {
        /// <summary>
        /// ActionGroupsDat is 0 and each later member adds one, so HostTemplateExclusionLinksDat
        /// ends the band at 33; inserting a member mid-list shifts every later value in this band.
        /// </summary>
        ActionGroupsDat,
        ActionsDat,
        AutoConfigGroupsDat,
        AutoConfigsDat,
        CommonHtmlTemplatesDat,
        DataProvidersDat,
        DirectoryServicesDat,
        EmailDat,
        FilterGroupsDat,
        FiltersDat,
        HostGroupReportGroupLinksDat,
        HostGroupReportLinksDat,
        HostGroupsDat,
        HostGroupTemplateGroupLinksDat,
        HostGroupTemplateLinksDat,
        HostReportGroupLinksDat,
        HostReportLinksDat,
        HostsDat,
        HostTemplateGroupLinksDat,
        HostTemplateLinksDat,
        ReportGroupsDat,
        ReportsDat,
        ScheduleGroupsDat,
        SchedulesDat,
        TemplateGroupsDat,
        TemplatesDat,
        WebProxyDat,
        WmiDat,
        WebServerOutputDat,
        SyslogServerDat,
        MonitorGroupsDat,
        MonitorHierarchyLinksDat,
        SnmpServerDat,
        HostTemplateExclusionLinksDat,

        /// <summary>
        /// Numbering restarts at 128 and counts on implicitly, so BaseMonitorStateDat is 129 and
        /// DirectorySizeWatcherStateDat, the last state member, is 167.
        /// </summary>
        AutoConfigsStateDat = 128,
        BaseMonitorStateDat,
        CpuStateDat,
        DefragStateDat,
        DirectoryCleanerStateDat,
        DirectorySizeStateDat,
        DirectoryWatcherStateDat,
        DiskSpaceStateDat,
        FileCountStateDat,
        MemoryStateDat,
        NtpStateDat,
        PingStateDat,
        ReportStateDat,
        ServerMonitorStateDat,
        SmartStateDat,
        TempFilesStateDat,
        ThroughputStateDat,
        SnmpGetStateDat,
        FileConsolidationStateDat,
        EventLogConsolidationStateDat,
        EventLogBackupStateDat,
        EventLogMonitorStateDat,
        SyslogConsolidationStateDat,
        SyslogBackupStateDat,
        SyslogMonitorStateDat,
        LogRepositoryRetentionPolicyStateDat,
        DnsblStateDat,
        ProcessResourcesStateDat,
        FileSizeStateDat,
        TextLogConsolidationStateDat,
        TextLogBackupStateDat,
        TextLogMonitorStateDat,
        IdleFileStateDat,
        RegistryStateDat,
        WindowsSslCertExpirationStateDat,
        DigitalSignatureExpirationStateDat,
        AccountLockoutStateDat,
        SnmpTrapStateDat,
        PerformanceCounterStateDat,
        DirectorySizeWatcherStateDat,

        /// <summary>
        /// The third band starts at 200, giving IpcServerGroupsDat 201 through MaintenanceDat 204.
        /// </summary>
        AccessPermissionsOptionsDat = 200,
        IpcServerGroupsDat,
        IpcServersDat,
        UserPreferencesDat,
        MaintenanceDat,
        /// <summary>
        /// Set explicitly to 208, so values 205 to 207 are left unassigned in this band.
        /// </summary>
        FilterExportDat = 208,
    }
}
