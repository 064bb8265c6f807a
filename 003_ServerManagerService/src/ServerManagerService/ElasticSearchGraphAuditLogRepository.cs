/*
 * Stores and reads graph audit log entries in an Elasticsearch index through the NEST client,
 * scoped to one host and one log name: every query filters on the lowercased host key and the log
 * name. Writes add documents to a shared bulk queue, which is flushed when it reaches the batch
 * size or on commit. Reads fetch the newest entries, the oldest date, a count, pages by date or by
 * offset, or walk a cached enumerator that GetNext creates on its first call and clears when it
 * runs out. Each synchronous method blocks on its async counterpart with GetAwaiter().GetResult().
 */
using Nest;
using ServerManagerLibrary;
using ServerManagerWindowsLibrary;
using ServerManagerWindowsLibrary.LogRepository;
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;
using XPlatformShared;

namespace ServerManagerService
{
    /// <summary>
    /// Relies on inherited state: db.client for every request, bulkInsertQueue and batchSize for
    /// writes, auxiliary to choose a CreateInstance overload, dataReaderId and dbReader for
    /// iteration, and oldestDT/latestDT to bound GetNext.
    /// </summary>
    public class ElasticSearchGraphAuditLogRepository : BaseElasticSearchLogRepository<GraphAuditLogEntry, ElasticSearchGraphAuditLogEntryDoc>, IRepositoryGraphAuditLog
    {
        #region constructors
        /// <summary>
        /// Host holds the client id. Queries match it lowercased against HostKey, while
        /// RepositoryHost and FullName use it unchanged.
        /// </summary>
        public ElasticSearchGraphAuditLogRepository(string clientId, string log, ElasticSearchDataProviderModel model, ISenderLogger logger, CancellationToken cancellationToken) : base(model, logger, cancellationToken)
        {
            Host = clientId;
            LogName = log;
        }

        /// <summary>
        /// Passes the auxiliary value to the base. Read methods check whether auxiliary is null
        /// and, if it is set, build entries with the overload that carries it.
        /// </summary>
        public ElasticSearchGraphAuditLogRepository(string clientId, string log, ElasticSearchDataProviderModel model, string auxilary, ISenderLogger logger, CancellationToken cancellationToken) : base(model, auxilary, logger, cancellationToken)
        {
            Host = clientId;
            LogName = log;
        }
        /// <summary>
        /// Factory used by every read path to turn a stored document into a GraphAuditLogEntryEx
        /// with the given id.
        /// </summary>
        protected override GraphAuditLogEntry CreateInstance(int id, ElasticSearchGraphAuditLogEntryDoc entryDoc)
        {
            return new GraphAuditLogEntryEx(id, entryDoc);
        }

        protected override GraphAuditLogEntry CreateInstance(int id, string auxiliary, ElasticSearchGraphAuditLogEntryDoc entryDoc)
        {
            return new GraphAuditLogEntryEx(id, auxiliary, entryDoc);
        }
        #endregion

        #region Generic logs methods
        /// <summary>
        /// Joins the parent data provider id and the host with a backslash, for example parent "P1"
        /// and host "web" give "P1\web".
        /// </summary>
        public string RepositoryHost => string.Format("{0}\\{1}", model.Parent.Id, Host);

        public string FullName => Host + "\\" + LogName;

        /// <summary>
        /// Runs three separate queries: newest entry, oldest date and count. With no entries,
        /// LatestDT is left at its initial value and OldestDT is the default DateTime returned by
        /// GetOldestDateTime.
        /// </summary>
        public TableMetaDataModel GetSummary()
        {
            TableMetaDataModel tableSummary = new TableMetaDataModel();

            GraphAuditLogEntry latestEntry = GetLastEntry();
            if (latestEntry != null)
                tableSummary.LatestDT = latestEntry.DateTime;

            tableSummary.OldestDT = GetOldestDateTime();

            // GetEntryCount has already narrowed the count to int, and that value is cast again to
            // uint here.
            tableSummary.NumberOfEntries = (uint)GetEntryCount();

            return tableSummary;
        }
        #endregion

        #region import from queue methods
        /// <summary>
        /// Does nothing; the bulk queue is created lazily by the first WriteToSessionAsync call.
        /// </summary>
        public void StartSession()
        {
        }

        /// <summary>
        /// Writes one entry and commits at once, so each Append sends its own bulk request.
        /// </summary>
        public void Append(GraphAuditLogEntry e)
        {
            WriteToSession(e);
            CommitSession();
        }

        public void WriteToSession(GraphAuditLogEntry e)
        {
            WriteToSessionAsync(e).GetAwaiter().GetResult();
        }

        public async Task WriteToSessionAsync(GraphAuditLogEntry e)
        {
            // Stamps this repository's host on the entry before converting it, so the stored
            // document carries the host used by the HostKey filters.
            e.Host = Host;

            if (bulkInsertQueue == null)
                bulkInsertQueue = new List<ElasticSearchGraphAuditLogEntryDoc>();

            bulkInsertQueue.Add(new ElasticSearchGraphAuditLogEntryDoc(e));

            // Flushes as soon as the queue reaches batchSize. For example, with a batch size of
            // 100, the 100th write triggers a bulk request; the rest wait for CommitSessionAsync.
            if (bulkInsertQueue.Count >= batchSize)
                await BulkAsync();
        }

        public void CommitSession()
        {
            CommitSessionAsync().GetAwaiter().GetResult();
        }


        /// <summary>
        /// Flushes whatever is still queued, then drops the queue so the next write starts a fresh
        /// list. Calling it with nothing written is a no-op.
        /// </summary>
        public async Task CommitSessionAsync()
        {
            // write any pending entries
            if (bulkInsertQueue != null)
            {
                await BulkAsync();
                bulkInsertQueue = null;
            }
        }

        protected override async Task<BulkResponse> BulkAsyncImpl()
        {
            // Every host and log share the single "graphauditlog-entries" index; reads tell them
            // apart only through the HostKey and Log filters.
            return await db.client.BulkAsync(b => b.Index("graphauditlog-entries").IndexMany(bulkInsertQueue));
        }

        #endregion

        #region get methods
        public GraphAuditLogEntry GetLastEntry()
        {
            return GetLastEntryAsync().GetAwaiter().GetResult();
        }

        public async Task<GraphAuditLogEntry> GetLastEntryAsync()
        {
            // Sorting by Date descending with size 1 yields only the newest entry. The result is
            // built with id 0 and does not advance dataReaderId.
            var searchResults = await db.client.SearchAsync<ElasticSearchGraphAuditLogEntryDoc>(i => i
              .Query(q => q.Bool(b => b
                  .Filter(fq => fq.Term(t => t.HostKey, Host.ToLower()),
                          fq => fq.Term(t => t.Log, LogName))))
              .Sort(s => s.Descending(e => e.Date))
              .Size(1));

            var e = searchResults.Documents.GetEnumerator();
            if (e.MoveNext())
            {
                if (auxiliary == null)
                    return CreateInstance(0, e.Current);

                return CreateInstance(0, auxiliary, e.Current);
            }

            return null;
        }

        public List<GraphAuditLogEntry> GetLastEntries()
        {
            return GetLastEntriesAsync().GetAwaiter().GetResult();
        }

        /// <summary>
        /// First finds the newest entry through a blocking call, then returns every document whose
        /// Date equals that exact timestamp, up to MAX_ITEMS. Returns null rather than an empty
        /// list when the log has no entries.
        /// </summary>
        public async Task<List<GraphAuditLogEntry>> GetLastEntriesAsync()
        {
            GraphAuditLogEntry lastEntry = GetLastEntry();

            if (lastEntry == null)
                return null;

            var searchResults = await db.client.SearchAsync<ElasticSearchGraphAuditLogEntryDoc>(i => i
              .Query(q => q.Bool(b => b
                  .Filter(fq => fq.Term(t => t.HostKey, Host.ToLower()),
                          fq => fq.Term(t => t.Log, LogName),
                          fq => fq.Term(t => t.Date, lastEntry.DateTime))))
              .Sort(s => s.Descending(e => e.Date))
              .Size(ElasticSearchBase.MAX_ITEMS));

            var entries = new List<GraphAuditLogEntry>();

            foreach (var entryDoc in searchResults.Documents)
            {
                if (auxiliary == null)
                {
                    // Ids come from the shared dataReaderId counter, so they continue from earlier
                    // GetNext or GetLastEntries calls instead of restarting at 1.
                    entries.Add(CreateInstance(++dataReaderId, entryDoc));
                }
                else
                {
                    entries.Add(CreateInstance(++dataReaderId, auxiliary, entryDoc));
                }
            }

            return entries;
        }

        public int GetEntryCount()
        {
            // The long count is narrowed to int with an unchecked cast, so a count above
            // int.MaxValue wraps.
            return (int)GetEntryCountAsyc().GetAwaiter().GetResult();
        }

        public async Task<long> GetEntryCountAsyc()
        {
            var countResults = await db.client.CountAsync<ElasticSearchGraphAuditLogEntryDoc>(i => i
              .Query(q => q.Bool(b => b
                  .Filter(fq => fq.Term(t => t.HostKey, Host.ToLower()),
                          fq => fq.Term(t => t.Log, LogName)))));

            return countResults.Count;
        }
        #endregion

        #region getter in loop methods

        public GraphAuditLogEntry GetNext()
        {
            return GetNextAsync().GetAwaiter().GetResult();
        }

        /// <summary>
        /// The first call runs one search between oldestDT and latestDT (converted to UTC), newest
        /// first and capped at MAX_ITEMS. Later calls step through the cached results and do not
        /// query again.
        /// </summary>
        public async Task<GraphAuditLogEntry> GetNextAsync()
        {
            if (dbReader == null)
            {
                var searchResults = await db.client.SearchAsync<ElasticSearchGraphAuditLogEntryDoc>(i => i
                    .Query(q => q.Bool(b => b
                        .Filter(fq => fq.Term(t => t.HostKey, Host.ToLower()),
                                fq => fq.Term(t => t.Log, LogName),
                                fq => fq.DateRange(r => r.Field(f => f.Date).GreaterThanOrEquals(oldestDT.ToUniversalTime()).LessThanOrEquals(latestDT.ToUniversalTime())))))
                    .Sort(s => s.Descending(d => d.Date))
                    .Size(ElasticSearchBase.MAX_ITEMS));

                dbReader = searchResults.Documents.GetEnumerator();
            }

            if (dbReader.MoveNext())
            {
                if (auxiliary == null)
                    return CreateInstance(++dataReaderId, dbReader.Current);

                return CreateInstance(++dataReaderId, auxiliary, dbReader.Current);
            }

            // Clearing the enumerator at the end makes the next call run the search again and
            // restart from the newest entry.
            dbReader = null;
            return null;
        }
        #endregion

        #region range getter and truncator methods
        public DateTime GetOldestDateTime()
        {
            return GetOldestDateTimeAsync().GetAwaiter().GetResult();
        }

        public async Task<DateTime> GetOldestDateTimeAsync()
        {
            // Ascending sort with size 1 returns the earliest Date. With no documents, the default
            // DateTime (year 1) is returned.
            var searchResults = await db.client.SearchAsync<ElasticSearchGraphAuditLogEntryDoc>(i => i
              .Query(q => q.Bool(b => b
                  .Filter(fq => fq.Term(t => t.HostKey, Host.ToLower()),
                          fq => fq.Term(t => t.Log, LogName))))
              .Sort(s => s.Ascending(d => d.Date))
              .Size(1));

            var e = searchResults.Documents.GetEnumerator();
            if (e.MoveNext())
            {
                return e.Current.Date;
            }

            return new DateTime();
        }

        /// <summary>
        /// Narrows the long position and total to int for callers of the out-parameter form.
        /// </summary>
        public List<GraphAuditLogEntry> GetRange(DateTime latestDT, int maxCount, out int startPosition, out int totalCount)
        {
            var results = GetRangeAsync(latestDT, maxCount).GetAwaiter().GetResult();
            startPosition = (int)results.Item2;
            totalCount = (int)results.Item3;
            return results.Item1;
        }

        public async Task<Tuple<List<GraphAuditLogEntry>, long, long>> GetRangeAsync(DateTime latestDT, int maxCount)
        {
            var totalCount = await GetEntryCountAsyc();

            // Counts the entries strictly newer than latestDT. That count plus one is the 1-based
            // position of the first returned entry in newest-first order: with 5 newer entries,
            // startPosition is 6.
            var countResults = await db.client.CountAsync<ElasticSearchGraphAuditLogEntryDoc>(i => i
                  .Query(q => q.Bool(b => b
                      .Filter(fq => fq.Term(t => t.HostKey, Host.ToLower()),
                              fq => fq.Term(t => t.Log, LogName),
                              fq => fq.DateRange(r => r.Field(f => f.Date).GreaterThan(latestDT.ToUniversalTime()))))));

            // Fetches up to maxCount entries at or before latestDT, newest first, so the page
            // starts at latestDT and goes back in time.
            var searchResults = await db.client.SearchAsync<ElasticSearchGraphAuditLogEntryDoc>(i => i
                .Query(q => q.Bool(b => b
                    .Filter(fq => fq.Term(t => t.HostKey, Host.ToLower()),
                            fq => fq.Term(t => t.Log, LogName),
                            fq => fq.DateRange(r => r.Field(f => f.Date).LessThanOrEquals(latestDT.ToUniversalTime())))))
                .Sort(s => s.Descending(e => e.Date))
                .Size(maxCount));

            var entries = new List<GraphAuditLogEntry>();

            // Ids are 1-based within this page only and do not use dataReaderId.
            int startPosition = 0;
            foreach (var entryDoc in searchResults.Documents)
            {
                // On cancellation, the loop stops and the entries built so far are returned, so
                // the list can be shorter than the search result.
                if (cancellationToken.IsCancellationRequested)
                    break;

                if (auxiliary == null)
                {
                    entries.Add(CreateInstance(++startPosition, entryDoc));
                }
                else
                {
                    entries.Add(CreateInstance(++startPosition, auxiliary, entryDoc));
                }
            }


            // The total is the log's full count, read before the page query, so concurrent writes
            // can make it differ from what the page reflects.
            return new Tuple<List<GraphAuditLogEntry>, long, long>(entries, countResults.Count + 1, totalCount);
        }

        public List<GraphAuditLogEntry> GetRange(int startPosition, int maxCount, out int totalCount)
        {
            var results = GetRange(startPosition, maxCount).GetAwaiter().GetResult();
            totalCount = (int)results.Item2;
            return results.Item1;
        }

        /// <summary>
        /// startPosition is 1-based in newest-first order and becomes a zero-based From offset. For
        /// example, startPosition 21 and maxCount 20 skip 20 documents and return the 21st to 40th
        /// newest.
        /// </summary>
        public async Task<Tuple<List<GraphAuditLogEntry>, long>> GetRange(int startPosition, int maxCount)
        {
            var totalCount = await GetEntryCountAsyc();

            var searchResults = await db.client.SearchAsync<ElasticSearchGraphAuditLogEntryDoc>(i => i
                .Query(q => q.Bool(b => b
                    .Filter(fq => fq.Term(t => t.HostKey, Host.ToLower()),
                            fq => fq.Term(t => t.Log, LogName))))
                .Sort(s => s.Descending(d => d.Date))
                .From(startPosition - 1)
                .Size(maxCount));

            var entries = new List<GraphAuditLogEntry>();

            int entryPosition = 0;
            foreach (var entryDoc in searchResults.Documents)
            {
                if (cancellationToken.IsCancellationRequested)
                    break;

                if (auxiliary == null)
                {
                    entries.Add(CreateInstance(++entryPosition, entryDoc));
                }
                else
                {
                    entries.Add(CreateInstance(++entryPosition, auxiliary, entryDoc));
                }
            }


            return new Tuple<List<GraphAuditLogEntry>, long>(entries, totalCount);
        }

        public int Truncate(FilterModel filterModel, DateTime minDate)
        {
            return (int)TruncateAsync(filterModel, minDate).GetAwaiter().GetResult();
        }

        /// <summary>
        /// With a filter, loads up to MAX_ITEMS documents dated at or before minDate, wraps each as
        /// an entry with id 0 only to test it against the filter, and bulk-deletes the matches. The
        /// return value is the number of bulk response items.
        /// </summary>
        public async Task<long> TruncateAsync(FilterModel filterModel, DateTime minDate)
        {
            if (filterModel != null)
            {
                FilterExecuter<GraphAuditLogEntry> fe = CreateFilterExecutor(filterModel);

                var searchResults = await db.client.SearchAsync<ElasticSearchGraphAuditLogEntryDoc>(i => i
                  .Query(q => q.Bool(b => b
                    .Filter(fq => fq.Term(t => t.HostKey, Host.ToLower()),
                            fq => fq.Term(t => t.Log, LogName),
                            fq => fq.DateRange(r => r.Field(f => f.Date).LessThanOrEquals(minDate.ToUniversalTime())))))
                  .Size(ElasticSearchBase.MAX_ITEMS));

                var e = searchResults.Documents.GetEnumerator();

                var entriesToDelete = new List<ElasticSearchGraphAuditLogEntryDoc>();
                while (e.MoveNext())
                {
                    // Id 0 is used because the entry only serves for matching and is never
                    // returned.
                    GraphAuditLogEntryEx entry = new GraphAuditLogEntryEx(0, e.Current);
                    if (fe.IsMatch(entry))
                    {
                        entriesToDelete.Add(e.Current);
                    }
                }

                // When nothing matches, no delete request is sent and 0 is returned.
                if (entriesToDelete.Count > 0)
                {
                    var r = await db.client.BulkAsync(b => b.DeleteMany(entriesToDelete));
                    return r.Items.Count;
                }

                return 0;
            }
            else
            {
                // just delete it all
                var response = await db.client.DeleteByQueryAsync<ElasticSearchGraphAuditLogEntryDoc>(i => i
                  .Query(q => q.Bool(b => b
                    .Filter(fq => fq.Term(t => t.HostKey, Host.ToLower()),
                            fq => fq.Term(t => t.Log, LogName),
                            fq => fq.DateRange(r => r.Field(f => f.Date).LessThanOrEquals(minDate.ToUniversalTime()))))));

                // Logs the deleted count under the COUNT resource key, only on the unfiltered
                // path.
                Log(Level.Info, ServerManagerLibrary.Resources.DELETED_X_ENTRIES, new Dictionary<string, object>() { { ServerManagerLibrary.Resources.COUNT, response.Deleted } });
                return response.Deleted;
            }
        }

        public void Delete()
        {
            DeleteAsync().GetAwaiter().GetResult();
        }

        /// <summary>
        /// Removes every document for this host and log, whatever its date.
        /// </summary>
        protected override async Task<DeleteByQueryResponse> DeleteAsyncImpl()
        {
            return await db.client.DeleteByQueryAsync<ElasticSearchGraphAuditLogEntryDoc>(i => i
                .Query(q => q.Bool(b => b
                          .Filter(fq => fq.Term(t => t.HostKey, Host.ToLower()),
                                  fq => fq.Term(t => t.Log, LogName)))));
        }


        #endregion

    }
}
