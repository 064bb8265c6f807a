/*
 * Stores and reads text log entries in Elasticsearch for one host and log name. Writes are
 * buffered in an inherited queue and sent in bulk to the "textlog-entries" index, either once the
 * batch size is reached or when the session is committed. Every read filters on the lowercased
 * host key and the exact log name, sorts newest first by date with Index breaking ties, and wraps
 * each document in a TextLogEntryEx, passing the auxiliary value when it is set. Each synchronous
 * method blocks on its async counterpart, and GetNext keeps one search enumerator alive between
 * calls.
 */
using Elasticsearch.Net;
using Nest;
using ServerManagerLibrary;
using ServerManagerWindowsLibrary;
using ServerManagerWindowsLibrary.LogRepository;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using XPlatformShared;
using Level = XPlatformShared.Level;

namespace ServerManagerService
{
    /// <summary>
    /// Implements the text log repository on the shared Elasticsearch base, from which the client,
    /// write queue, reader state and auxiliary value used below are inherited.
    /// </summary>
    public class ElasticSearchTextLogRepository :  BaseElasticSearchLogRepository<TextLogEntry, ElasticSearchTextLogEntryDoc>, IRepositoryTextLog
    {
        #region Properties

        /// <summary>
        /// Set once to the log name and exposed through FullName; nothing here changes it
        /// afterwards.
        /// </summary>
        private string fullPath;

        public string FullName { get { return fullPath; } }

        #endregion Properties

        #region Constructors

        public ElasticSearchTextLogRepository(string host, string log, ElasticSearchDataProviderModel model, ISenderLogger logger, CancellationToken cancellationToken) 
            : base(model, logger, cancellationToken)
        {
            Initialize(host, log);
        }

        /// <summary>
        /// Differs from the first constructor only in passing the extra auxiliary string to the
        /// base constructor.
        /// </summary>
        public ElasticSearchTextLogRepository(string host, string log, ElasticSearchDataProviderModel model, string auxilary, ISenderLogger logger, CancellationToken cancellationToken) 
            : base(model, auxilary, logger, cancellationToken)
        {
            Initialize(host, log);
        }

        /// <summary>
        /// Host and LogName are the two terms every query below filters on; Host is lowercased at
        /// query time, while LogName is matched exactly as given.
        /// </summary>
        private void Initialize(string host, string log)
        {
            Host = host;
            LogName = log;

            fullPath = log;
        }

        #endregion Constructors

        /// <summary>
        /// The id is a position chosen by the caller: 0 for single lookups, and 1-based within a
        /// page for range reads.
        /// </summary>
        protected override TextLogEntry CreateInstance(int id, ElasticSearchTextLogEntryDoc entryDoc)
        {
            return new TextLogEntryEx(id, entryDoc);
        }

        protected override TextLogEntry CreateInstance(int id, string auxiliary, ElasticSearchTextLogEntryDoc entryDoc)
        {
            return new TextLogEntryEx(id, auxiliary, entryDoc);
        }

        /// <summary>
        /// Runs three separate queries: the last entry, the oldest date and the count. On an empty
        /// log, LatestDT keeps its default, OldestDT is default(DateTime) and the count is 0.
        /// </summary>
        public TableMetaDataModel GetSummary()
        {
            TableMetaDataModel ret = new TableMetaDataModel();

            var lastEntry = GetLastEntry();
            if (lastEntry != null)
            {
                ret.LatestDT = lastEntry.DateTime;
            }

            ret.OldestDT = GetOldestDateTime();
            ret.NumberOfEntries = (uint)GetEntryCount();

            return ret;
        }

        public string DisplaySize => throw new NotImplementedException();

        /// <summary>
        /// Does nothing; the write queue is created lazily on the first write instead.
        /// </summary>
        public void StartSession()
        {
        }

        /// <summary>
        /// Queues the entry and commits at once, so the entry is sent without waiting for the batch
        /// to fill.
        /// </summary>
        public void Append(TextLogEntry e)
        {
            WriteToSession(e);
            CommitSession();
        }

        public void WriteToSession(TextLogEntry e)
        {
            // Stamps the entry with this repository's host and log before it is converted to a
            // stored document.
            e.hostLog = new HostLog(Host, LogName);

			// Blocks the calling thread until the async write finishes, including any bulk flush
			// it triggers.
			WriteToSessionAsync(e).GetAwaiter().GetResult();
        }

		public async Task WriteToSessionAsync(TextLogEntry e)
		{
			// The queue is null before the first write and after each commit, so it is created
			// here on demand.
			if (bulkInsertQueue == null)
			{
				bulkInsertQueue = new List<ElasticSearchTextLogEntryDoc>();
			}

			bulkInsertQueue.Add(new ElasticSearchTextLogEntryDoc(e));
			// Flushes once the queue reaches batchSize; for example, with a batchSize of 500 the
			// 500th queued write sends the batch.
			if (bulkInsertQueue.Count >= batchSize)
			{
				await BulkAsync();
			}
		}

		public void CommitSession()
		{
			CommitSessionAsync().GetAwaiter().GetResult();
		}

		public async Task CommitSessionAsync()
		{
			// Nothing is sent when the queue is null or empty; after a flush the queue is set to
			// null so the next write starts a fresh list.
			if (bulkInsertQueue != null && bulkInsertQueue.Count > 0)
			{
				await BulkAsync();
				bulkInsertQueue = null;
			}
		}

		protected override async Task<BulkResponse> BulkAsyncImpl()
		{
			// All writes go to one fixed index, so hosts and logs are told apart by document
			// fields rather than by index.
			var ret = await db.client.BulkAsync(b => b.Index("textlog-entries")
				.IndexMany(bulkInsertQueue));

			return ret;
		}

        public TextLogEntry GetLastEntry()
        {
            return GetLastEntryAsync().GetAwaiter().GetResult();
        }

        public async Task<TextLogEntry> GetLastEntryAsync()
        {
            // Finds the newest entry by filtering on host and log, sorting by date descending with
            // Index breaking ties between equal timestamps, and taking one hit.
            var searchResults = await db.client.SearchAsync<ElasticSearchTextLogEntryDoc>(i => i
				.Query(q => q
                    .Bool(b => b
                        .Filter(fq => fq.Term(t => t.HostKey, Host.ToLower()),
                            fq => fq.Term(t => t.Log, LogName))))
				.Sort(s => s.Descending(e => e.Date).Descending(e => e.Index))
                .Size(1));

			// Returns on the first document; an empty result falls through to null.
			foreach (var row in searchResults.Documents)
			{
				if (auxiliary == null)
				{
					return CreateInstance(0, row);
				}
				return CreateInstance(0, auxiliary, row);
			}

			return null;
        }

		public int GetEntryCount()
		{
            // The long count is narrowed to int here.
            return (int)GetEntryCountAsyc().GetAwaiter().GetResult();
		}

		public async Task<long> GetEntryCountAsyc()
		{
			var countResults = await db.client.CountAsync<ElasticSearchTextLogEntryDoc>(i => i
                    .Query(q => q
                        .Bool(b => b
                            .Filter(fq => fq.Term(t => t.HostKey, Host.ToLower()),
                                fq => fq.Term(t => t.Log, LogName)))));
			return countResults.Count;
		}


		public TextLogEntry GetNext()
        {
            return GetNextAsync().GetAwaiter().GetResult();
        }

        public async Task<TextLogEntry> GetNextAsync()
        {

            // dbReader is null before the first call and after a pass ends, so the search runs
            // once per pass and later calls only advance the enumerator.
            if (dbReader == null)
            {
                // Fetches at most MAX_ITEMS entries dated between oldestDT and latestDT inclusive,
                // both converted to UTC, newest first; matches beyond that cap are not returned in
                // this pass.
                var searchResults = await db.client.SearchAsync<ElasticSearchTextLogEntryDoc>(i => i
                    .Query(q => q
                        .Bool(b => b
                            .Filter(fq => fq.Term(t => t.HostKey, Host.ToLower()),
                                fq => fq.Term(t => t.Log, LogName),
                                fq => fq.DateRange(r => r
                                    .Field(f => f.Date)
                                    .GreaterThanOrEquals(oldestDT.ToUniversalTime())
                                    .LessThanOrEquals(latestDT.ToUniversalTime())))))
                    .Sort(s => s.Descending(d => d.Date).Descending(e => e.Index))
					.Size(ElasticSearchBase.MAX_ITEMS));

                dbReader = searchResults.Documents.GetEnumerator();
            }

            if (dbReader.MoveNext())
            {
                if (auxiliary == null)
                {
                    // dataReaderId is pre-incremented, so ids keep rising across calls; it is not
                    // reset here when a pass ends.
                    return CreateInstance(++dataReaderId, dbReader.Current);
                }
                return CreateInstance(++dataReaderId, auxiliary, dbReader.Current);
            }
            // Clearing the reader and returning null signal the end of the pass, and the next call
            // issues a fresh search.
            dbReader = null;
            return null;
        }

        public DateTime GetOldestDateTime()
        {
            return GetOldestDateTimeAsync().GetAwaiter().GetResult();
        }

        public async Task<DateTime> GetOldestDateTimeAsync()
        {
            // The oldest entry is the first hit in ascending date and Index order.
            var searchResults = await db.client.SearchAsync<ElasticSearchTextLogEntryDoc>(i => i
                .Query(q => q
                    .Bool(b => b
                        .Filter(fq => fq.Term(t => t.HostKey, Host.ToLower()),
                            fq => fq.Term(t => t.Log, LogName))))
				.Sort(s => s.Ascending(e => e.Date).Ascending(e => e.Index))
				.Size(1));

            foreach (var row in searchResults.Documents)
			{
				return row.Date;
			}

            // An empty log yields default(DateTime), which is DateTime.MinValue.
            return new DateTime();
        }

        public List<TextLogEntry> GetRange(DateTime latestDT, int maxCount, out int startPosition, out int totalCount)
        {
            // Item2 (start position) and Item3 (total count) are longs narrowed to int for the out
            // parameters.
            Tuple<List<TextLogEntry>, long, long> ret = GetRangeAsync(latestDT, maxCount).GetAwaiter().GetResult();
            startPosition = (int)ret.Item2;
            totalCount = (int)ret.Item3;

            return ret.Item1;
        }

        /// <summary>
        /// Issues three queries: the total count, the count of entries strictly newer than
        /// latestDT, and then up to maxCount entries at or before latestDT, newest first. For
        /// example, with 10 newer entries the page starts at position 11.
        /// </summary>
        public async Task<Tuple<List<TextLogEntry>, long, long>> GetRangeAsync(DateTime latestDT, int maxCount)
        {
            long totalCount = await GetEntryCountAsyc();

            var countResults = await db.client.CountAsync<ElasticSearchTextLogEntryDoc>(i => i
                .Query(q => q
                    .Bool(b => b
                        .Filter(fq => fq.Term(t => t.HostKey, Host.ToLower()),
                            fq => fq.Term(t => t.Log, LogName),
                            fq => fq.DateRange(r => r
                                .Field(f => f.Date)
                                .GreaterThan(latestDT.ToUniversalTime()))))));

			var searchResults = await db.client.SearchAsync<ElasticSearchTextLogEntryDoc>(i => i
				.Query(q => q
					.Bool(b => b
						.Filter(fq => fq.Term(t => t.HostKey, Host.ToLower()),
							fq => fq.Term(t => t.Log, LogName),
							fq => fq.DateRange(r => r
								.Field(f => f.Date)
								.LessThanOrEquals(latestDT.ToUniversalTime())))))
					.Sort(s => s.Descending(d => d.Date).Descending(e => e.Index))
					.Size(maxCount));

			List<TextLogEntry> ret = new List<TextLogEntry>();
			int index = 0;

            foreach (var row in searchResults.Documents)
            {
                // Cancellation stops building the list and returns the entries made so far instead
                // of throwing.
                if (cancellationToken.IsCancellationRequested)
                {
                    break;
                }

                if (auxiliary == null)
                {
                    // Ids are 1-based positions within the returned page, not within the whole
                    // log.
                    ret.Add(CreateInstance(++index, row));
                }
                else
                {
                    ret.Add(CreateInstance(++index, auxiliary, row));
                }
            }


            // The newer count plus one is the 1-based position of the first returned entry in the
            // newest-first ordering.
            return new Tuple<List<TextLogEntry>, long, long>(ret, countResults.Count + 1, totalCount);

        }

        public List<TextLogEntry> GetRange(int startPosition, int maxCount, out int totalCount)
        {
            Tuple<List<TextLogEntry>, long> ret = GetRange(startPosition, maxCount).GetAwaiter().GetResult();
            totalCount = (int)ret.Item2;

            return ret.Item1;
        }

        /// <summary>
        /// Offset paging with a 1-based startPosition: for example, startPosition 21 with maxCount
        /// 10 skips the 20 newest entries and returns positions 21 to 30.
        /// </summary>
        public async Task<Tuple<List<TextLogEntry>, long>> GetRange(int startPosition, int maxCount)
        {
            long totalCount = await GetEntryCountAsyc();

            var searchResults = await db.client.SearchAsync<ElasticSearchTextLogEntryDoc>(i => i
                .Query(q => q
                    .Bool(b => b
                        .Filter(fq => fq.Term(t => t.HostKey, Host.ToLower()),
                            fq => fq.Term(t => t.Log, LogName))))
					.Sort(s => s.Descending(d => d.Date).Descending(e => e.Index))
					.From(startPosition - 1)
					.Size(maxCount));

			List<TextLogEntry> ret = new List<TextLogEntry>();
			int index = 0;

            foreach (var row in searchResults.Documents)
            {
                if (cancellationToken.IsCancellationRequested)
                {
                    break;
                }

                if (auxiliary == null)
                {
                    ret.Add(CreateInstance(++index, row));
                }
                else
                {
                    ret.Add(CreateInstance(++index, auxiliary, row));
                }
            }

            return new Tuple<List<TextLogEntry>, long>(ret, totalCount);
        }


        public int Truncate(FilterModel filterModel, DateTime minDate)
        {
            return (int)TruncateAsync(filterModel, minDate).GetAwaiter().GetResult();
        }

        public async Task<long> TruncateAsync(FilterModel filterModel, DateTime minDate)
        {
            // With a filter model, candidate entries are fetched and matched in memory; without
            // one, deletion is a single delete-by-query on the server.
            if (filterModel != null)
            {
                FilterExecuter<TextLogEntry> fe = CreateFilterExecutor(filterModel);

                // Candidates are entries dated at or before minDate, capped at MAX_ITEMS and
                // unsorted.
                var searchResults = await db.client.SearchAsync<ElasticSearchTextLogEntryDoc>(i => i
                   .Query(q => q
                       .Bool(b => b
                           .Filter(fq => fq.Term(t => t.HostKey, Host.ToLower()),
                               fq => fq.Term(t => t.Log, LogName),
                               fq => fq.DateRange(r => r
                                   .Field(f => f.Date)
                                   .LessThanOrEquals(minDate.ToUniversalTime())))))
                   .Size(ElasticSearchBase.MAX_ITEMS));

                IEnumerator<ElasticSearchTextLogEntryDoc> enumerator = searchResults.Documents.GetEnumerator();
                List<ElasticSearchTextLogEntryDoc> entriesToDelete = new List<ElasticSearchTextLogEntryDoc>();
                while (enumerator.MoveNext())
                {
                    // Each document is wrapped with id 0 only so the filter can test it.
                    TextLogEntryEx tle = new TextLogEntryEx(0, enumerator.Current);
                    if (fe.IsMatch(tle))
                    {
                        entriesToDelete.Add(enumerator.Current);
                    }
                }

                if (entriesToDelete.Count > 0)
                {
                    // Deletes all matched documents in one bulk request; the returned value is the
                    // number of bulk items, one per document sent.
                    var ret = await db.client.BulkAsync(b => b.DeleteMany(entriesToDelete));
                    return ret.Items.Count;
                }

                return 0;
            }

            // Deletes every entry of this host and log dated at or before minDate, then logs and
            // returns the Deleted count from the response.
            var ret1 = await db.client.DeleteByQueryAsync<ElasticSearchTextLogEntryDoc>(i => i
                .Query(q => q
                    .Bool(b => b
                        .Filter(fq => fq.Term(t => t.HostKey, Host.ToLower()),
                            fq => fq.Term(t => t.Log, LogName),
                            fq => fq.DateRange(r => r
                                .Field(f => f.Date)
                                .LessThanOrEquals(minDate.ToUniversalTime()))))));

            Log(Level.Info, Resources.DELETED_X_ENTRIES, new Dictionary<string, object> { { Resources.COUNT, ret1.Deleted } });
            return ret1.Deleted;
        }

        public void Delete()
        {
            DeleteAsync().GetAwaiter().GetResult();
        }

        /// <summary>
        /// Matches every document of this host and log with no date limit.
        /// </summary>
        protected override async Task<DeleteByQueryResponse> DeleteAsyncImpl()
        {
            return await db.client.DeleteByQueryAsync<ElasticSearchTextLogEntryDoc>(i => i
                    .Query(q => q
                        .Bool(b => b
                            .Filter(fq => fq.Term(t => t.HostKey, Host.ToLower()),
                                fq => fq.Term(t => t.Log, LogName)))));
        }
    }
}
