/*
 * Maps a report type, or a template type, to the class that reads its settings from a binary
 * stream. Each constructor reads its bytes from the reader's current position, so the reader must
 * sit at the start of that block. An unlisted report type throws, while an unlisted template type
 * gives null, which the summary reader skips.
 */
namespace ServerManager.Lib.Reports
{
    using System;
    using System.IO;

    using ServerManager.Lib;

    public static class ReportFactory
    {
        /// <summary>
        /// Each constructor chains to its base classes, so the common report block is read first,
        /// then each layer's block down to the concrete class.
        /// </summary>
        public static BaseReportCfg CreateBaseCfg(ReportTypes type, BinaryReader br)
        {
            switch (type)
            {
                // AccountLockout2 goes to the lockout reader that reads the AD flag and directory
                // service id, while AccountLockout further down goes to the security event log
                // reader.
                case ReportTypes.AccountLockout2:
                    return new ServerManager.Lib.Reports.AccountLockout.ADAccountLockoutReportCfg(br);

                case ReportTypes.Summary:
                    return new ServerManager.Lib.Reports.Summary.SummaryReportCfg(br);

                // ErrorSummary reads the whole summary layout, then one more version byte of its
                // own.
                case ReportTypes.ErrorSummary:
                    return new ServerManager.Lib.Reports.Summary.ErrorReportCfg(br);

                // These disk-monitor readers all start with the shared directories block before
                // their own fields.
                case ReportTypes.DuplicateFiles:
                    return new ServerManager.Lib.Reports.DiskMonitors.DuplicateFiles.DuplicateFilesReportCfg(br);

                case ReportTypes.AccessPermissions:
                    return new ServerManager.Lib.Reports.DiskMonitors.AccessPermissions.AccessPermissionsReportCfg(br);

                case ReportTypes.FileExtension:
                    return new ServerManager.Lib.Reports.DiskMonitors.FileExtension.FileExtensionReportCfg(br);

                case ReportTypes.LargestFiles:
                    return new ServerManager.Lib.Reports.DiskMonitors.LargestFiles.LargestFilesReportCfg(br);

                case ReportTypes.RecentlyAccessedFiles:
                    return new ServerManager.Lib.Reports.DiskMonitors.RecentlyAccessedFiles.RecentlyAccessedFilesReportCfg(br);

                case ReportTypes.LeastAccessedFiles:
                    return new ServerManager.Lib.Reports.DiskMonitors.LeastAccessedFiles.LeastAccessedFilesReportCfg(br);

                #region Log Monitor Reports

                // These log readers all start with the event log block and the security user
                // filters before their own fields.
                case ReportTypes.FailedLogons:
                    return new ServerManager.Lib.Reports.LogMonitors.FailedLogons.FailedLogonsReportCfg(br);

                case ReportTypes.SuccessLogons:
                    return new ServerManager.Lib.Reports.LogMonitors.SuccessLogons.SuccessLogonsReportCfg(br);

                case ReportTypes.AccountLockout:
                    return new ServerManager.Lib.Reports.LogMonitors.AccountLockout.AccountLockoutReportCfg(br);

                case ReportTypes.AccountManagement:
                    return new ServerManager.Lib.Reports.LogMonitors.AccountManagement.AccountManagementReportCfg(br);

                case ReportTypes.SecurityGroupManagement:
                    return new ServerManager.Lib.Reports.LogMonitors.AccountManagement.SecurityGroupManagement.SecurityGroupManagementReportCfg(br);

                case ReportTypes.NewAccounts:
                    return new ServerManager.Lib.Reports.LogMonitors.NewAccounts.NewAccountsReportCfg(br);

                case ReportTypes.LogonSessions:
                    return new ServerManager.Lib.Reports.LogMonitors.LogonSessions.LogonSessionsReportCfg(br);

                case ReportTypes.ObjectAccess:
                    return new ServerManager.Lib.Reports.LogMonitors.ObjectAccess.ObjectAccessReportCfg(br);

                // EventLog, Syslog and TextLog each chain to a different base reader, so their
                // leading layouts differ.
                case ReportTypes.EventLog:
                    return new ServerManager.Lib.Reports.LogMonitors.EventLogs.Standard.EventLogReportCfg(br);

                case ReportTypes.Syslog:
                    return new ServerManager.Lib.Reports.LogMonitors.Syslogs.Standard.SyslogReportCfg(br);

                case ReportTypes.TextLog:
                    return new ServerManager.Lib.Reports.LogMonitors.TextLogs.Standard.TextLogReportCfg(br);

                #endregion

                // Any type without a case throws NotImplementedException before anything is read
                // from the stream.
                default:
                    throw new NotImplementedException();
            }
        }

        /// <summary>
        /// Chooses the options reader for one template entry of a summary report; SummaryReportCfg
        /// calls this once for each entry it reads.
        /// </summary>
        public static ServerManager.Lib.Reports.Summary.BaseSummaryReportTemplateOptionsCfg CreateSummaryReportTemplateOptionsCfg(ServerManager.Lib.Templates.TemplateTypes templateType, BinaryReader br)
        {
            switch (templateType)
            {
                #region DiskMonitors.

                // Disk, text log and server monitor templates each have their own options class,
                // which reads its own bytes.
                case ServerManager.Lib.Templates.TemplateTypes.DiskSpace:
                    return new ServerManager.Lib.Templates.DiskMonitors.DiskSpace.DiskSpaceSummaryReportTemplateOptionsCfg(br);

                case ServerManager.Lib.Templates.TemplateTypes.DirectorySize:
                    return new ServerManager.Lib.Templates.DiskMonitors.DirectorySize.DirectorySizeSummaryReportTemplateOptionsCfg(br);

                #endregion

                #region LogMonitors.

                case ServerManager.Lib.Templates.TemplateTypes.FileSize:
                    return new ServerManager.Lib.Templates.LogMonitors.TextLog.FileSize.FileSizeSummaryReportTemplateOptionsCfg(br);

                #endregion

                #region ServerMonitors.

                case ServerManager.Lib.Templates.TemplateTypes.Ping:
                    return new ServerManager.Lib.Templates.ServerMonitors.Ping.PingSummaryReportTemplateOptionsCfg(br);

                case ServerManager.Lib.Templates.TemplateTypes.PerformanceCounter:
                    return new ServerManager.Lib.Templates.ServerMonitors.PerformanceCounter.PerformanceCounterSummaryReportTemplateOptionsCfg(br);
                case ServerManager.Lib.Templates.TemplateTypes.Cpu:
                    return new ServerManager.Lib.Templates.ServerMonitors.Cpu.CpuSummaryReportTemplateOptionsCfg(br);

                case ServerManager.Lib.Templates.TemplateTypes.Memory:
                    return new ServerManager.Lib.Templates.ServerMonitors.Memory.MemorySummaryReportTemplateOptionsCfg(br);

                #endregion
            }

            // An unlisted template type returns null without reading, so the stream position does
            // not change.
            return null;
        }
    }
}
