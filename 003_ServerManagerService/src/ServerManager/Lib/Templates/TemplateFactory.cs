/*
 * Maps a TemplateTypes value to the configuration class that parses that template from a binary
 * reader. The caller supplies the type, and the reader must sit at the start of that template's
 * data. Each constructor reads its section in order and leaves the reader just past it. Any type
 * without a case throws NotImplementedException, so a new TemplateTypes member also needs a case
 * here.
 */
using System.IO;

namespace ServerManager.Lib.Templates
{
	public static class TemplateFactory
	{
		/// <summary>
		/// Returns a new object already filled from br, with the class chosen only by type. For
		/// example, TemplateTypes.Smtp builds SmtpTemplateCfg, which hands br to the base, then
		/// reads the error-rate block, its version byte and the SMTP fields in turn.
		/// </summary>
		public static BaseTemplateTypeCfg CreateBaseCfg(TemplateTypes type, BinaryReader br)
		{
			switch (type)
			{
				// Disk Monitors
				case TemplateTypes.Defrag:
					return new DiskMonitors.Defrag.DefragTemplateCfg(br);
				case TemplateTypes.DirectoryCleaner:
					return new DiskMonitors.DirectoryCleaner.DirectoryCleanerTemplateCfg(br);
				case TemplateTypes.DirectorySize:
					return new DiskMonitors.DirectorySize.DirectorySizeTemplateCfg(br);
				case TemplateTypes.FileCount:
					return new DiskMonitors.FileCount.FileCountTemplateCfg(br);
				// FileSize is grouped with the disk monitors but its class comes from the text-log
				// namespace.
				case TemplateTypes.FileSize:
					return new LogMonitors.TextLog.FileSize.FileSizeTemplateCfg(br);
				case TemplateTypes.DirectoryWatcher:
					return new DiskMonitors.DirectoryWatcher.DirectoryWatcherTemplateCfg(br);
				case TemplateTypes.DirectorySizeWatcher:
					return new DiskMonitors.DirectorySizeWatcher.DirectorySizeWatcherTemplateCfg(br);
				case TemplateTypes.DiskSpace:
					return new DiskMonitors.DiskSpace.DiskSpaceTemplateCfg(br);
				case TemplateTypes.Smart:
					return new DiskMonitors.Smart.SmartTemplateCfg(br);

				// Server Monitors
				case TemplateTypes.ActiveDirectory:
					return new ServerMonitors.ActiveDirectory.ActiveDirectoryTemplateCfg(br);
				case TemplateTypes.Dns:
					return new ServerMonitors.Dns.DnsTemplateCfg(br);
				case TemplateTypes.Dnsbl:
					return new ServerMonitors.Dnsbl.DnsblTemplateCfg(br);
				case TemplateTypes.DomainExpiration:
					return new ServerMonitors.DomainExpiration.DomainExpirationTemplateCfg(br);
				// Ping maps to PingTemplateCfg; the summary-report options class in the same
				// folder is never created by this factory.
				case TemplateTypes.Ping:
					return new ServerMonitors.Ping.PingTemplateCfg(br);
				case TemplateTypes.Cpu:
					return new ServerMonitors.Cpu.CpuTemplateCfg(br);
				case TemplateTypes.Memory:
					return new ServerMonitors.Memory.MemoryTemplateCfg(br);
				case TemplateTypes.Http:
					return new ServerMonitors.Http.HttpTemplateCfg(br);
				// Its version 1 data has no port, so the constructor falls back to port 443.
				case TemplateTypes.SslCertExpiration:
					return new ServerMonitors.SslCertExpiration.SslCertExpirationTemplateCfg(br);
				case TemplateTypes.Ftp:
					return new ServerMonitors.Ftp.FtpTemplateCfg(br);
				case TemplateTypes.Tcp:
					return new ServerMonitors.Tcp.TcpTemplateCfg(br);
				case TemplateTypes.Imap:
					return new ServerMonitors.Imap.ImapTemplateCfg(br);
				case TemplateTypes.Pop3:
					return new ServerMonitors.Pop3.Pop3TemplateCfg(br);
				case TemplateTypes.Smtp:
					return new ServerMonitors.Smtp.SmtpTemplateCfg(br);
				case TemplateTypes.Email:
					return new ServerMonitors.Email.EmailTemplateCfg(br);
				case TemplateTypes.MySql:
					return new ServerMonitors.MySql.MySqlTemplateCfg(br);
				case TemplateTypes.Odbc:
					return new ServerMonitors.Odbc.OdbcTemplateCfg(br);
				case TemplateTypes.Oracle:
					return new ServerMonitors.Oracle.OracleTemplateCfg(br);
				case TemplateTypes.SqlServer:
					return new ServerMonitors.SqlServer.SqlServerTemplateCfg(br);
				case TemplateTypes.WindowsService:
					return new ServerMonitors.WindowsService.WindowsServiceTemplateCfg(br);
				case TemplateTypes.CreateProcess:
					return new ServerMonitors.CreateProcess.CreateProcessTemplateCfg(br);
				case TemplateTypes.Process:
					return new ServerMonitors.Process.ProcessTemplateCfg(br);
				case TemplateTypes.SnmpGet:
					return new ServerMonitors.SnmpGet.SnmpGetTemplateCfg(br);
				case TemplateTypes.Registry:
					return new ServerMonitors.Registry.RegistryTemplateCfg(br);
				// WindowsSslCertExpiration, DigitalSignatureExpiration and AccountLockout are
				// listed among server monitors but live outside the ServerMonitors namespace.
				case TemplateTypes.WindowsSslCertExpiration:
					return new WindowsSslCertExpiration.WindowsSslCertExpirationTemplateCfg(br);
				case TemplateTypes.DigitalSignatureExpiration:
					return new DigitalSignatureExpiration.DigitalSignatureExpirationTemplateCfg(br);
				case TemplateTypes.AccountLockout:
					return new AccountLockout.AccountLockoutTemplateCfg(br);
				case TemplateTypes.ProcessResources:
					return new ServerMonitors.ProcessResources.ProcessResourcesTemplateCfg(br);
				// TempFilesTemplateCfg derives directly from BaseTemplateTypeCfg, so no error-rate
				// block is read for it.
				case TemplateTypes.TempFiles:
					return new TempFiles.TempFilesTemplateCfg(br);
				case TemplateTypes.Throughput:
					return new ServerMonitors.Throughput.ThroughputTemplateCfg(br);

				// Log Monitors
				case TemplateTypes.FileConsolidation:
					return new LogMonitors.FileConsolidation.FileConsolidationTemplateCfg(br);
				case TemplateTypes.EventLogConsolidation:
					return new LogMonitors.EventLog.Consolidation.EventLogConsolidationTemplateCfg(br);
				case TemplateTypes.EventLogBackup:
					return new LogMonitors.EventLog.Backup.EventLogBackupTemplateCfg(br);
				case TemplateTypes.LogRepositoryRetentionPolicy:
					return new LogMonitors.LogRepositoryRetentionPolicy.LogRepositoryRetentionPolicyTemplateCfg(br);
				case TemplateTypes.EventLogMonitor:
					return new LogMonitors.EventLog.Monitor.EventLogMonitorTemplateCfg(br);
				// Ntp is grouped with the log monitors here, but its class sits directly under
				// Templates.
				case TemplateTypes.Ntp:
					return new Ntp.NtpTemplateCfg(br);
				case TemplateTypes.SyslogBackup:
					return new LogMonitors.Syslog.Backup.SyslogBackupTemplateCfg(br);
				case TemplateTypes.SyslogConsolidation:
					return new LogMonitors.Syslog.Consolidation.SyslogConsolidationTemplateCfg(br);
				case TemplateTypes.SyslogMonitor:
					return new LogMonitors.Syslog.Monitor.SyslogMonitorTemplateCfg(br);
				case TemplateTypes.TextLogConsolidation:
					return new LogMonitors.TextLog.Consolidation.TextLogConsolidationTemplateCfg(br);
				case TemplateTypes.TextLogMonitor:
					return new LogMonitors.TextLog.Monitor.TextLogMonitorTemplateCfg(br);
				case TemplateTypes.IdleFile:
					return new LogMonitors.TextLog.IdleFile.IdleFileTemplateCfg(br);

				// Snmp Traps
				case TemplateTypes.SnmpTrap:
					return new SnmpTraps.SnmpTrapTemplateCfg(br);

				// PerformanceCounter sits outside the grouped sections; its summary-report options
				// class is not created here.
				case TemplateTypes.PerformanceCounter:
					return new ServerMonitors.PerformanceCounter.PerformanceCounterTemplateCfg(br);


				// Reached by any value with no case above, including out-of-range integers cast to
				// TemplateTypes. Nothing is read from br before the throw.
				default: throw new System.NotImplementedException();
			}
		}
	}
}
