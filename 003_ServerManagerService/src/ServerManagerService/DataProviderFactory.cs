/*
 * Picks the concrete IDataProvider for a DataProviderModel by switching on its Type, casting
 * TypeModel to the settings class for that type and passing the logger and cancellation token
 * through unchanged.
 */
using ServerManagerWindowsLibrary;
using System;
using System.Threading;
using ServerManagerLibrary;

namespace ServerManagerService
{
    public static class DataProviderFactory
    {
        public static IDataProvider Create(DataProviderModel model, XPlatformShared.IBaseLogger logger, CancellationToken cancellationToken)
        {
            if (model == null)
            {
                throw new ArgumentNullException("model");
            }

            // A TypeModel that is not the settings class matching Type fails the cast with an
            // InvalidCastException instead of reaching a provider.
            switch (model.Type)
            {
                case DataProviderTypes.SQLSERVER:
                    return new SqlServer((SqlServerDataProviderModel)model.TypeModel, logger, cancellationToken);

                case DataProviderTypes.MYSQL:
                   return new MySql((MySqlDataProviderModel)model.TypeModel, logger, cancellationToken);

                case DataProviderTypes.SQLITE:
                    return new Sqlite((SqliteDataProviderModel)model.TypeModel, logger, cancellationToken);

                // Any other provider type is rejected here rather than returning null.
                default:
                    throw new NotImplementedException();
            }
        }
    }
}
