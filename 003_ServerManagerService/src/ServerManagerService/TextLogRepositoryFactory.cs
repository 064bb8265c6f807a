using ServerManagerLibrary;
using ServerManagerWindowsLibrary.LogRepository;
using System;
using System.Threading;
using XPlatformShared;

namespace ServerManagerService
{
	/// <summary>
	/// Picks the store of a host's text log (by its path) from the type of a data provider's
	/// model. There is no SQL Server text log store.
	/// </summary>
	public static class TextLogRepositoryFactory
	{
		/// <summary>
		/// Targets the primary data provider.
		/// </summary>
		public static IRepositoryTextLog Create(string host, string log, ISenderLogger logger, CancellationToken cancellationToken)
		{
			return Create(host, log, DataProvidersObject.Instance.dat.PrimaryModel, logger, cancellationToken);
		}

		/// <summary>
		/// Targets the archive data provider.
		/// </summary>
		public static IRepositoryTextLog CreateArchive(string host, string log, ISenderLogger logger, CancellationToken cancellationToken)
		{
			return Create(host, log, DataProvidersObject.Instance.dat.ArchiveModel, logger, cancellationToken);
		}

		public static IRepositoryTextLog Create(string host, string log, DataProviderModel dpModel, ISenderLogger logger, CancellationToken cancellationToken)
		{
			// The primary provider is matched by reference; any other provider passes its name as
			// the auxiliary value.
			bool primary = dpModel == DataProvidersObject.Instance.dat.PrimaryModel;
			switch (dpModel.TypeModel)
			{
				case MySqlDataProviderModel mySql:
					return primary
						? new MySqlTextLogRepository(host, log, mySql, logger, cancellationToken)
						: new MySqlTextLogRepository(host, log, mySql, dpModel.Name, logger, cancellationToken);
				case ElasticSearchDataProviderModel elasticSearch:
					return primary
						? new ElasticSearchTextLogRepository(host, log, elasticSearch, logger, cancellationToken)
						: new ElasticSearchTextLogRepository(host, log, elasticSearch, dpModel.Name, logger, cancellationToken);
				case FileSystemDataProviderModel fileSystem:
					return primary
						? new FileSystemTextLogRepository(host, log, fileSystem, logger, cancellationToken)
						: new FileSystemTextLogRepository(host, log, fileSystem, dpModel.Name, logger, cancellationToken);
				case SqliteDataProviderModel sqlite:
					return primary
						? new SqliteTextLogDatabase(host, log, sqlite, logger, cancellationToken)
						: new SqliteTextLogDatabase(host, log, sqlite, dpModel.Name, logger, cancellationToken);
				default:
					throw new NotImplementedException();
			}
		}
	}
}
