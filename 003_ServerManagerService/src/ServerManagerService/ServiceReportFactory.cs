/*
 * Builds the concrete report object for a stored report definition. It copies the incoming
 * ReportModel, switches on the copy's Type to choose a report class, and passes the copy, the
 * start time and the logger to that class's constructor. A type with no matching case produces
 * null, so callers have to check the result before using it.
 */
using System;
using ServerManagerLibrary;
using XPlatformShared;

namespace ServerManagerService
{
    public static class ServiceReportFactory
    {
        /// <summary>
        /// The start time and logger are handed unchanged to whichever report is built; only the
        /// model is replaced before use.
        /// </summary>
        public static BaseReport Create(ReportModel report, DateTime startDateTime, ISenderLogger logger)
        {
            // The report is given this newly constructed model instead of the caller's instance;
            // reassigning the parameter only rebinds the local name and leaves the caller's
            // reference untouched.
            report = new ReportModel(report);
            // Each case maps one ReportTypes value to exactly one class. PermissionsFiles, for
            // example, maps to PermissionFilesReport, so the enum name and the class name do not
            // always match.
            switch (report.Type)
            {
                case ReportTypes.EventLog:
                    return new EventLogReport(report, startDateTime, logger);
                case ReportTypes.Syslog:
                    return new SyslogReport(report, startDateTime, logger);
                case ReportTypes.TextLog:
                    return new TextLogReport(report, startDateTime, logger);
                case ReportTypes.GraphAuditLog:
                    return new GraphAuditLogReport(report, startDateTime, logger);
                case ReportTypes.SnmpTrap:
                    return new SnmpTrapReport(report, startDateTime, logger);
                case ReportTypes.HashCheck:
                    return new HashCheckReport(report, startDateTime, logger);
                case ReportTypes.AccountLockout:
                    return new AccountLockoutReport(report, startDateTime, logger);
                case ReportTypes.EventLogAccountLockout:
                    return new EventLogAccountLockoutReport(report, startDateTime, logger);
                case ReportTypes.AccountManagement:
                    return new AccountManagementReport(report, startDateTime, logger);
                case ReportTypes.NewAccounts:
                    return new NewAccountsReport(report, startDateTime, logger);
                case ReportTypes.SecurityGroupManagement:
                    return new SecurityGroupManagementReport(report, startDateTime, logger);
                case ReportTypes.FailedLogons:
                    return new FailedLogonsReport(report, startDateTime, logger);
                case ReportTypes.SuccessLogons:
                    return new SuccessLogonsReport(report, startDateTime, logger);
                case ReportTypes.LogonSessions:
                    return new LogonSessionsReport(report, startDateTime, logger);
                case ReportTypes.ObjectAccess:
                    return new ObjectAccessReport(report, startDateTime, logger);
                case ReportTypes.Summary:
                    return new SummaryReport(report, startDateTime, logger);
                case ReportTypes.HostInventory:
                    return new HostInventoryReport(report, startDateTime, logger);
                case ReportTypes.DuplicateFiles:
                    return new DuplicateFilesReport(report, startDateTime, logger);
                case ReportTypes.SortedFiles:
                    return new SortedFilesReport(report, startDateTime, logger);
                case ReportTypes.PermissionsFiles:
                    return new PermissionFilesReport(report, startDateTime, logger);
                case ReportTypes.Siem:
                    return new SiemReport(report, startDateTime, logger);
            }
            // Reached for any ReportTypes value not listed above, which makes null the signal for
            // an unsupported type.
            return null;
        }
    }
}
