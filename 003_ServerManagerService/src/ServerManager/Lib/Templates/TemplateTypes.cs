/*
 * Gives each template type an explicit ushort code. The codes are grouped into blocks by their
 * leading digit, from 1000s up to 7000s, so related types sit in the same thousand. The codes
 * inside a block are not always consecutive.
 */
namespace ServerManager.Lib.Templates {
	public enum TemplateTypes : ushort {
		/// <summary>
		/// Every code is set by hand, so moving or inserting a member leaves every other member's
		/// number unchanged. A new member needs a code that no member uses yet.
		/// </summary>
		Ping = 1001,
		ActiveDirectory = 1002,
		Dns = 1003,
		Ftp = 1004,
		Tcp = 1006,

		Cpu = 1011,
		Memory = 1012,
		Throughput = 1013,
		
		Http = 1021,
		DomainExpiration = 1022,
		SslCertExpiration = 1023,
		DigitalSignatureExpiration = 1024,

		Smtp = 1031,
		Imap = 1032,
		Pop3 = 1033,
		Dnsbl = 1034,
		Email = 1035,

		SqlServer = 1041,
		MySql = 1042,
		Oracle = 1043,
		Odbc = 1044,

		TempFiles = 2001,
		WindowsService = 2002,
		Process = 2003,
		Ntp = 2004,
		ProcessResources = 2005,
		Registry = 2006,
		WindowsSslCertExpiration = 2007,
		AccountLockout = 2008,
		PerformanceCounter = 2009,

		DiskSpace = 3001,
		Smart = 3002,
		Defrag = 3003,

		DirectorySize = 4001,
		DirectoryCleaner = 4002,
		DirectoryWatcher = 4003,
		FileCount = 4004,
		FileSize = 4005,
		DirectorySizeWatcher = 4006,

		CreateProcess = 5001,
		
		SnmpGet = 6001,
		SnmpTrap = 6002,

		EventLogConsolidation = 7001,
		EventLogMonitor = 7003,
		EventLogBackup = 7004,
		SyslogConsolidation = 7101,
		SyslogMonitor = 7103,
		SyslogBackup = 7104,
		FileSizeMonitor = 7201,
		IdleFile = 7202,
		FileConsolidation = 7206,

		LogRepositoryRetentionPolicy = 7207,
		TextLogConsolidation = 7301,
		TextLogMonitor = 7303,

		/// <summary>
		/// All is 65535, the largest ushort, and it lies far above every per-type code, so it
		/// cannot clash with any of them.
		/// </summary>
		All = 65535
	}
}
