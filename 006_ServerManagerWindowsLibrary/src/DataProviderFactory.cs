/*
 * Picks a concrete IDataProvider from the model's Type, casting model.TypeModel to that type's
 * settings class and passing the logger and cancellation token through.
 */
namespace ServerManagerWindowsLibrary
{
	using ServerManagerLibrary;
	using System;
	using System.Threading;
	using XPlatformShared;

	public static class DataProviderFactory
	{
		public static IDataProvider Create(DataProviderModel model, IBaseLogger logger, CancellationToken cancellationToken)
		{
			if (null == model)
				throw new ArgumentNullException(nameof(model));

			switch (model.Type)
			{
				case DataProviderTypes.SqlAzure:
					throw new NotImplementedException();

				case DataProviderTypes.SqlServer:
					// The cast throws InvalidCastException unless TypeModel holds the settings
					// class that matches Type, so the two fields must agree.
					return new SqlServer((SqlServerDataProviderModel)model.TypeModel, logger, cancellationToken);

				case DataProviderTypes.MySql:
					return new MySql((MySqlDataProviderModel)model.TypeModel, logger, cancellationToken);

				case DataProviderTypes.MariaDb:
					throw new NotImplementedException();

				case DataProviderTypes.Oracle:
					throw new NotImplementedException();

				case DataProviderTypes.Sqlite:
					return new Sqlite((SqliteDataProviderModel)model.TypeModel, logger, cancellationToken);

				default:
					throw new NotImplementedException();
			}
		}
	}
}
