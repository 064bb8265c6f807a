/*
 * Builds the hash-check repository for a data provider configuration and supports only the SQL
 * Server and MySQL models. The primary model gets the constructor without a name, and any other
 * provider also passes its Name.
 */
using ServerManagerLibrary;
using ServerManagerWindowsLibrary.LogRepository;
using System;
using System.Threading;
using XPlatformShared;

namespace ServerManagerService
{
    public static class HashCheckRepositoryFactory
    {
        /// <summary>
        /// dpCfg is dereferenced at once, so it must be non-null. The == identity test against
        /// PrimaryModel picks the overload in each branch.
        /// </summary>
        public static IRepositoryHashCheck Create(string host, string log, LogTypes logType, DataProviderModel dpCfg, ISenderLogger logger, CancellationToken cancellationToken)
        {
            if (dpCfg.TypeModel is SqlServerDataProviderModel)
            {
                SqlServerDataProviderModel m = dpCfg.TypeModel as SqlServerDataProviderModel;
                if (dpCfg == DataProvidersObject.Instance.dat.PrimaryModel)
                {
                    return new SqlServerHashCheckRepository(host, log, logType, m, logger, cancellationToken);
                }
                else
                {
                    return new SqlServerHashCheckRepository(host, log, logType, m, dpCfg.Name, logger, cancellationToken);
                }
            }
            else if (dpCfg.TypeModel is MySqlDataProviderModel)
            {
                MySqlDataProviderModel m = dpCfg.TypeModel as MySqlDataProviderModel;
                if (dpCfg == DataProvidersObject.Instance.dat.PrimaryModel)
                {
                    return new MySqlHashCheckRepository(host, log, logType, m, logger, cancellationToken);
                }
                else
                {
                    return new MySqlHashCheckRepository(host, log, logType, m, dpCfg.Name, logger, cancellationToken);
                }
            }
            else
            {
                // File system, SQLite, a null TypeModel or any other model type lands here,
                // because only two provider kinds have hash-check repositories.
                throw new NotImplementedException();
            }
        }
    }
}
