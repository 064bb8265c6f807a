using ServerManagerLibrary;
using ServerManagerWindowsLibrary.LogRepository;
using System;
using System.Threading;
using XPlatformShared;

namespace ServerManagerService
{
	/// <summary>
	/// Picks the syslog store for a host from the type of a data provider's model. There is no
	/// SQL Server syslog store.
	/// </summary>
	public static class SyslogRepositoryFactory
	{
		/// <summary>
		/// Targets the primary data provider.
		/// </summary>
		public static IRepositorySyslog Create(string host, IBaseLogger logger, CancellationToken cancellationToken)
		{
			return Create(host, DataProvidersObject.Instance.dat.PrimaryModel, logger, cancellationToken);
		}

		/// <summary>
		/// Targets the archive data provider.
		/// </summary>
		public static IRepositorySyslog CreateArchive(string host, IBaseLogger logger, CancellationToken cancellationToken)
		{
			return Create(host, DataProvidersObject.Instance.dat.ArchiveModel, logger, cancellationToken);
		}

		public static IRepositorySyslog Create(string host, DataProviderModel dpModel, IBaseLogger logger, CancellationToken cancellationToken)
		{
			// The primary provider is matched by reference; any other provider passes its name as
			// the auxiliary value.
			bool primary = dpModel == DataProvidersObject.Instance.dat.PrimaryModel;
			switch (dpModel.TypeModel)
			{
				case MySqlDataProviderModel mySql:
					return primary
						? new MySqlSyslogRepository(host, mySql, logger, cancellationToken)
						: new MySqlSyslogRepository(host, mySql, dpModel.Name, logger, cancellationToken);
				case ElasticSearchDataProviderModel elasticSearch:
					return primary
						? new ElasticSearchSyslogRepository(host, elasticSearch, logger, cancellationToken)
						: new ElasticSearchSyslogRepository(host, elasticSearch, dpModel.Name, logger, cancellationToken);
				case FileSystemDataProviderModel fileSystem:
					return primary
						? new FileSystemSyslogRepository(host, fileSystem, logger, cancellationToken)
						: new FileSystemSyslogRepository(host, fileSystem, dpModel.Name, logger, cancellationToken);
				case SqliteDataProviderModel sqlite:
					return primary
						? new SqliteSyslogDatabase(host, sqlite, logger, cancellationToken)
						: new SqliteSyslogDatabase(host, sqlite, dpModel.Name, logger, cancellationToken);
				default:
					throw new NotImplementedException();
			}
		}
	}
}
