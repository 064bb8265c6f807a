/*
 * Picks the repository implementation for a data provider model. The Type field selects the class,
 * and TypeModel is cast to that provider's settings type, then passed along with the logger and
 * cancellation token.
 */
using EvriVio;
using ServerManagerLibrary;
using System;
using System.Threading;
using XPlatformShared;
using DPT = ServerManagerLibrary.DataProviderTypes;

namespace ServerManagerService
{
  public static class RepositoryFactory
  {
    public static IRepository Create(DataProviderModel model, IBaseLogger logger, CancellationToken cancellationToken)
    {
      // A null model fails fast here. An unrecognised Type throws ArgumentOutOfRangeException, and
      // a TypeModel of the wrong class throws InvalidCastException from the cast.
      if (model == null) throw new ArgumentNullException(nameof(model));

      switch (model.Type)
      {
        case DPT.FileSystem:
          return new LMFileSystem((FileSystemDataProviderModel)model.TypeModel, logger, cancellationToken);
        case DPT.SqlServer:
          return new LMSqlServer((SqlServerDataProviderModel)model.TypeModel, logger, cancellationToken);
        case DPT.MySql:
          return new LMMySql((MySqlDataProviderModel)model.TypeModel, logger, cancellationToken);
        case DPT.ElasticSearch:
          return new LMElasticSearch((ElasticSearchDataProviderModel)model.TypeModel, logger, cancellationToken);
        case DPT.Sqlite:
          return new LMSqlite((SqliteDataProviderModel)model.TypeModel, logger, cancellationToken);
        default:
          throw new ArgumentOutOfRangeException(nameof(model));
      }
    }
  }
}
