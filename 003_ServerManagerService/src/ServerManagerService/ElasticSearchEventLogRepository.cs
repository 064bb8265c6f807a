/*
 * Stores and queries event log entries in Elasticsearch for a single host and log name,
 * implementing IRepositoryEventLog on top of a generic Elasticsearch log repository base. Every
 * search, count and delete filters on the lowercased host key and the log name, so one store can
 * hold many host/log pairs while each instance sees only its own. Writes are buffered:
 * WriteToSession queues documents and sends a bulk insert to the eventlog-entries index when the
 * batch size is reached, and CommitSession flushes whatever is left. Most synchronous methods
 * block on their async counterparts with GetAwaiter().GetResult(). Read methods turn stored
 * documents into CBEventLogEntry objects through CreateInstance, choosing the auxiliary overload
 * when an auxiliary value is set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Web;

using Nest;

using ServerManagerLibrary;
using ServerManagerWindowsLibrary;
using ServerManagerWindowsLibrary.LogRepository;
using XPlatformShared;
using Level = XPlatformShared.Level;
using Elasticsearch.Net;
using System.Drawing;

namespace ServerManagerService
{
    /// <summary>
    /// Repository bound to one Host and LogName. The bulk queue, client, model, reader cursor, id
    /// counter and cancellation token used below are inherited from the base class.
    /// </summary>
    public class ElasticSearchEventLogRepository
        : BaseElasticSearchLogRepository<CBEventLogEntry, ElasticSearchEventLogEntryDoc>,
        IRepositoryEventLog
    {
        public HashSet<int> EventIds
        {
            get;
            set;
        }
        public EvriVio.EventLogEntryType? EventLogEntryType
        {
            get;set;
        }
        /// <summary>
        /// Passes model, logger and token to the base class, then records which host and log this
        /// instance filters on.
        /// </summary>
        public ElasticSearchEventLogRepository(
            string host,
            string log,
            ElasticSearchDataProviderModel model,
            ISenderLogger logger,
            CancellationToken cancellationToken)
            : base(model, logger, cancellationToken)
        {
            Host = host;
            LogName = log;
        }

        /// <summary>
        /// Same as the other constructor, but also hands an auxiliary value to the base class. The
        /// read methods check that value to decide which CreateInstance overload to call.
        /// </summary>
        public ElasticSearchEventLogRepository(
            string host,
            string log,
            ElasticSearchDataProviderModel model,
            string auxilary,
            ISenderLogger logger,
            CancellationToken cancellationToken)
            : base(model, auxilary, logger, cancellationToken)
        {
            Host = host;
            LogName = log;
        }

        /// <summary>
        /// Builds an entry without auxiliary data. Read methods use this overload when the
        /// inherited auxiliary field is null.
        /// </summary>
        protected override CBEventLogEntry CreateInstance(int id, ElasticSearchEventLogEntryDoc entryDoc)
        {
            return new CBEventLogEntryEx(id, entryDoc);
        }

        /// <summary>
        /// Builds an entry that carries the auxiliary value. Read methods use this overload when
        /// auxiliary is non-null.
        /// </summary>
        protected override CBEventLogEntry CreateInstance(int id, string auxiliary, ElasticSearchEventLogEntryDoc entryDoc)
        {
            return new CBEventLogEntryEx(id, auxiliary, entryDoc);
        }

        public string RepositoryHost
        {
            get
            {
                // Qualifies the host with the parent model's id, joined by a backslash. For
                // example, parent id "A" and host "web1" give "A\web1".
                return $"{model.Parent.Id}\\{Host}";
            }
        }

        public string FullName
        {
            get
            {
                // Host and log joined by a backslash. For example, "web1" and "System" give
                // "web1\System".
                return Host + @"\" + LogName;
            }
        }

        public bool IsAscending
        {
            get
            {
                // Reports newest-first order. This matches the descending Date sort used by every
                // paged and range query below.
                return false;
            }
        }

        /// <summary>
        /// Builds the summary from three separate queries (latest entry, oldest date, count), so it
        /// is not a single consistent snapshot.
        /// </summary>
        public TableMetaDataModel GetSummary()
        {
            TableMetaDataModel summary = new TableMetaDataModel();

            CBEventLogEntry latest = GetLastEntry();
            // On an empty log there is no latest entry, so LatestDT keeps its default while
            // OldestDT becomes default(DateTime).
            if (latest != null)
            {
                summary.LatestDT = latest.DateTime;
            }
            summary.OldestDT = GetOldestDateTime();
            // The count is truncated to int inside GetEntryCount before it is cast to uint here.
            summary.NumberOfEntries = (uint)GetEntryCount();
            // Storage sizes are not computed for this store and are reported as zero.
            summary.DataSize = 0;
            summary.IndexSize = 0;
            return summary;
        }

        public EventLogLevelSummary GetLevelSummary()
        {
            return GetLevelSummaryAsync().GetAwaiter().GetResult();
        }

        /// <summary>
        /// Counts entries per level with one terms aggregation. Size(0) means no documents are
        /// returned, only the buckets.
        /// </summary>
        public async Task<EventLogLevelSummary> GetLevelSummaryAsync()
        {
            EventLogLevelSummary sum = new EventLogLevelSummary();

            var r = await db.client.SearchAsync<ElasticSearchEventLogEntryDoc>(i => i
                            .Size(0)
                            .Query(q => q
                                .Bool(b => b
                                    .Filter(
                                        fq => fq.Term(t => t.HostKey, this.Host.ToLower()),
                                        fq => fq.Term(t => t.Log, this.LogName)
                                    )
                                )
                            )
                            .Aggregations(a => a
                                .Terms("levels",
                                    t => t
                                    .Field(f => f.Level)
                                )
                            )
                        );
            // Only the single "levels" aggregation is present, so this loop runs over its buckets.
            foreach(IAggregate a in r.Aggregations.Values)
            {
                BucketAggregate b = (BucketAggregate)a;
                foreach(IBucket bucket1 in b.Items)
                {
                    KeyedBucket<object> bucket = (KeyedBucket<object>)bucket1;
                    // Bucket keys come back as boxed longs, so they are unboxed as long before
                    // narrowing to int and then to the level enum.
                    EvriVio.EventLogEntryType elet = (EvriVio.EventLogEntryType)(int)(long)bucket.Key;
                    int count = (int)bucket.DocCount.Value;
                    // Levels with no matching case are ignored. Levels with no bucket stay at the
                    // default value of EventLogLevelSummary.
                    switch(elet)
                    {
                        case EvriVio.EventLogEntryType.Information:
                            sum.Info = count;
                            break;
                        case EvriVio.EventLogEntryType.Warning:
                            sum.Warning = count;
                            break;
                        case EvriVio.EventLogEntryType.Error:
                            sum.Error = count;
                            break;
                        case EvriVio.EventLogEntryType.SuccessAudit:
                            sum.SuccessAudit = count;
                            break;
                        case EvriVio.EventLogEntryType.FailureAudit:
                            sum.FailureAudit = count;
                            break;
                    }
                }
            }
            return sum;
        }

        public List<SourceIdentifier> GetTopEvents(DateTime oldestDT, DateTime latestDT, ushort maxResults)
        {
            return GetTopEventsAsync(oldestDT, latestDT, maxResults).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Ranks source/event-id pairs by how often they occur, using a terms aggregation on Source
        /// with a nested terms aggregation on EventId. Neither terms aggregation sets a size, so
        /// Elasticsearch's default bucket limit applies at both levels before the local sort and
        /// cut. The oldestDT and latestDT arguments are not part of this query.
        /// </summary>
        public async Task<List<SourceIdentifier>> GetTopEventsAsync(DateTime oldestDT, DateTime latestDT, ushort maxResults)
        {
            var r = await db.client.SearchAsync<ElasticSearchEventLogEntryDoc>(i => i
                        .Size(0)
                        .Query(q => q
                            .Bool(b => b
                                .Filter(
                                    fq => fq.Term(t => t.HostKey, this.Host.ToLower()),
                                    fq => fq.Term(t => t.Log, this.LogName)
                                )
                            )
                        )
                        .Aggregations(a => a
                            .Terms("aggs1", t => t
                                .Field(f => f.Source)
                                    .Aggregations(aa => aa
                                        .Terms("aggs2", t2 => t2.Field(f => f.EventId))
                                    )
                                )
                        )
                    );
            
            List<SourceIdentifier> retVal = new List<SourceIdentifier>();

            foreach (IAggregate a in r.Aggregations.Values)
            {
                foreach (IBucket bucket1 in ((BucketAggregate)a).Items)
                {
                    KeyedBucket<object> bucket = (KeyedBucket<object>)bucket1;
                    // Outer bucket keys are source names, which are strings.
                    var src = (string)bucket.Key;
                    foreach (IAggregate a2 in bucket.Values)
                    {
                        foreach (IBucket b2 in ((BucketAggregate)a2).Items)
                        {
                            KeyedBucket<object> bucket2 = (KeyedBucket<object>)b2;
                            // Inner bucket keys are event ids, unboxed as long and narrowed to
                            // int.
                            int eventId = (int)(long)bucket2.Key;
                            long? count = bucket2.DocCount;
                            // Each pair is flattened into one SourceIdentifier stamped with this
                            // repository's host and log.
                            retVal.Add(new SourceIdentifier(Host, LogName, src, eventId, (int)count.Value));
                        }
                    }
                }
            }
            // Sorts by count, descending. For example, counts 5 and 9 give 9 - 5 = 4 > 0 for the
            // (5, 9) comparison, so 9 comes first.
            retVal.Sort(delegate(SourceIdentifier a, SourceIdentifier b)
            {
                return b.Count - a.Count;
            });
            // Keeps the first maxResults entries. A maxResults of 0 gives an empty list.
            return retVal.Take(maxResults).ToList();
        }

        public List<LevelEventIdCountModel> GetTopEventsGroupedByLevel()
        {
            throw new NotImplementedException();
        }

        public string DisplaySize
        {
            get
            {
                throw new NotImplementedException();
            }
        }

        /// <summary>
        /// Nothing to prepare here, because WriteToSessionAsync creates the queue on first use.
        /// </summary>
        public void StartSession()
        {
        }

        public void WriteToSession(CBEventLogEntry e)
        {
            WriteToSessionAsync(e).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Queues one entry as a document and flushes a bulk request once the queue holds batchSize
        /// items. Entries below that threshold stay in memory until CommitSession.
        /// </summary>
        public async Task WriteToSessionAsync(CBEventLogEntry e)
        {
            // The queue is null before the first write and again after each CommitSessionAsync, so
            // it is recreated here.
            if(bulkInsertQueue == null)
            {
                bulkInsertQueue = new List<ElasticSearchEventLogEntryDoc>();
            }
            bulkInsertQueue.Add(new ElasticSearchEventLogEntryDoc(e));
            // For example, with batchSize 500 the 500th queued entry triggers the flush.
            if(bulkInsertQueue.Count >= batchSize)
            {
                await BulkAsync();
            }
        }

        public Task AppendAsync(List<CBEventLogEntry> entries)
        {
            throw new NotImplementedException();
        }

        public void CommitSession()
        {
            CommitSessionAsync().GetAwaiter().GetResult();
        }

        /// <summary>
        /// Flushes the remaining queued documents, then drops the queue so the next session starts
        /// from an empty one. Nothing is sent when the queue is null or empty.
        /// </summary>
        public async Task CommitSessionAsync()
        {
            if (bulkInsertQueue != null && bulkInsertQueue.Count > 0)
            {
                await BulkAsync();
                bulkInsertQueue = null;
            }
        }

        /// <summary>
        /// Indexes the whole queued batch into the fixed "eventlog-entries" index in one bulk
        /// request.
        /// </summary>
        protected override async Task<BulkResponse> BulkAsyncImpl()
        {
            return await db.client.BulkAsync(b => b
                    .Index("eventlog-entries")
                    .IndexMany(bulkInsertQueue));
        }

        public CBEventLogEntry GetLastEntry()
        {
            return GetLastEntryAsync().GetAwaiter().GetResult();
        }

        /// <summary>
        /// Returns the newest entry for this host and log, using a descending Date sort with
        /// Size(1). The entry gets id 0, and the method returns null when nothing is stored.
        /// </summary>
        public async Task<CBEventLogEntry> GetLastEntryAsync()
        {
            CBEventLogEntry retVal = null;
            var r = await db.client.SearchAsync<ElasticSearchEventLogEntryDoc>(i => i
                        .Query(q => q
                            .Bool(b => b
                                .Filter(
                                    fq => fq.Term(t => t.HostKey, this.Host.ToLower()),
                                    fq => fq.Term(t => t.Log, this.LogName)
                                )
                            )
                        )
                        .Sort(d => d.Descending(e => e.Date))
                        .Size(1)
                    );
            foreach (var doc in r.Documents)
            {
                if (auxiliary == null)
                {
                    retVal = CreateInstance(0, doc);
                }
                else
                {
                    retVal = CreateInstance(0, auxiliary, doc);
                }
                // Only the first document is needed. The break ends the loop after it.
                break;
            }
            return retVal;
        }

        public List<CBEventLogEntry> GetEntries(List<int> eventIds, DateTime oldestDT, DateTime latestDT)
        {
            return GetEntriesAsync(eventIds, oldestDT, latestDT).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Returns entries whose EventId is in eventIds and whose Date falls inclusively between
        /// the two bounds, newest first, capped at MAX_ITEMS.
        /// </summary>
        public async Task<List<CBEventLogEntry>> GetEntriesAsync(List<int> eventIds, DateTime oldestDT, DateTime latestDT)
        {
            List<CBEventLogEntry> retVal = new List<CBEventLogEntry>();

            // Builds a query_string disjunction. For example, [4624, 4625] becomes "4624 OR 4625".
            string queryString = String.Join(" OR ", eventIds);

            var r = await db.client.SearchAsync<ElasticSearchEventLogEntryDoc>(i => i
                            .Query(q => q
                                .Bool(b => b
                                    .Filter(
                                        fq => fq.Term(t => t.HostKey, this.Host.ToLower()),
                                        fq => fq.Term(t => t.Log, this.LogName),
                                        fq => fq.QueryString(qs => qs
                                            .Fields(f => f.Field(f2 => f2.EventId))
                                            .Query(queryString)
                                        ),
                                        fq => fq.DateRange(r => r
                                            .Field(f => f.Date)
                                                .GreaterThanOrEquals(oldestDT.ToUniversalTime())
                                                .LessThanOrEquals(latestDT.ToUniversalTime())
                                        )
                                    )
                                )
                            )
                            .Sort(d => d.Descending(e => e.Date))
                            .Size(ElasticSearchBase.MAX_ITEMS)
                    );
            foreach (var doc in r.Documents)
            {
                if(auxiliary == null)
                {
                    // Ids come from the shared dataReaderId counter, so they keep increasing
                    // across calls on the same instance instead of restarting at 1.
                    retVal.Add(CreateInstance(++dataReaderId, doc));
                }
                else
                {
                    retVal.Add(CreateInstance(++dataReaderId, auxiliary, doc));
                }
            }
            return retVal;
        }

        public List<CBEventLogEntry> GetEntries(EvriVio.EventLogEntryType level, List<int> eventIds, DateTime oldestDT, DateTime latestDT)
        {
            return GetEntriesAsync(level, eventIds, oldestDT, latestDT).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Same as the other GetEntriesAsync, with an extra exact filter on the level's integer
        /// value.
        /// </summary>
        public async Task<List<CBEventLogEntry>> GetEntriesAsync(EvriVio.EventLogEntryType level, List<int> eventIds, DateTime oldestDT, DateTime latestDT)
        {
            List<CBEventLogEntry> retVal = new List<CBEventLogEntry>();

            string queryString = String.Join(" OR ", eventIds);

            var r = await db.client.SearchAsync<ElasticSearchEventLogEntryDoc>(i => i
                            .Query(q => q
                                .Bool(b => b
                                    .Filter(
                                        fq => fq.Term(t => t.HostKey, this.Host.ToLower()),
                                        fq => fq.Term(t => t.Log, this.LogName),
                                        fq => fq.Term(t => t.Level, (int)level),
                                        fq => fq.QueryString(qs => qs
                                            .Fields(f => f.Field(f2 => f2.EventId))
                                            .Query(queryString)
                                        ),
                                        fq => fq.DateRange(r => r
                                            .Field(f => f.Date)
                                                .GreaterThanOrEquals(oldestDT.ToUniversalTime())
                                                .LessThanOrEquals(latestDT.ToUniversalTime())
                                        )
                                    )
                                )
                            )
                            .Sort(d => d.Descending(e => e.Date))
                            .Size(ElasticSearchBase.MAX_ITEMS)
                    );
            foreach (var doc in r.Documents)
            {
                if (auxiliary == null)
                {
                    retVal.Add(CreateInstance(++dataReaderId, doc));
                }
                else
                {
                    retVal.Add(CreateInstance(++dataReaderId, auxiliary, doc));
                }
            }
            return retVal;
        }
        
        public List<CBEventLogEntry> GetLastEntries()
        {
            return GetLastEntriesAsync().GetAwaiter().GetResult();
        }

        /// <summary>
        /// Returns every entry that shares the newest timestamp, such as several events written in
        /// the same instant. Returns null, not an empty list, when the log is empty.
        /// </summary>
        public async Task<List<CBEventLogEntry>> GetLastEntriesAsync()
        {
            // First finds the newest entry through the blocking wrapper, then reuses its DateTime
            // as the exact value to match.
            CBEventLogEntry lastEntry = GetLastEntry();
            if (lastEntry == null)
            {
                return null;
            }
            var r = await db.client.SearchAsync<ElasticSearchEventLogEntryDoc>(i => i
                        .Query(q => q
                            .Bool(b => b
                                .Filter(
                                    fq => fq.Term(t => t.HostKey, this.Host.ToLower()),
                                    fq => fq.Term(t => t.Log, this.LogName),
                                    fq => fq.Term(t => t.Date, lastEntry.DateTime)
                                )
                            )
                        )
                        .Sort(d => d.Descending(e => e.Date))
                        .Size(ElasticSearchBase.MAX_ITEMS)
                    );
            List<CBEventLogEntry> entries = new List<CBEventLogEntry>();
            foreach (ElasticSearchEventLogEntryDoc doc in r.Documents)
            {
                if (auxiliary == null)
                {
                    entries.Add(CreateInstance(++dataReaderId, doc));
                }
                else
                {
                    entries.Add(CreateInstance(++dataReaderId, auxiliary, doc));
                }
            }
            return entries;
        }

        public int GetEntryCount()
        {
            // The long count from the server is narrowed to int.
            return (int)GetEntryCountAsyc().GetAwaiter().GetResult();
        }

        /// <summary>
        /// Uses the count API, so no documents are transferred. The result is the total number of
        /// entries for this host and log.
        /// </summary>
        public async Task<long> GetEntryCountAsyc()
        {
            var r = await db.client.CountAsync<ElasticSearchEventLogEntryDoc>(i => i
                            .Query(q => q
                                .Bool(b => b
                                    .Filter(
                                        fq => fq.Term(t => t.HostKey, this.Host.ToLower()),
                                        fq => fq.Term(t => t.Log, this.LogName)
                                    )
                                )
                            )
                    );
            return r.Count;
        }

        public CBEventLogEntry GetNext()
        {
            return GetNextAsync().GetAwaiter().GetResult();
        }

        /// <summary>
        /// Works as a forward cursor. The first call runs the search and stores the result
        /// enumerator in dbReader, and each call returns the next entry. At most MAX_ITEMS entries,
        /// newest first, are visible in one pass.
        /// </summary>
        public async Task<CBEventLogEntry> GetNextAsync()
        {
            if (dbReader == null)
            {
                var r = await db.client.SearchAsync<ElasticSearchEventLogEntryDoc>(i => i
                                .Query(q => q
                                    .Bool(b => b
                                        .Filter(
                                            fq => fq.Term(t => t.HostKey, this.Host.ToLower()),
                                            fq => fq.Term(t => t.Log, this.LogName),
                                            fq => fq.DateRange(r => r
                                                .Field(f => f.Date)
                                                .GreaterThanOrEquals(oldestDT.ToUniversalTime())
                                                .LessThanOrEquals(latestDT.ToUniversalTime())
                                            )
                                        )
                                    )
                                )
                                .Sort(d => d.Descending(e => e.Date))
                                .Size(ElasticSearchBase.MAX_ITEMS)
                        );
                dbReader = r.Documents.GetEnumerator();
            }
            if (dbReader.MoveNext())
            {
                if (auxiliary == null)
                {
                    return CreateInstance(++dataReaderId, dbReader.Current);
                }
                else
                {
                    return CreateInstance(++dataReaderId, auxiliary, dbReader.Current);
                }
            }
            // When the results are exhausted, the cursor is cleared and null is returned, so the
            // next call starts a fresh search.
            dbReader = null;
            return null;
        }

        public DateTime GetOldestDateTime()
        {
            return GetOldestDateTimeAsync().GetAwaiter().GetResult();
        }

        /// <summary>
        /// Returns the Date of the earliest entry, using an ascending sort with Size(1).
        /// </summary>
        public async Task<DateTime> GetOldestDateTimeAsync()
        {
            var r = await db.client.SearchAsync<ElasticSearchEventLogEntryDoc>(i => i
                        .Query(q => q
                            .Bool(b => b
                                .Filter(
                                    fq => fq.Term(t => t.HostKey, this.Host.ToLower()),
                                    fq => fq.Term(t => t.Log, this.LogName)
                                )
                            )
                        )
                        .Sort(d => d.Ascending(e => e.Date))
                        .Size(1)
                    );
            foreach (var doc in r.Documents)
            {
                return doc.Date;
            }
            // An empty log yields default(DateTime), which is DateTime.MinValue.
            return default(DateTime);
        }

        /// <summary>
        /// Blocks on GetRangeAsync and narrows its long position and total to int for the out
        /// parameters.
        /// </summary>
        public List<CBEventLogEntry> GetRange(DateTime latestDT, int maxCount, out int startPosition, out int totalCount)
        {
            var tup = GetRangeAsync(latestDT, maxCount).GetAwaiter().GetResult();
            startPosition = (int)tup.Item2;
            totalCount = (int)tup.Item3;
            return tup.Item1;
        }

        /// <summary>
        /// Returns up to maxCount entries at or before latestDT, newest first, along with the
        /// 1-based position of the first one and the total count. It makes three server calls: the
        /// total count, the count of newer entries, and the search.
        /// </summary>
        public async Task<Tuple<List<CBEventLogEntry>, long, long>> GetRangeAsync(DateTime latestDT, int maxCount)
        {
            long totalCount = await GetEntryCountAsyc();

            // Counts entries strictly newer than latestDT. In newest-first order, they all come
            // before the first returned entry.
            var countResults = await db.client.CountAsync<ElasticSearchEventLogEntryDoc>(i => i
                        .Query(q => q
                            .Bool(b => b
                                .Filter(
                                    fq => fq.Term(t => t.HostKey, this.Host.ToLower()),
                                    fq => fq.Term(t => t.Log, this.LogName),
                                    fq => fq.DateRange(r => r
                                        .Field(f => f.Date)
                                        .GreaterThan(latestDT.ToUniversalTime())
                                    )
                                )
                            )
                        )
                    );
            var r = await db.client.SearchAsync<ElasticSearchEventLogEntryDoc>(i => i
                            .Query(q => q
                                .Bool(b => b
                                    .Filter(
                                        fq => fq.Term(t => t.HostKey, this.Host.ToLower()),
                                        fq => fq.Term(t => t.Log, this.LogName),
                                        fq => fq.DateRange(r => r
                                            .Field(f => f.Date)
                                            .LessThanOrEquals(latestDT.ToUniversalTime())
                                        )
                                    )
                                )
                            )
                            .Sort(d => d.Descending(e => e.Date))
                            .Size(maxCount)
                    );
            // Ids are numbered from 1 within this call, not from the shared dataReaderId counter.
            List<CBEventLogEntry> retVal = new List<CBEventLogEntry>();
            int cnt = 0;
            foreach (ElasticSearchEventLogEntryDoc doc in r.Documents)
            {
                // Cancellation stops building the list but does not throw, so a partial page is
                // returned.
                if (cancellationToken.IsCancellationRequested)
                {
                    break;
                }
                if (auxiliary == null)
                {
                    retVal.Add(CreateInstance(++cnt, doc));
                }
                else
                {
                    retVal.Add(CreateInstance(++cnt, auxiliary, doc));
                }
            }
            // Position is the count of newer entries plus 1. For example, 3 newer entries put the
            // first returned entry at position 4.
            return new Tuple<List<CBEventLogEntry>, long, long>(retVal, countResults.Count + 1, totalCount);
        }

        public List<CBEventLogEntry> GetRange(int startPosition, int maxCount, out int totalCount)
        {
            var tup = GetRange(startPosition, maxCount).GetAwaiter().GetResult();
            totalCount = (int)tup.Item2;
            return tup.Item1;
        }

        /// <summary>
        /// Pages through entries newest first. startPosition is 1-based and is turned into a
        /// 0-based offset.
        /// </summary>
        public async Task<Tuple<List<CBEventLogEntry>, long>> GetRange(int startPosition, int maxCount)
        {
            // For example, startPosition 11 with maxCount 10 becomes From(10) and returns entries
            // 11 to 20.
            startPosition--;
            long totalCount = await GetEntryCountAsyc();
            var r = await db.client.SearchAsync<ElasticSearchEventLogEntryDoc>(i => i
                            .Query(q => q
                                .Bool(b => b
                                    .Filter(
                                        fq => fq.Term(t => t.HostKey, this.Host.ToLower()),
                                        fq => fq.Term(t => t.Log, this.LogName)
                                    )
                                )
                            )
                            .Sort(d => d.Descending(e => e.Date))
                            .From(startPosition)
                            .Size(maxCount)
                    );
            List<CBEventLogEntry> retVal = new List<CBEventLogEntry>();
            int cnt = 0;
            // As in GetRangeAsync, ids restart at 1 for each page, and cancellation returns what
            // has been built so far.
            foreach (ElasticSearchEventLogEntryDoc doc in r.Documents)
            {
                if (cancellationToken.IsCancellationRequested)
                {
                    break;
                }
                if (auxiliary == null)
                {
                    retVal.Add(CreateInstance(++cnt, doc));
                }
                else
                {
                    retVal.Add(CreateInstance(++cnt, auxiliary, doc));
                }
            }
            return new Tuple<List<CBEventLogEntry>, long>(retVal, totalCount);
        }

        public int Truncate(FilterModel filterModel, DateTime minDate)
        {
            return (int)TruncateAsync(filterModel, minDate).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Deletes entries in one of two ways. With a filter model, matching documents are removed.
        /// Without one, everything dated on or before minDate is removed.
        /// </summary>
        public async Task<long> TruncateAsync(FilterModel filterModel, DateTime minDate)
        {
            if (filterModel != null)
            {
                // On this path, minDate is not used. Only documents the filter matches are
                // deleted.
                FilterExecuter<CBEventLogEntry> fe = CreateFilterExecutor(filterModel);
                // Only the first MAX_ITEMS documents for this host and log are fetched and tested
                // against the filter.
                var r = await db.client.SearchAsync<ElasticSearchEventLogEntryDoc>(i => i
                            .Query(q => q
                                .Bool(b => b
                                    .Filter(
                                        fq => fq.Term(t => t.HostKey, this.Host.ToLower()),
                                       fq => fq.Term(t => t.Log, this.LogName)
                                    )
                                )
                            )
                            .Size(ElasticSearchBase.MAX_ITEMS)
                        );
                var match = r.Documents.GetEnumerator();
                List<ElasticSearchEventLogEntryDoc> entriesToDelete = new List<ElasticSearchEventLogEntryDoc>();
                while (match.MoveNext())
                {
                    // Each document is wrapped as an entry with id 0, just so the filter can
                    // evaluate it.
                    CBEventLogEntryEx entry = new CBEventLogEntryEx(0, match.Current);
                    if (fe.IsMatch(entry))
                    {
                        entriesToDelete.Add(match.Current);
                    }
                }
                if (entriesToDelete.Count > 0)
                {
                    var r2 = await db.client.BulkAsync(b => b
                        .DeleteMany<ElasticSearchEventLogEntryDoc>(entriesToDelete)
                    );
                    // Returns the number of items in the bulk response, one per delete request
                    // sent. Nothing is logged on this path.
                    return r2.Items.Count;
                }
                // Zero when no fetched document matched, and no bulk request is sent.
                return 0;
            }

            // Removes every entry for this host and log dated at or before minDate, with the bound
            // converted to UTC.
            var r3 = await db.client.DeleteByQueryAsync<ElasticSearchEventLogEntryDoc>(i => i
                            .Query(q => q
                                .Bool(b => b
                                    .Filter(
                                        fq => fq.Term(t => t.HostKey, this.Host.ToLower()),
                                        fq => fq.Term(t => t.Log, this.LogName),
                                        fq => fq.DateRange(r => r
                                            .Field(f => f.Date)
                                            .LessThanOrEquals(minDate.ToUniversalTime())
                                        )
                                    )
                                )
                            )
                        );

            // Records the deleted count at Special level, then returns the same count.
            Log(Level.Special, Resources.DELETED_X_ENTRIES, new Dictionary<string, object> { { Resources.COUNT, r3.Deleted } });
            return r3.Deleted;
        }

        /// <summary>
        /// Blocks on the inherited DeleteAsync.
        /// </summary>
        public void Delete()
        {
            DeleteAsync().GetAwaiter().GetResult();
        }

        /// <summary>
        /// Removes every document for this host and log, with no date bound.
        /// </summary>
        protected override async Task<DeleteByQueryResponse> DeleteAsyncImpl()
        {
            return await db.client.DeleteByQueryAsync<ElasticSearchEventLogEntryDoc>(i => i
                        .Query(q => q
                        .Bool(b => b
                            .Filter(
                                fq => fq.Term(t => t.HostKey, this.Host.ToLower()),
                                fq => fq.Term(t => t.Log, this.LogName)
                            )
                        )));
        }
    }
}
