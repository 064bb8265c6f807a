/*
 * Stores and reads syslog entries for one host in Elasticsearch through the NEST client; every
 * search, count and delete-by-query is filtered on the lowercased host key. Reads take three
 * shapes: a cursor that GetNext walks over one date-bounded search, pages addressed by date or by
 * a one-based position, and summaries built from counts and terms aggregations. Writes either
 * index one document at once or collect documents in the inherited bulk queue, which is flushed on
 * reaching the batch size and again by CommitSessionAsync. The blocking members that do work wait
 * on their async counterparts. Documents become SyslogEntry objects through the CreateInstance
 * overload chosen by whether an auxiliary value is set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using EvriVio;
using Nest;
using ServerManagerLibrary;
using ServerManagerWindowsLibrary;
using XPlatformShared;

namespace ServerManagerService
{
    public class ElasticSearchSyslogRepository :
        BaseElasticSearchLogRepository<SyslogEntry, ElasticSearchSyslogEntryDoc>,
        ServerManagerWindowsLibrary.LogRepository.IRepositorySyslog
    {
        public ElasticSearchSyslogRepository(
            string host,
            ElasticSearchDataProviderModel model,
            IBaseLogger logger,
            CancellationToken cancellationToken) : base(model, logger, cancellationToken)
        {
            Host = host;
        }

        /// <summary>
        /// Same as the first constructor but forwards the auxilary string to the base; read paths
        /// below pick the three-argument CreateInstance whenever the auxiliary field is non-null.
        /// </summary>
        public ElasticSearchSyslogRepository(
            string host,
            ElasticSearchDataProviderModel model,
            string auxilary,
            IBaseLogger logger,
            CancellationToken cancellationToken) : base(model, auxilary, logger, cancellationToken)
        {
            Host = host;
        }

        /// <summary>
        /// Wraps a raw document as a SyslogEntryEx; the id is the caller's position counter, not a
        /// stored key.
        /// </summary>
        protected override SyslogEntry CreateInstance(
            int id,
            ElasticSearchSyslogEntryDoc entryDoc)
        {
            return new SyslogEntryEx(id, entryDoc);
        }

        protected override SyslogEntry CreateInstance(
            int id,
            string auxiliary,
            ElasticSearchSyslogEntryDoc entryDoc)
        {
            return new SyslogEntryEx(id, auxiliary, entryDoc);
        }

        public string RepositoryHost
        {
            // Joins the parent model's id and the host with a backslash, so a parent id "A" and
            // host "web1" give "A\web1".
            get { return $"{model.Parent.Id}\\{Host}"; }
        }

        public string FullName
        {
            get { return $"{Host}\\Syslog"; }
        }

        public TableMetaDataModel GetSummary()
        {
            return GetSummaryAsync().GetAwaiter().GetResult();
        }

        /// <summary>
        /// Fills the summary from three separate round trips: newest entry, oldest date and host
        /// entry count.
        /// </summary>
        public async Task<TableMetaDataModel> GetSummaryAsync()
        {
            TableMetaDataModel sum = new TableMetaDataModel();

            SyslogEntry le = await GetLastEntryAsync();
            // With no entries LatestDT keeps its default value, and GetOldestDateTimeAsync
            // likewise returns a default DateTime.
            if (le != null)
            {
                sum.LatestDT = le.DateTime;
            }
            sum.OldestDT = await GetOldestDateTimeAsync();

            long count = await GetEntryCountAsyc();
            // The long count is narrowed to uint to fit the model.
            sum.NumberOfEntries = (uint)count;

            // Sizes are reported as zero here.
            sum.DataSize = 0;
            sum.IndexSize = 0;

            return sum;
        }

        public SyslogFacilitySummary GetFacilitySummary()
        {
            return GetFacilitySummaryAsync().GetAwaiter().GetResult();
        }

        public async Task<SyslogFacilitySummary> GetFacilitySummaryAsync()
        {
            SyslogFacilitySummary sum = new SyslogFacilitySummary();

            // Size(0) returns no hits, only the terms aggregation over Facility for this host, so
            // the response carries bucket counts alone.
            ISearchResponse<ElasticSearchSyslogEntryDoc> se = await db.client.SearchAsync<ElasticSearchSyslogEntryDoc>(
                i => i
                .Size(0)
                .Query(q => q
                    .Bool(b => b
                        .Filter(
                            fq => fq.Term(t => t.HostKey, this.Host.ToLower())))
                   )
                .Aggregations(a =>
                    a.Terms("aggs1", t => t.Field(f => f.Facility))
                )
            );

            foreach (var x in se.Aggregations.Values)
            {
                // The single terms aggregation is read back as a BucketAggregate whose items are
                // keyed buckets.
                var s = (BucketAggregate)x;
                foreach (var item in s.Items)
                {
                    var k = (KeyedBucket<Object>)item;
                    // The bucket key is unboxed as long and narrowed to byte before casting to the
                    // enum, so a key that is not a boxed long throws here.
                    Facility facility = (Facility)(byte)(long)k.Key;
                    // DocCount is nullable; a bucket without a count throws on Value.
                    int count = (int)k.DocCount.Value;
                    // Only facilities that came back as buckets are set; every other field keeps
                    // its default value, and an unmatched enum value is skipped.
                    switch (facility)
                    {
                        case Facility.Kern:
                            sum.Kern = count;
                            break;
                        case Facility.User:
                            sum.User = count;
                            break;
                        case Facility.Mail:
                            sum.Mail = count;
                            break;
                        case Facility.Daemon:
                            sum.Daemon = count;
                            break;
                        case Facility.Auth:
                            sum.Auth = count;
                            break;
                        case Facility.Syslog:
                            sum.Syslog = count;
                            break;
                        case Facility.Lpr:
                            sum.Lpr = count;
                            break;
                        case Facility.News:
                            sum.News = count;
                            break;
                        case Facility.Uucp:
                            sum.Uucp = count;
                            break;
                        case Facility.Clock:
                            sum.Clock = count;
                            break;
                        case Facility.Auth10:
                            sum.Auth10 = count;
                            break;
                        case Facility.Ftp:
                            sum.Ftp = count;
                            break;
                        case Facility.Ntp:
                            sum.Ntp = count;
                            break;
                        case Facility.Auth13:
                            sum.Auth13 = count;
                            break;
                        case Facility.Auth14:
                            sum.Auth14 = count;
                            break;
                        case Facility.Clock15:
                            sum.Clock15 = count;
                            break;
                        case Facility.Local0:
                            sum.Local0 = count;
                            break;
                        case Facility.Local1:
                            sum.Local1 = count;
                            break;
                        case Facility.Local2:
                            sum.Local2 = count;
                            break;
                        case Facility.Local3:
                            sum.Local3 = count;
                            break;
                        case Facility.Local4:
                            sum.Local4 = count;
                            break;
                        case Facility.Local5:
                            sum.Local5 = count;
                            break;
                        case Facility.Local6:
                            sum.Local6 = count;
                            break;
                        case Facility.Local7:
                            sum.Local7 = count;
                            break;
                    }
                }
            }

            return sum;
        }

        public SyslogPrioritySummary GetPrioritySummary()
        {
            return SyslogPrioritySummaryAsync().GetAwaiter().GetResult();
        }

        public async Task<SyslogPrioritySummary> SyslogPrioritySummaryAsync()
        {
            SyslogPrioritySummary sum = new SyslogPrioritySummary();

            // Same aggregation pattern as the facility summary, grouped on the Priority field
            // instead.
            ISearchResponse<ElasticSearchSyslogEntryDoc> se = await db.client.SearchAsync<ElasticSearchSyslogEntryDoc>(
                i => i
                .Size(0)
                .Query(q => q
                    .Bool(b => b
                        .Filter(
                            fq => fq.Term(t => t.HostKey, this.Host.ToLower())))
                   )
                .Aggregations(a =>
                    a.Terms("priorities", t => t.Field(f => f.Priority))
                )
            );

            foreach (var x in se.Aggregations.Values)
            {
                var s = (BucketAggregate)x;
                foreach (var item in s.Items)
                {
                    var k = (KeyedBucket<Object>)item;
                    // Uses the same long-to-byte unboxing as the facility keys, with the same
                    // failure on another key type.
                    Priority priority = (Priority)(byte)(long)k.Key;
                    int count = (int)k.DocCount.Value;
                    // Priorities without a bucket keep their default in the summary.
                    switch (priority)
                    {
                        case Priority.Alert:
                            sum.Alert = count;
                            break;
                        case Priority.Crit:
                            sum.Crit = count;
                            break;
                        case Priority.Debug:
                            sum.Debug = count;
                            break;
                        case Priority.Emerg:
                            sum.Emerg = count;
                            break;
                        case Priority.Error:
                            sum.Error = count;
                            break;
                        case Priority.Info:
                            sum.Info = count;
                            break;
                        case Priority.Notice:
                            sum.Notice = count;
                            break;
                        case Priority.Warning:
                            sum.Warning = count;
                            break;
                    }
                }
            }

            return sum;
        }

        public string DisplaySize
        {
            get
            {
                return string.Empty;
            }
        }

        public void StartSession()
        {
        }

        public bool Append(SyslogEntry e)
        {
            // Indexes the single entry at once instead of queueing it, then returns false whatever
            // the outcome.
            AppendAsync(e).GetAwaiter().GetResult();
            return false;
        }

        public async Task AppendAsync(SyslogEntry e)
        {
            // Converts the entry to its document form and indexes it through the client's default
            // index mapping, not the index named in BulkAsyncImpl.
            var doc = new ElasticSearchSyslogEntryDoc(e);
            await db.client.IndexDocumentAsync(doc);
        }

        public async Task<bool> AppendAsync(List<SyslogEntry> entries)
        {
            // Each entry goes through the batching path, so a long list is flushed in batchSize
            // chunks during the loop and the remainder by the commit.
            foreach (var e in entries)
            {
                await WriteToSessionAsync(e);
            }
            await CommitSessionAsync();
            return false;
        }

        public void WriteToSession(SyslogEntry e)
        {
        }

        private async Task WriteToSessionAsync(SyslogEntry e)
        {
            // The queue is created lazily because CommitSessionAsync sets it to null after
            // flushing.
            if (bulkInsertQueue == null)
            {
                bulkInsertQueue = new List<ElasticSearchSyslogEntryDoc>();
            }
            bulkInsertQueue.Add(new ElasticSearchSyslogEntryDoc(e));
            // Reaching batchSize triggers a flush through the base class BulkAsync, which calls
            // BulkAsyncImpl.
            if (bulkInsertQueue.Count >= batchSize)
            {
                await BulkAsync();
            }
        }

        public void CommitSession()
        {
        }

        public async Task CommitSessionAsync()
        {
            // Skips the round trip when nothing is queued; after a flush the queue is dropped so
            // the next session starts with a new list.
            if (bulkInsertQueue != null && bulkInsertQueue.Count > 0)
            {
                await BulkAsync();
                bulkInsertQueue = null;
            }
        }

        protected override async Task<BulkResponse> BulkAsyncImpl()
        {
            // Sends every queued document in one bulk request to the "syslog-entries" index.
            return await db.client.BulkAsync(b => b
                    .Index("syslog-entries")
                    .IndexMany(bulkInsertQueue));
        }

        public SyslogEntry GetLastEntry()
        {
            return GetLastEntryAsync().GetAwaiter().GetResult();
        }

        public async Task<SyslogEntry> GetLastEntryAsync()
        {
            // Sorts newest first by Date with Index as tie-breaker and takes one hit, so two
            // entries sharing a timestamp resolve the same way on every call.
            var es = (await db.client.SearchAsync<ElasticSearchSyslogEntryDoc>(
                i => i
                .Query(q => q
                    .Bool(b => b
                        .Filter(fq => fq
                            .Term(t => t.HostKey, Host.ToLower()))))
                .Sort(sort => sort.Descending(e => e.Date).Descending(e => e.Index))
                .Size(1))).Documents.GetEnumerator();

            // An empty result set returns null; a found entry gets id 0 since it is not part of a
            // numbered sequence.
            if (es.MoveNext())
            {
                if (auxiliary == null)
                {
                    return CreateInstance(0,
                         es.Current);
                }
                else
                {
                    return CreateInstance(0,
                        auxiliary,
                        es.Current);
                }
            }

            return null;
        }

        public int GetEntryCount()
        {
            // The long count is narrowed to int for the blocking interface.
            return (int)GetEntryCountAsyc().GetAwaiter().GetResult();
        }

        public async Task<long> GetEntryCountAsyc()
        {
            // A count request on the host filter only, so it covers every stored date.
            CountResponse countResults = await db.client.CountAsync<ElasticSearchSyslogEntryDoc>(i => i
                .Query(q => q
                    .Bool(b => b
                        .Filter(fq => fq.Term(t => t.HostKey, Host.ToLower())))));

            return countResults.Count;
        }

        public SyslogEntry GetNext()
        {
            return GetNextAsync().GetAwaiter().GetResult();
        }

        /// <summary>
        /// Works as a cursor shared across calls through dbReader and dataReaderId: the first call
        /// runs the search, later calls advance over the buffered hits.
        /// </summary>
        public async Task<SyslogEntry> GetNextAsync()
        {
            if (dbReader == null)
            {
                // Fetches at most MAX_ITEMS documents between the oldestDT and latestDT fields,
                // both converted to UTC and inclusive, newest first; entries beyond that cap are
                // never returned by this cursor.
                var se = await db.client.SearchAsync<ElasticSearchSyslogEntryDoc>(
                    i => i
                        .Query(q => q
                            .Bool(b => b
                                .Filter(
                                    fq => fq.Term(t => t.HostKey, Host.ToLower()),
                                    fq => fq.DateRange(r => r.Field(f => f.Date).GreaterThanOrEquals(oldestDT.ToUniversalTime()).LessThanOrEquals(latestDT.ToUniversalTime())))))
                        .Sort(sort => sort.Descending(e => e.Date).Descending(e => e.Index))
                        .Size(ElasticSearchBase.MAX_ITEMS)
                );

                dbReader = se.Documents.GetEnumerator();
            }

            if (dbReader.MoveNext())
            {
                if (auxiliary == null)
                {
                    // dataReaderId is pre-incremented, so ids run 1, 2, 3 and keep growing across
                    // searches because it is not reset here.
                    return CreateInstance(++dataReaderId,
                        dbReader.Current);
                }
                else
                {
                    return CreateInstance(++dataReaderId,
                        auxiliary,
                        dbReader.Current);
                }
            }

            // Clearing the reader at the end means the next call starts a fresh search, while this
            // call returns null to mark the end.
            dbReader = null;
            return null;
        }

        public DateTime GetOldestDateTime()
        {
            return GetOldestDateTimeAsync().GetAwaiter().GetResult();
        }

        public async Task<DateTime> GetOldestDateTimeAsync()
        {
            // Mirror of GetLastEntryAsync with ascending sorts, so the first hit is the oldest
            // entry for the host.
            ISearchResponse<ElasticSearchSyslogEntryDoc> le = await db.client.SearchAsync<ElasticSearchSyslogEntryDoc>(
                i => i
                .Query(q => q
                    .Bool(b => b
                        .Filter(
                            fq => fq.Term(t => t.HostKey, this.Host.ToLower()))))
                .Sort(sort => sort.Ascending(e => e.Date).Ascending(e => e.Index))
                .Size(1)
            );

            var logEntry = le.Documents.GetEnumerator();
            if (logEntry.MoveNext())
            {
                return logEntry.Current.Date;
            }

            // With no entries the result is the default DateTime rather than null.
            return new DateTime();
        }

        public List<SyslogEntry> GetRange(DateTime latestDT, int maxCount,
            out int startPosition, out int totalCount)
        {
            // Item2 becomes the one-based start position and Item3 the total count, both narrowed
            // from long to int.
            Tuple<List<SyslogEntry>, long, long> result = GetRangeAsync(latestDT,
                maxCount).GetAwaiter().GetResult();
            startPosition = (int)result.Item2;
            totalCount = (int)result.Item3;
            return result.Item1;
        }

        /// <summary>
        /// Returns a page of up to maxCount entries at or before latestDT, newest first, together
        /// with where that page starts in the full newest-first order and the host's total count.
        /// </summary>
        public async Task<Tuple<List<SyslogEntry>, long, long>> GetRangeAsync(DateTime latestDT, int maxCount)
        {
            long totalCount = await GetEntryCountAsyc();

            // Counts entries strictly newer than latestDT; these all sort ahead of the page, so
            // for example 5 newer entries place the page's first entry at position 6.
            CountResponse countResults = await db.client.CountAsync<ElasticSearchSyslogEntryDoc>(i => i
               .Query(q => q
                   .Bool(b => b
                       .Filter(
                           fq => fq.Term(t => t.HostKey, Host.ToLower()),
                           fq => fq.DateRange(r => r.Field(f => f.Date).GreaterThan(latestDT.ToUniversalTime())))))
               );

            // The upper bound is inclusive, complementing the strict GreaterThan in the count
            // above, so each entry falls in exactly one of the two sets.
            var se = await db.client.SearchAsync<ElasticSearchSyslogEntryDoc>(
                i => i
                .Query(q => q
                    .Bool(b => b
                        .Filter(fq => fq
                            .Term(t => t.HostKey, this.Host.ToLower()),
                        fq => fq.DateRange(r => r.Field(f => f.Date).LessThanOrEquals(latestDT.ToUniversalTime())))))
                .Sort(sort => sort.Descending(e => e.Date).Descending(e => e.Index))
                .Size(maxCount)
                );

            var L = new List<SyslogEntry>();
            int position = 0;

            foreach (var item in se.Documents)
            {
                // Cancellation stops converting hits and returns the entries built so far rather
                // than throwing.
                if (cancellationToken.IsCancellationRequested)
                {
                    break;
                }

                // Ids inside the page restart at 1; the page's place in the full order is carried
                // by the returned start position.
                if (auxiliary == null)
                {
                    L.Add(CreateInstance(++position,
                        item));
                }
                else
                {
                    L.Add(CreateInstance(++position,
                        auxiliary,
                        item));
                }
            }

            // Adds one to turn the count of newer entries into the one-based position of the first
            // returned entry.
            return new Tuple<List<SyslogEntry>, long, long>(L, countResults.Count + 1, totalCount);
        }

        public List<SyslogEntry> GetRange(int startPosition, int maxCount,
            out int totalCount)
        {
            Tuple<List<SyslogEntry>, long> result = GetRange(startPosition,
                maxCount).GetAwaiter().GetResult();
            totalCount = (int)result.Item2;
            return result.Item1;
        }

        /// <summary>
        /// Pages by position instead of date: startPosition is one-based, so From(startPosition -
        /// 1) maps position 1 to offset 0 and position 11 to offset 10.
        /// </summary>
        public async Task<Tuple<List<SyslogEntry>, long>> GetRange(int startPosition, int maxCount)
        {
            long totalCount = await GetEntryCountAsyc();

            var se = await db.client.SearchAsync<ElasticSearchSyslogEntryDoc>(
                i => i
                .Query(q => q
                    .Bool(b => b
                        .Filter(fq => fq
                            .Term(t => t.HostKey, Host.ToLower()))))
                .Sort(sort => sort.Descending(e => e.Date).Descending(e => e.Index))
                .From(startPosition - 1)
                .Size(maxCount)
                );

            var L = new List<SyslogEntry>();
            int position = 0;

            foreach (var item in se.Documents)
            {
                if (cancellationToken.IsCancellationRequested)
                {
                    break;
                }

                // As in the date-based page, entries are numbered from 1 within this page, not
                // from startPosition.
                if (auxiliary == null)
                {
                    L.Add(CreateInstance(++position,
                        item));
                }
                else
                {
                    L.Add(CreateInstance(++position,
                        auxiliary,
                        item));
                }
            }

            return new Tuple<List<SyslogEntry>, long>(L, totalCount);
        }

        public int Truncate(FilterModel filterModel, DateTime minDate)
        {
            // The deleted count is narrowed from long to int.
            return (int)TruncateAsync(filterModel, minDate).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Removes host entries at or before minDate, either only those matching a filter or all of
        /// them.
        /// </summary>
        public async Task<long> TruncateAsync(FilterModel filterModel, DateTime minDate)
        {
            if (filterModel != null)
            {
                // With a filter, matching happens in memory because the filter runs on SyslogEntry
                // objects rather than as an Elasticsearch query.
                FilterExecuter<SyslogEntry> filterService = CreateFilterExecutor(filterModel);
                // Loads at most MAX_ITEMS candidates, so one call evaluates no more than that many
                // old entries.
                var entries = (await db.client.SearchAsync<ElasticSearchSyslogEntryDoc>(
                    i => i
                        .Query(q => q
                            .Bool(b => b
                                .Filter(
                                    fq => fq.Term(t => t.HostKey, Host.ToLower()),
                                    fq => fq.DateRange(r => r.Field(f => f.Date).LessThanOrEquals(minDate.ToUniversalTime())))))
                        .Size(ElasticSearchBase.MAX_ITEMS)

                )).Documents.GetEnumerator();

                List<ElasticSearchSyslogEntryDoc> entriesToDelete = new List<ElasticSearchSyslogEntryDoc>();
                while (entries.MoveNext())
                {
                    // Each document is wrapped with id 0 just so the filter can test it; the
                    // auxiliary value is not applied here.
                    SyslogEntryEx syslogEntry = new SyslogEntryEx(0, entries.Current);
                    if (filterService.IsMatch(syslogEntry))
                    {
                        entriesToDelete.Add(entries.Current);
                    }
                }

                if (entriesToDelete.Count > 0)
                {
                    // Deletes the matched documents in one bulk request and returns the number of
                    // items in the bulk response.
                    return (await db.client.BulkAsync(b => b
                        .DeleteMany(entriesToDelete))).Items.Count();
                }
                return 0;
            }
            else
            {
                // Without a filter the deletion runs on the server through delete-by-query with
                // the same host and date bounds.
                var result = await db.client.DeleteByQueryAsync<ElasticSearchSyslogEntryDoc>(
                    i => i
                    .Query(q => q
                        .Bool(b => b
                            .Filter(
                                fq => fq.Term(t => t.HostKey, Host.ToLower()),
                                fq => fq.DateRange(r => r.Field(f => f.Date).LessThanOrEquals(minDate.ToUniversalTime()))))));

                // Only this branch logs the deleted count; the filtered branch returns without
                // logging.
                Log(Level.INFO,
                    Resources.DELETED_X_ENTRIES,
                    new Dictionary<string, object>
                    {
                        { Resources.COUNT, result.Deleted }
                    });
                return result.Deleted;
            }
        }

        public void Delete()
        {
            // DeleteAsync is inherited and runs DeleteAsyncImpl below.
            DeleteAsync().GetAwaiter().GetResult();
        }

        /// <summary>
        /// Deletes every document for this host regardless of date.
        /// </summary>
        protected override async Task<DeleteByQueryResponse> DeleteAsyncImpl()
        {
            return await db.client.DeleteByQueryAsync<ElasticSearchSyslogEntryDoc>(
                i => i
                .Query(q => q
                    .Bool(b => b
                        .Filter(
                            fq => fq.Term(t => t.HostKey, Host.ToLower())))));
        }
    }
}
