/*
 * Chooses the SNMP trap repository class for a data provider from the runtime type of its
 * TypeModel. The overloads without a provider use the primary model and CreateArchive uses the
 * archive model, and every path ends in the three-argument Create.
 */
using ServerManagerLibrary;
using ServerManagerWindowsLibrary.LogRepository;
using System.Threading;
using XPlatformShared;

namespace ServerManagerService
{
	public static class SnmpTrapRepositoryFactory
	{
		public static IRepositorySnmpTrap Create(string host, IBaseLogger logger, CancellationToken cancellationToken)
		{
			return SnmpTrapRepositoryFactory.Create(host, DataProvidersObject.Instance.dat.PrimaryModel, logger, cancellationToken);
		}

		public static IRepositorySnmpTrap Create(HostModel host, IBaseLogger logger, CancellationToken cancellationToken)
		{
			// Only the host's Name is used.
			return SnmpTrapRepositoryFactory.Create(host.Name, DataProvidersObject.Instance.dat.PrimaryModel, logger, cancellationToken);
		}

		public static IRepositorySnmpTrap Create(string host, DataProviderModel dpModel, IBaseLogger logger, CancellationToken cancellationToken)
		{
			// Each branch passes the provider name as an extra argument only when dpModel is not
			// the primary model; the primary model gets the constructor without it.
			if (dpModel.TypeModel is SqlServerDataProviderModel sqlServerDataProviderModel)
			{
				// The check uses == against the current PrimaryModel instance.
				if (dpModel == DataProvidersObject.Instance.dat.PrimaryModel)
				{
					return new SqlServerSnmpTrapRepository(host, sqlServerDataProviderModel, logger, cancellationToken);
				}
				return new SqlServerSnmpTrapRepository(host, sqlServerDataProviderModel, dpModel.Name, logger, cancellationToken);
			}
			if (dpModel.TypeModel is MySqlDataProviderModel mySqlDataProviderModel)
			{
				if (dpModel == DataProvidersObject.Instance.dat.PrimaryModel)
				{
					return new MySqlSnmpTrapRepository(host, mySqlDataProviderModel, logger, cancellationToken);
				}
				return new MySqlSnmpTrapRepository(host, mySqlDataProviderModel, dpModel.Name, logger, cancellationToken);
			}
			if (dpModel.TypeModel is ElasticSearchDataProviderModel elasticSearchDataProviderModel)
			{
				if (dpModel == DataProvidersObject.Instance.dat.PrimaryModel)
				{
					return new ElasticSearchSnmpTrapRepository(host, elasticSearchDataProviderModel, logger, cancellationToken);
				}
				return new ElasticSearchSnmpTrapRepository(host, elasticSearchDataProviderModel, dpModel.Name, logger, cancellationToken);
			}
			if (dpModel.TypeModel is FileSystemDataProviderModel fileSystemDataProviderModel)
			{
				if (dpModel == DataProvidersObject.Instance.dat.PrimaryModel)
				{
					return new FileSystemSnmpTrapRepository(host, fileSystemDataProviderModel, logger, cancellationToken);
				}
				return new FileSystemSnmpTrapRepository(host, fileSystemDataProviderModel, dpModel.Name, logger, cancellationToken);
			}
			if (dpModel.TypeModel is SqliteDataProviderModel sqliteDataProviderModel)
			{
				if (dpModel == DataProvidersObject.Instance.dat.PrimaryModel)
				{
					return new SqliteSnmpTrapDatabase(host, sqliteDataProviderModel, logger, cancellationToken);
				}
				return new SqliteSnmpTrapDatabase(host, sqliteDataProviderModel, dpModel.Name, logger, cancellationToken);
			}
			// A TypeModel of none of the five checked types ends here with
			// NotImplementedException.
			throw new System.NotImplementedException();
		}

		public static IRepositorySnmpTrap CreateArchive(string host, IBaseLogger logger, CancellationToken cancellationToken)
		{
			// Dispatches the same way as for the primary model, passing the archive model's name
			// along whenever it is not also the primary.
			return SnmpTrapRepositoryFactory.Create(host, DataProvidersObject.Instance.dat.ArchiveModel, logger, cancellationToken);
		}
	}
}
