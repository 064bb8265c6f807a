/*
 * Turns a template into its runtime objects. Create picks the monitor class for a run from the
 * template type, and for log templates also from the log type in the type model. GetState picks
 * the state object that holds results and filter sets between runs. The two switches must stay in
 * step, since states such as EventLogMonitorStateDat build the same monitor class on each timer
 * tick. Create throws NotImplementedException for any type it does not know, while GetState falls
 * back to a plain BaseMonitorStateDat.
 */
using System;
using System.Threading;

using ServerManagerLibrary;

using XPlatformShared;

namespace ServerManagerService
{
    public static class MonitorFactory
    {
        /// <summary>
        /// Every branch passes host, template, start time and logger through unchanged; the only
        /// choice made here is which class to build.
        /// </summary>
        public static BaseMonitor Create(HostModel host, TemplateModel template, DateTime startDateTime, ISenderLogger logger)
        {
            switch (template.Type)
            {
                // Log Monitors
                case TemplateTypes.TextLogConsolidation:
                {
                    // The type model must be a LogConsolidationModel, or the cast throws
                    // InvalidCastException; the inner LogType then picks the reader.
                    switch (((LogConsolidationModel)template.TypeModel).LogType)
                    {
                        case LogTypes.EventLog:
                        {
                            // Matches GetState, which pairs this monitor with
                            // EventLogConsolidationStateDat.
                            return new EventLogConsolidationMonitor(host, template, startDateTime, logger);
                        }
                        case LogTypes.Syslog:
                        {
                            // GetState gives Syslog consolidation only a plain
                            // BaseMonitorStateDat.
                            return new SyslogConsolidationMonitor(host, template, startDateTime, logger);
                        }
                        // Text, CSV and WMI logs share one monitor class, and GetState gives them
                        // one state class that also takes the cancellation source.
                        case LogTypes.TextLog:
                        case LogTypes.CSVLog:
                        case LogTypes.WMILog:
                        {
                            return new TextLogConsolidationMonitor(host, template, startDateTime, logger);
                        }
                        case LogTypes.GraphAuditLog:
                        {
                            return new GraphAuditLogConsolidationMonitor(host, template, startDateTime, logger);
                        }
                    }
                    // Reached for a log type with no case above; an unsupported log type fails
                    // here, not later in the run.
                    throw new NotImplementedException();
                }
                // LogBackup is a separate template type from TextLogBackup and has no log type
                // switch.
                case TemplateTypes.LogBackup:
                {
                    return new RetentionMonitor(host, template, startDateTime, logger);
                }
                case TemplateTypes.TextLogMonitor:
                {
                    // The type model must be a LogMonitorModel; the same four log type groups as
                    // consolidation are handled.
                    switch (((LogMonitorModel)template.TypeModel).LogType)
                    {
                        case LogTypes.EventLog:
                        {
                            // Pairs with EventLogMonitorStateDat, whose timer callback also builds
                            // an EventLogMonitor directly.
                            return new EventLogMonitor(host, template, startDateTime, logger);
                        }
                        case LogTypes.Syslog:
                        {
                            return new SyslogMonitor(host, template, startDateTime, logger);
                        }
                        case LogTypes.TextLog:
                        case LogTypes.CSVLog:
                        case LogTypes.WMILog:
                        {
                            return new TextLogMonitor(host, template, startDateTime, logger);
                        }
                        case LogTypes.GraphAuditLog:
                        {
                            return new GraphAuditLogMonitor(host, template, startDateTime, logger);
                        }
                    }
                    // An unknown log type for a monitor template throws here, while GetState lets
                    // the same case fall through to a base state.
                    throw new NotImplementedException();
                }
                case TemplateTypes.TextLogBackup:
                {
                    // Only event logs and text logs can be backed up; Syslog, CSV, WMI and Graph
                    // audit logs reach the throw below.
                    switch (((LogBackupModel)template.TypeModel).LogType)
                    {
                        case LogTypes.EventLog:
                        {
                            return new EventLogBackupMonitor(host, template, startDateTime, logger);
                        }
                        case LogTypes.TextLog:
                        {
                            return new TextLogBackupMonitor(host, template, startDateTime, logger);
                        }
                    }
                    throw new NotImplementedException();
                }
                // Services
                case TemplateTypes.AccountLockouts:
                {
                    // Pairs with AccountLockoutMonitorStateDat in GetState.
                    return new AccountLockoutMonitor(host, template, startDateTime, logger);
                }
                case TemplateTypes.LogonMonitor:
                {
                    return new LogonMonitor(host, template, startDateTime, logger);
                }
                case TemplateTypes.CpuMonitor:
                {
                    // CPU and memory monitors each get their own state class in GetState.
                    return new CpuMonitor(host, template, startDateTime, logger);
                }
                case TemplateTypes.MemoryMonitor:
                {
                    return new MemoryMonitor(host, template, startDateTime, logger);
                }
                // Disk
                case TemplateTypes.DiskSpace:
                {
                    // DiskSpace and DiskSpaceShares build different monitors but share
                    // DiskSpaceMonitorStateDat in GetState.
                    return new DiskSpaceMonitor(host, template, startDateTime, logger);
                }
                case TemplateTypes.DiskSpaceShares:
                {
                    return new DiskSpaceSharesMonitor(host, template, startDateTime, logger);
                }
                case TemplateTypes.Smart:
                {
                    // Smart and defrag monitors get a BaseCollectionMonitorStateDat in GetState.
                    return new SmartMonitor(host, template, startDateTime, logger);
                }
                case TemplateTypes.DefragAnalysis:
                {
                    return new DefragMonitor(host, template, startDateTime, logger);
                }
                // File
                case TemplateTypes.DirectorySize:
                {
                    // Every monitor in this file group gets a BaseCollectionMonitorStateDat in
                    // GetState.
                    return new DirectorySizeMonitor(host, template, startDateTime, logger);
                }
                case TemplateTypes.DirectoryWatcher:
                {
                    return new DirectoryWatcherMonitor(host, template, startDateTime, logger);
                }
                case TemplateTypes.DirectoryCleaner:
                {
                    return new DirectoryCleaner(host, template, startDateTime, logger);
                }
                case TemplateTypes.FileConsolidation:
                {
                    return new FileConsolidation(host, template, startDateTime, logger);
                }
                case TemplateTypes.FileIntegrity:
                {
                    return new FileIntegrityMonitor(host, template, startDateTime, logger);
                }
                case TemplateTypes.FileMonitor:
                {
                    return new FileMonitor(host, template, startDateTime, logger);
                }
                case TemplateTypes.UnusedTempFiles:
                {
                    // UnusedTempFiles has no case in GetState, so it gets the default
                    // BaseMonitorStateDat.
                    return new DeleteTempFiles(host, template, startDateTime, logger);
                }
                // Ntwork
                case TemplateTypes.PingMonitor:
                {
                    // None of the network monitors from here down has a GetState case except the
                    // certificate, signature and SNMP get ones.
                    return new PingMonitor(host, template, startDateTime, logger);
                }
                case TemplateTypes.SSLCertificate:
                {
                    return new SSLCertificateMonitor(host, template, startDateTime, logger);
                }
                case TemplateTypes.WindowsSSLCertificate:
                {
                    // Pairs with WindowsSSLCertificateMonitorStateDat; SSLCertificate has no state
                    // case and gets the default.
                    return new WindowsSSLCertificateMonitor(host, template, startDateTime, logger);
                }
                case TemplateTypes.DigitalSignature:
                {
                    // Its state is one of the few that receive the cancellation source.
                    return new DigitalSignatureMonitor(host, template, startDateTime, logger);
                }
                case TemplateTypes.DNSBLMonitor:
                {
                    return new DNSBLMonitor(host, template, startDateTime, logger);
                }
                case TemplateTypes.SNMPGetMonitor:
                {
                    // Only SNMP get has its own state class; trap monitor and trap consolidation
                    // get the default.
                    return new SnmpGetMonitor(host, template, startDateTime, logger);
                }
                case TemplateTypes.SNMPTrapMonitor:
                {
                    return new SnmpTrapMonitor(host, template, startDateTime, logger);
                }
                case TemplateTypes.SNMPTrapConsolidation:
                {
                    return new SnmpTrapConsolidation(host, template, startDateTime, logger);
                }
                case TemplateTypes.ProcessMonitor:
                {
                    return new ProcessMonitor(host, template, startDateTime, logger);
                }
                case TemplateTypes.ServiceMonitor:
                {
                    return new ServiceMonitor(host, template, startDateTime, logger);
                }
                case TemplateTypes.IMAPMonitor:
                {
                    return new ImapMonitor(host, template, startDateTime, logger);
                }
                case TemplateTypes.POP3Monitor:
                {
                    return new Pop3Monitor(host, template, startDateTime, logger);
                }
                case TemplateTypes.NTPMonitor:
                {
                    return new NtpMonitor(host, template, startDateTime, logger);
                }
                case TemplateTypes.TCPPortMonitor:
                {
                    return new TcpPortMonitor(host, template, startDateTime, logger);
                }
                case TemplateTypes.DNSMonitor:
                {
                    return new DnsMonitor(host, template, startDateTime, logger);
                }
                case TemplateTypes.LDAPMonitor:
                {
                    return new LdapMonitor(host, template, startDateTime, logger);
                }
                case TemplateTypes.DatabaseMonitor:
                {
                    return new DatabaseMonitor(host, template, startDateTime, logger);
                }
                case TemplateTypes.DomainExpiration:
                {
                    return new DomainExpirationMonitor(host, template, startDateTime, logger);
                }
                case TemplateTypes.SMTPMonitor:
                {
                    return new SmtpMonitor(host, template, startDateTime, logger);
                }
                case TemplateTypes.EmailMonitor:
                {
                    return new EmailMonitor(host, template, startDateTime, logger);
                }
                // TRMonitor gets the default state.
                case TemplateTypes.TRMonitor:
                {
                    return new TRMonitor(host, template, startDateTime, logger);
                }
                case TemplateTypes.PerformanceCounterMonitor:
                {
                    return new PerformanceCounterMonitor(host, template, startDateTime, logger);
                }
                case TemplateTypes.HTTPMonitor:
                {
                    return new HttpMonitor(host, template, startDateTime, logger);
                }
                    
                // Registry
                case TemplateTypes.RegistryMonitor:
                {
                    return new RegistryMonitor(host, template, startDateTime, logger);
                }

                // AD Account
                case TemplateTypes.ADUserMonitor:
                {
                    return new ADUserMonitor(host, template, startDateTime, logger);
                }
                case TemplateTypes.ADUserIntegrity:
                {
                    return new ADUserIntegrityMonitor(host, template, startDateTime, logger);
                }
                // SSH / PowerShell
                case TemplateTypes.SSH:
                {
                    return new SshMonitor(host, template, startDateTime, logger);
                }
                // Windows and Linux PowerShell templates share one monitor class.
                case TemplateTypes.WindowsPowerShell:
                case TemplateTypes.LinuxPowerShell:
                {
                    return new PowerShellMonitor(host, template, startDateTime, logger);
                }

                // Tasks
                case TemplateTypes.Function:
                {
                    // Task templates have no GetState case and get the default
                    // BaseMonitorStateDat.
                    return new TaskFunction(host, template, startDateTime, logger);
                }
                case TemplateTypes.SqlServer:
                {
                    return new SqlServerTask(host, template, startDateTime, logger);
                }
            }

            // Reached by any template type with no case above, including a value added to
            // TemplateTypes without a matching monitor.
            throw new NotImplementedException();
        }

        /// <summary>
        /// The cancellation source reaches only the text, CSV and WMI log states, the text log
        /// backup state and the digital signature state; every other state ignores it.
        /// </summary>
        public static BaseMonitorStateDat GetState(HostModel host, TemplateModel template, CancellationTokenSource cts)
        {
            switch (template.Type)
            {
                // Log Monitors
                case TemplateTypes.TextLogMonitor:
                {
                    // Same cast rule as in Create: the type model must be a LogMonitorModel.
                    switch (((LogMonitorModel)template.TypeModel).LogType)
                    {
                        case LogTypes.EventLog:
                        {
                            return new EventLogMonitorStateDat(host, template);
                        }
                        case LogTypes.Syslog:
                        {
                            return new SyslogMonitorStateDat(host, template);
                        }
                        case LogTypes.TextLog:
                        case LogTypes.CSVLog:
                        case LogTypes.WMILog:
                        {
                            return new TextLogMonitorStateDat(host, template, cts);
                        }
                        case LogTypes.GraphAuditLog:
                        {
                            return new GraphAuditLogMonitorStateDat(host, template);
                        }
                    }

                    // An unmatched log type breaks out to the default BaseMonitorStateDat at the
                    // end, not the throw that Create uses.
                    break;
                }
                case TemplateTypes.TextLogConsolidation:
                {
                    switch (((LogConsolidationModel)template.TypeModel).LogType)
                    {
                        case LogTypes.EventLog:
                        {
                            return new EventLogConsolidationStateDat(host, template);
                        }
                        case LogTypes.Syslog:
                        {
                            // Syslog consolidation keeps only the plain base state, with no filter
                            // list.
                            return new BaseMonitorStateDat(host, template);
                        }
                        case LogTypes.TextLog:
                        case LogTypes.CSVLog:
                        case LogTypes.WMILog:
                        {
                            return new TextLogConsolidationStateDat(host, template, cts);
                        }
                        case LogTypes.GraphAuditLog:
                        {
                            return new GraphAuditLogConsolidationStateDat(host, template);
                        }
                    }

                    // As with monitors, an unmatched log type falls through to the default state.
                    break;
                }
                case TemplateTypes.TextLogBackup:
                {
                    switch (((LogBackupModel)template.TypeModel).LogType)
                    {
                        case LogTypes.EventLog:
                        {
                            return new EventLogBackupStateDat(host, template);
                        }
                        case LogTypes.TextLog:
                        {
                            return new TextLogBackupStateDat(host , template , cts);
                        }
                    }

                    // Unlike the other two log groups, an unmatched backup log type throws, as
                    // Create does.
                    throw new NotImplementedException();
                }
                case TemplateTypes.LogBackup:
                {
                    // LogBackup also gets the plain base state.
                    return new BaseMonitorStateDat(host, template);
                }
                case TemplateTypes.AccountLockouts:
                {
                    return new AccountLockoutMonitorStateDat(host, template);
                }
                case TemplateTypes.LogonMonitor:
                {
                    return new LogonMonitorStateDat(host, template);
                }
                case TemplateTypes.CpuMonitor:
                {
                    return new CpuMonitorStateDat(host, template);
                }
                case TemplateTypes.MemoryMonitor:
                {
                    return new MemoryMonitorStateDat(host, template);
                }
                // Both disk space variants share one state class though Create builds a different
                // monitor for each.
                case TemplateTypes.DiskSpace:
                case TemplateTypes.DiskSpaceShares:
                {
                    return new DiskSpaceMonitorStateDat(host, template);
                }
                // Eight template types share the plain collection state, which keeps a collection
                // result but no type-specific data.
                case TemplateTypes.FileMonitor:
                case TemplateTypes.DirectoryCleaner:
                case TemplateTypes.DirectoryWatcher:
                case TemplateTypes.DirectorySize:
                case TemplateTypes.FileIntegrity:
                case TemplateTypes.FileConsolidation:
                case TemplateTypes.Smart:
                case TemplateTypes.DefragAnalysis:
                {
                    return new BaseCollectionMonitorStateDat(host, template);
                }
                case TemplateTypes.DigitalSignature:
                {
                    return new DigitalSignatureMonitorStateDat(host, template, cts);
                }
                case TemplateTypes.WindowsSSLCertificate:
                {
                    return new WindowsSSLCertificateMonitorStateDat(host, template);
                }
                case TemplateTypes.SNMPGetMonitor:
                {
                    return new SnmpGetMonitorStateDat(host, template);
                }
            }

            // Default for every type without a case, including network, registry, AD, SSH,
            // PowerShell and task templates.
            return new BaseMonitorStateDat(host, template);
        }
    }
}
