/*
 * Builds the graph audit log repository for a data provider by testing the provider's TypeModel
 * against each supported storage model in turn: SQL Server, MySQL, Elasticsearch, file system and
 * SQLite. The first match wins, and a model of any other type throws NotImplementedException.
 * Create without a model uses the primary provider and CreateArchive uses the archive provider,
 * and both go through the same selection.
 */
namespace ServerManagerService;

using System;
using System.Threading;
using XPlatformShared;
using ServerManagerWindowsLibrary.LogRepository;
using ServerManagerLibrary;
using ServerManagerWindowsLibrary;

public static class GraphAuditLogRepositoryFactory
{
    public static IRepositoryGraphAuditLog Create(string host, string log, ISenderLogger logger, CancellationToken cancellationToken)
    {
        return Create(host, log, DataProvidersObject.Instance.dat.PrimaryModel, logger, cancellationToken);
    }

    /// <summary>
    /// When dpModel compares equal to the primary model, the repository is built without a name;
    /// any other provider, such as the archive one, passes dpModel.Name as an extra argument. In
    /// the file-system case, that argument reaches FileSystemGraphAuditLogRepository in the same
    /// position as the auxiliary value that FileSystemGenericRepository forwards.
    /// </summary>
    public static IRepositoryGraphAuditLog Create(string host, string log, DataProviderModel dpModel, ISenderLogger logger, CancellationToken cancellationToken)
    {
        SqlServerDataProviderModel? ssqlModel = dpModel.TypeModel as SqlServerDataProviderModel;
        if (ssqlModel != null)
        {
            if (dpModel == DataProvidersObject.Instance.dat.PrimaryModel)
                return new SqlServerGraphAuditLogRepository(host, log, ssqlModel, logger, cancellationToken);
            return new SqlServerGraphAuditLogRepository(host, log, ssqlModel, dpModel.Name, logger, cancellationToken);
        }
        MySqlDataProviderModel? msqlModel = dpModel.TypeModel as MySqlDataProviderModel;
        if (msqlModel != null)
        {
            if (dpModel == DataProvidersObject.Instance.dat.PrimaryModel)
                return new MySqlGraphAuditLogRepository(host, log, msqlModel, logger, cancellationToken);
            return new MySqlGraphAuditLogRepository(host, log, msqlModel, dpModel.Name, logger, cancellationToken);
        }
        ElasticSearchDataProviderModel? esModel = dpModel.TypeModel as ElasticSearchDataProviderModel;
        if (esModel != null)
        {
            if (dpModel == DataProvidersObject.Instance.dat.PrimaryModel)
                return new ElasticSearchGraphAuditLogRepository(host, log, esModel, logger, cancellationToken);
            return new ElasticSearchGraphAuditLogRepository(host, log, esModel, dpModel.Name, logger, cancellationToken);
        }

        FileSystemDataProviderModel? fsModel = dpModel.TypeModel as FileSystemDataProviderModel;
        if (fsModel != null)
        {
            if (dpModel == DataProvidersObject.Instance.dat.PrimaryModel)
                return new FileSystemGraphAuditLogRepository(host, log, fsModel, logger, cancellationToken);
            return new FileSystemGraphAuditLogRepository(host, log, fsModel, dpModel.Name, logger, cancellationToken);
        }

        SqliteDataProviderModel? sqliteModel = dpModel.TypeModel as SqliteDataProviderModel;
        if (sqliteModel != null)
        {
            if (dpModel == DataProvidersObject.Instance.dat.PrimaryModel)
                return new SqliteGraphAuditLogDatabase(host, log, sqliteModel, logger, cancellationToken);
            return new SqliteGraphAuditLogDatabase(host, log, sqliteModel, dpModel.Name, logger, cancellationToken);
        }

        throw new NotImplementedException();
    }

    /// <summary>
    /// Unless the archive model compares equal to the primary model, the repository receives the
    /// archive provider's name as its extra argument.
    /// </summary>
    public static IRepositoryGraphAuditLog CreateArchive(string host, string log, ISenderLogger logger, CancellationToken cancellationToken)
    {
        return Create(host, log, DataProvidersObject.Instance.dat.ArchiveModel, logger, cancellationToken);
    }
}
