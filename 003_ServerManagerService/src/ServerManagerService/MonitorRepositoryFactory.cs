using ServerManagerLibrary;
using ServerManagerWindowsLibrary.LogRepository;
using System;
using System.Threading;
using XPlatformShared;

namespace ServerManagerService
{
	/// <summary>
	/// Picks the store of a monitor's rows (a table per host and template, with the monitor's
	/// columns) from the type of a data provider's model: SQLite or MySQL.
	/// </summary>
	public static class MonitorRepositoryFactory
	{
		/// <summary>
		/// Targets the primary data provider.
		/// </summary>
		public static IRepositoryDataRow Create(MonitorModel monitorModel, ListModel<ColumnModel> columnModels, IBaseLogger logger, CancellationToken cancellationToken)
		{
			return Create(monitorModel, columnModels, DataProvidersObject.Instance.dat.PrimaryModel, logger, cancellationToken);
		}

		public static IRepositoryDataRow Create(MonitorModel monitorModel, ListModel<ColumnModel> columnModels, DataProviderModel dpModel, IBaseLogger logger, CancellationToken cancellationToken)
		{
			// The primary provider is matched by reference; any other provider passes its name as
			// the auxiliary value.
			bool primary = dpModel == DataProvidersObject.Instance.dat.PrimaryModel;
			switch (dpModel.TypeModel)
			{
				case MySqlDataProviderModel mySql:
					return primary
						? new MySqlMonitorRepository(monitorModel, columnModels, mySql, logger, cancellationToken)
						: new MySqlMonitorRepository(monitorModel, columnModels, mySql, dpModel.Name, logger, cancellationToken);
				case SqliteDataProviderModel sqlite:
					return primary
						? new SqliteMonitorRepository(monitorModel, columnModels, sqlite, logger, cancellationToken)
						: new SqliteMonitorRepository(monitorModel, columnModels, sqlite, dpModel.Name, logger, cancellationToken);
				default:
					throw new NotImplementedException();
			}
		}
	}
}
