/*
 * Chooses and builds the event log repository for a host and log name. With no host and no data
 * provider model, the log string is treated as a file path and opened with an .evtx parser,
 * decompressing .zip files first. Otherwise the provider's type model selects a SQL Server, MySQL,
 * Elasticsearch, file system or SQLite repository. Repositories for the primary provider are built
 * without a provider name, and all others receive the provider's Name. Create without a model and
 * CreateArchive use the primary and archive providers respectively.
 */
using ServerManagerLibrary;
using ServerManagerWindowsLibrary.LogRepository;
using System;
using System.IO;
using XPlatformShared;
using XPlatformShared.IO;

namespace ServerManagerService
{
    public static class EventLogRepositoryFactory
    {
        /// <summary>
        /// Shortcut that resolves the primary data provider at call time.
        /// </summary>
        public static IRepositoryEventLog Create(string host, string log, ISenderLogger logger, System.Threading.CancellationToken cancellationToken)
        {
            return Create(host, log, DataProvidersObject.Instance.dat.PrimaryModel, logger, cancellationToken);
        }

        public static IRepositoryEventLog Create(string host, string log, DataProviderModel dpModel, ISenderLogger logger, System.Threading.CancellationToken cancellationToken)
        {
            // File mode needs both conditions; an empty host alone still goes through the provider
            // dispatch below.
            if (string.IsNullOrEmpty(host) && dpModel == null)
            {
                // evtx file only
                var fi = new FileInfo(log);
                // Extension matching ignores case. A .zip path is passed to XFile.Decompress, the
                // returned path is opened, and IsZipFile marks the parser.
                if (string.Compare(fi.Extension, ".evtx", true) == 0)
                {
                    // params using .evtx option
                    return new ServerManagerWindowsLibrary.Logs.Evt.EvtXParser(fi);
                }
                else if (string.Compare(fi.Extension, ".zip", true) == 0)
                {
                    // params using compression / .evtx
                    // extract the file .evtx
                    fi = new FileInfo(XFile.Decompress(log));

                    // params using .zip option
                    return new ServerManagerWindowsLibrary.Logs.Evt.EvtXParser(fi)
                    {
                        IsZipFile = true
                    };
                }

                // Any other extension in file mode is rejected, with the file path attached to the
                // message.
                throw new NotImplementedException(
                    ServerManagerLibrary.Resources.ERROR_FILE_EXTENSION_NOT_SUPPORTED
                    .AppendKvp(ServerManagerLibrary.Resources.FILE, log)
                    );
            }

            // The type checks run in a fixed order and the first matching type model wins. Each
            // branch compares dpModel with the primary model to decide whether to pass
            // dpModel.Name.
            var secure = dpModel.TypeModel as SqlServerDataProviderModel;
            if (secure != null)
            {
                // For the primary provider, the constructor overload without a name is used.
                if (dpModel == DataProvidersObject.Instance.dat.PrimaryModel)
                {
                    return new SqlServerEventLogRepository(
                        host,
                        log,
                        secure,
                        logger,
                        cancellationToken
                        );
                }

                return new SqlServerEventLogRepository(
                    host,
                    log,
                    secure,
                    dpModel.Name,
                    logger,
                    cancellationToken
                    );
            }

            var mySql = dpModel.TypeModel as MySqlDataProviderModel;
            if (mySql != null)
            {
                if (dpModel == DataProvidersObject.Instance.dat.PrimaryModel)
                {
                    return new MySqlEventLogRepository(
                        host,
                        log,
                        mySql,
                        logger,
                        cancellationToken
                        );
                }

                return new MySqlEventLogRepository(
                    host,
                    log,
                    mySql,
                    dpModel.Name,
                    logger,
                    cancellationToken
                    );
            }

            var eSearch = dpModel.TypeModel as ElasticSearchDataProviderModel;
            if (eSearch != null)
            {
                if (dpModel == DataProvidersObject.Instance.dat.PrimaryModel)
                {
                    return new ElasticSearchEventLogRepository(
                        host,
                        log,
                        eSearch,
                        logger,
                        cancellationToken
                        );
                }

                return new ElasticSearchEventLogRepository(
                    host,
                    log,
                    eSearch,
                    dpModel.Name,
                    logger,
                    cancellationToken
                    );
            }

            var fileSystem = dpModel.TypeModel as FileSystemDataProviderModel;
            if (fileSystem != null)
            {
                if (dpModel == DataProvidersObject.Instance.dat.PrimaryModel)
                {
                    return new FileSystemEventLogRepository(
                        host,
                        log,
                        fileSystem,
                        logger,
                        cancellationToken
                        );
                }

                return new FileSystemEventLogRepository(
                    host,
                    log,
                    fileSystem,
                    dpModel.Name,
                    logger,
                    cancellationToken
                    );
            }

            var sqlite = dpModel.TypeModel as SqliteDataProviderModel;
            if (sqlite != null)
            {
                if (dpModel == DataProvidersObject.Instance.dat.PrimaryModel)
                {
                    return new SqliteEventLogDatabase(
                        host,
                        log,
                        sqlite,
                        logger,
                        cancellationToken
                        );
                }

                return new SqliteEventLogDatabase(
                    host,
                    log,
                    sqlite,
                    dpModel.Name,
                    logger,
                    cancellationToken
                    );
            }

            // A type model that matches none of the five kinds throws NotImplementedException.
            throw new NotImplementedException();
        }

        /// <summary>
        /// Same as Create, but bound to the archive data provider model, resolved at call time.
        /// </summary>
        public static IRepositoryEventLog CreateArchive(string host, string log, ISenderLogger logger, System.Threading.CancellationToken cancellationToken)
        {
            return Create(host, log, DataProvidersObject.Instance.dat.ArchiveModel, logger, cancellationToken);
        }
    }
}
