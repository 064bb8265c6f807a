/*
 * Picks the log repository for a data provider configuration by testing the runtime type of its
 * TypeModel against four models: SQL Server, MySQL, file system and SQLite. Each branch passes
 * host, log, log type, the typed model, logger and cancellation token to the matching repository.
 * The provider's Name is added only when the configuration is not the primary model. Any other
 * model type throws NotImplementedException.
 */
using ServerManagerLibrary;
using ServerManagerWindowsLibrary.LogRepository;
using System;
using System.Threading;
using XPlatformShared;

namespace ServerManagerService
{
    public static class GenericRepositoryFactory
    {
        /// <summary>
        /// dpCfg is dereferenced at once, so it must be non-null. Its TypeModel decides the branch,
        /// and whether it is the primary model decides which constructor overload runs.
        /// </summary>
        public static IRepositoryLog<SiemEntry> Create(string host, string log, LogTypes logType, DataProviderModel dpCfg, ISenderLogger logger, CancellationToken cancellationToken)
        {
            if (dpCfg.TypeModel is SqlServerDataProviderModel)
            {
                SqlServerDataProviderModel m = dpCfg.TypeModel as SqlServerDataProviderModel;
                // The test uses == against DataProvidersObject.Instance.dat.PrimaryModel. The
                // primary provider gets the overload without a name, and every other provider
                // passes dpCfg.Name, for example an extra provider named Archive.
                if (dpCfg == DataProvidersObject.Instance.dat.PrimaryModel)
                {
                    return new SqlServerGenericRepository(host, log, logType, m, logger, cancellationToken);
                }
                else
                {
                    return new SqlServerGenericRepository(host, log, logType, m, dpCfg.Name, logger, cancellationToken);
                }
            }
            else if (dpCfg.TypeModel is MySqlDataProviderModel)
            {
                MySqlDataProviderModel m = dpCfg.TypeModel as MySqlDataProviderModel;
                if (dpCfg == DataProvidersObject.Instance.dat.PrimaryModel)
                {
                    return new MySqlGenericRepository(host, log, logType, m, logger, cancellationToken);
                }
                else
                {
                    return new MySqlGenericRepository(host, log, logType, m, dpCfg.Name, logger, cancellationToken);
                }
            }
            else if (dpCfg.TypeModel is FileSystemDataProviderModel)
            {
                FileSystemDataProviderModel m = dpCfg.TypeModel as FileSystemDataProviderModel;
                if (dpCfg == DataProvidersObject.Instance.dat.PrimaryModel)
                {
                    return new FileSystemGenericRepository(host, log, logType, m, logger, cancellationToken);
                }
                else
                {
                    return new FileSystemGenericRepository(host, log, logType, m, dpCfg.Name, logger, cancellationToken);
                }
            }
            else if (dpCfg.TypeModel is SqliteDataProviderModel)
            {
                SqliteDataProviderModel m = dpCfg.TypeModel as SqliteDataProviderModel;
                if (dpCfg == DataProvidersObject.Instance.dat.PrimaryModel)
                {
                    return new SqliteGenericDatabase(host, log, logType, m, logger, cancellationToken);
                }
                else
                {
                    return new SqliteGenericDatabase(host, log, logType, m, dpCfg.Name, logger, cancellationToken);
                }
            }
            else
            {
                // Reached for a null TypeModel, since the is tests fail for null, or for any model
                // type other than the four tested above.
                throw new NotImplementedException();
            }
        }
    }
}
