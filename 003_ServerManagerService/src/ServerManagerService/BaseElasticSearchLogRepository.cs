using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using ServerManagerLibrary;
using ServerManagerWindowsLibrary;
using XPlatformShared;
#if UNIVERSAL
using Nest.JsonNetSerializer;
#endif

namespace ServerManagerService
{
    public abstract class BaseElasticSearchLogRepository<T, D> : IDisposable where T : ServerManagerLibrary.BaseEntry where D: BaseElasticSearchEntryDoc
    {
        protected ElasticSearchBase db;
        protected DateTime oldestDT;
        protected DateTime latestDT;
        protected string auxiliary;
        protected ServerManagerLibrary.ElasticSearchDataProviderModel model;
        protected CancellationToken cancellationToken;
        private readonly XPlatformShared.IBaseLogger logger;

        protected abstract T CreateInstance(int id, D entryDoc);
        protected abstract T CreateInstance(int id, string auxiliary, D entryDoc);

        public ServerManagerLibrary.ListModel<ServerManagerLibrary.ColumnModel> ColumnModels { get; set; }
        protected int batchSize = 1000;
        protected List<D> bulkInsertQueue;
        protected int dataReaderId;
        protected IEnumerator<D> dbReader;

        protected BaseElasticSearchLogRepository(ServerManagerLibrary.ElasticSearchDataProviderModel model,  XPlatformShared.IBaseLogger logger, CancellationToken cancellationToken)
        {
            this.model = model;
            this.logger = logger;
            this.cancellationToken = cancellationToken;
            this.db = new ElasticSearchBase(model, logger, cancellationToken);

            db.Open();
        }

        protected BaseElasticSearchLogRepository(ServerManagerLibrary.ElasticSearchDataProviderModel model, string auxilary, XPlatformShared.IBaseLogger logger, CancellationToken cancellationToken) : this(model, logger, cancellationToken)
        {
            this.auxiliary = auxilary;
        }

        protected async Task BulkAsync()
        {
            var response = await BulkAsyncImpl();
            this.bulkInsertQueue.Clear();
            if (Logger.Instance.LogDebug) Log(XPlatformShared.Level.DEBUG, response.DebugInformation);
            if (response.Errors)
            {
                throw new Exception(Resources.ELASTIC_BULK_INSERT_ERROR);
            }
        }

        protected abstract Task<Nest.BulkResponse> BulkAsyncImpl();

        public async Task DeleteAsync()
        {
            try
            {
                var response = await DeleteAsyncImpl();
                Log(XPlatformShared.Level.ERROR, Resources.DELETED_X_ENTRIES, new Dictionary<string, object>() { { Resources.COUNT, response.Deleted } });
            }
            catch(Exception ex)
            {
                Log(XPlatformShared.Level.ERROR, Resources.ELASTIC_DELETE_ERROR, new Dictionary<string, object>() { { Resources.LOG, this.LogName }, { Resources.ERROR, ex.Message } });
            }
        }

        protected abstract Task<Nest.DeleteByQueryResponse> DeleteAsyncImpl();

        public void Dispose()
        {
            if (dbReader != null)
            {
                dbReader.Dispose();
                dbReader = null;
            }
            if (db != null)
            {
                db.Close();
                db = null;
            }
        }

        public FilterExecuter<T> CreateFilterExecutor(ServerManagerLibrary.FilterModel filterModel)
        {
            return new FilterExecuter<T>(filterModel);
        }

        public string GetConnectionInformation()
        {
            return model.Uri ?? "";
        }

        public string DataProviderName
        {
            get
            {
                return auxiliary;
            }
        }

        public string Database
        {
            get { return model.Uri; }
        }

        public ServerManagerLibrary.BaseDataProviderModel BaseDataProviderModel
        {
            get { return model; }
        }

        public string Host { get; set; }

        public string LogName { get; set; }

        public void Open()
        {
            db.Open();
        }

        public void Open(DateTime oldestDT, DateTime latestDT)
        {
            this.oldestDT = oldestDT;
            this.latestDT = latestDT;
            db.Open();
        }

        public void Close() { }

        public void CloseSession()
        {
            if (bulkInsertQueue != null)
            {
                bulkInsertQueue = null;
            }
        }

        public void StartArchiveSession(DateTime oldestDT, DateTime latestDT)
        {
            this.oldestDT = oldestDT;
            this.latestDT = latestDT;
        }

        public void CommitArchiveSession()
        {

        }

        public void SetFlag(int[] ids, XPlatformShared.Data.FlagTypes flag)
        {
            throw new NotImplementedException();
        }

        public void SetNotes(ServerManagerLibrary.BaseEntry e)
        {
            throw new NotImplementedException();
        }

        protected void Log(XPlatformShared.Level level, string message)
        {
            if (this.logger != null)
            {
                this.logger.Log(level, "[" + this.GetType().Name + "] " + message);
            }
        }
        protected void Log(XPlatformShared.Level level, string message, Dictionary<string, object> kvps)
        {
            if (this.logger != null)
            {
                this.logger.Log(level, "[" + this.GetType().Name + "] " + message, kvps);
            }
        }

        public int GetCountYesterday()
        {
            return 0;
        }

        public void CommitAndContinue()
        {
            throw new NotImplementedException();
        }
    }
}
