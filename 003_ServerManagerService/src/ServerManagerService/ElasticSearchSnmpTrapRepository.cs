/*
 * Reads, writes and deletes SNMP trap entries held in Elasticsearch through the NEST client in the
 * base class's db.client, scoping every search, count and delete here by an exact term match of
 * the document HostKey against the lowercased Host. Synchronous members block on their async
 * counterparts, so every operation has one implementation. Single appends index a document
 * directly, while list appends queue documents and flush them in bulk batches, with
 * CommitSessionAsync pushing out the remainder. Reads come as the newest entry, the oldest date, a
 * count, a forward cursor held between GetNextAsync calls, or descending pages, each document
 * wrapped as SnmpTrapEntryEx.
 */
using Nest;
using ServerManagerLibrary;
using ServerManagerWindowsLibrary;
using ServerManagerWindowsLibrary.LogRepository;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace ServerManagerService
{
    public class ElasticSearchSnmpTrapRepository : BaseElasticSearchLogRepository<SnmpTrapEntry, ElasticSearchSnmpTrapEntryDoc>, IRepositorySnmpTrap
    {
		/// <summary>
		/// Builds a repository for one host without auxiliary data and names its log "SNMP Traps";
		/// FullName joins Host with that LogName.
		/// </summary>
		public ElasticSearchSnmpTrapRepository(string host, ElasticSearchDataProviderModel model, XPlatformShared.IBaseLogger logger, CancellationToken cancellationToken)
			: base(model, logger, cancellationToken)
		{
			Host = host;
			LogName = "SNMP Traps";
		}

		/// <summary>
		/// Variant that forwards auxiliary data to the base class; it sets only Host, leaving
		/// LogName as the base constructor set it.
		/// </summary>
		public ElasticSearchSnmpTrapRepository(string host, ElasticSearchDataProviderModel model, string auxilary, XPlatformShared.IBaseLogger logger, CancellationToken cancellationToken)
			: base(model, auxilary, logger, cancellationToken)
		{
			Host = host;
		}

		/// <summary>
		/// Both factories wrap a raw document as SnmpTrapEntryEx, with id being the position the
		/// caller gives it in a result set.
		/// </summary>
		protected override SnmpTrapEntry CreateInstance(int id, ElasticSearchSnmpTrapEntryDoc entryDoc)
		{
			return new SnmpTrapEntryEx(id, entryDoc);
		}

		protected override SnmpTrapEntry CreateInstance(int id, string auxiliary, ElasticSearchSnmpTrapEntryDoc entryDoc)
		{
			return new SnmpTrapEntryEx(id, auxiliary, entryDoc);
		}

		/// <summary>
		/// Joins the parent data provider's Id and Host with a backslash, so each host is told
		/// apart under its provider.
		/// </summary>
		public string RepositoryHost => $"{model.Parent.Id}\\{Host}";

		public string FullName => Host + "\\" + LogName;

        public TableMetaDataModel GetSummary()
        {
            return GetSummaryAsync().GetAwaiter().GetResult();
        }

        /// <summary>
        /// Makes three separate round trips (newest entry, oldest date, count), so the values come
        /// from slightly different moments if traps arrive in between. LatestDT stays at its
        /// default when the host has no entries, and the sizes are reported as zero.
        /// </summary>
        public async Task<TableMetaDataModel> GetSummaryAsync()
        {
            TableMetaDataModel sum = new TableMetaDataModel();

            var e = await GetLastEntryAsync();
            if (e != null)
            {
                sum.LatestDT = e.DateTime;
            }
            sum.OldestDT = await GetOldestDateTimeAsync();
            // The long count is cast to uint, matching the summary model's field type.
            sum.NumberOfEntries = (uint)await GetEntryCountAsyc();
           
            sum.DataSize = 0;
            sum.IndexSize = 0;

            return sum;
        }

        public string DisplaySize => string.Empty;

        public void StartSession()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Blocks the caller until the single document has been indexed; any exception from the
        /// client surfaces here.
        /// </summary>
        public bool Append(SnmpTrapEntry e)
        {
            AppendAsync(e).GetAwaiter().GetResult();
            return false;
        }

        /// <summary>
        /// Lists of two or more go through the batched bulk path; a single entry is indexed
        /// directly, and an empty list sends nothing.
        /// </summary>
        public bool Append(List<SnmpTrapEntry> entries)
        {
            if (entries.Count > 1)
            {
                AppendAsync(entries).GetAwaiter().GetResult();
            }
            else
            {
                foreach (SnmpTrapEntry e in entries)
                {                    
                    AppendAsync(e).GetAwaiter().GetResult();
                }
            }
            return false;
        }

        /// <summary>
        /// IndexDocumentAsync names no index, so the target index comes from the client's own
        /// settings, unlike the bulk path which names one explicitly.
        /// </summary>
        public async Task AppendAsync(SnmpTrapEntry e)
        {
            var entryDoc = new ElasticSearchSnmpTrapEntryDoc(e);

            await db.client.IndexDocumentAsync(entryDoc);
        }

        /// <summary>
        /// Queues each entry, which may trigger intermediate bulk flushes, then commits whatever
        /// remains so nothing is left queued when the call returns.
        /// </summary>
        public async Task AppendAsync(List<SnmpTrapEntry> entries)
        {
            foreach (var e in entries)
            {
                await WriteToSessionAsync(e);
            }

            await CommitSessionAsync();            
        }

        public void WriteToSession(SnmpTrapEntry e)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// The queue is created lazily and shared with CommitSessionAsync and BulkAsyncImpl. Once
        /// it reaches batchSize it is flushed through the base class's BulkAsync; with a batchSize
        /// of 500, a list of 1200 entries reaches that size twice while queuing and leaves the rest
        /// to the commit.
        /// </summary>
        async Task WriteToSessionAsync(SnmpTrapEntry e)
        {
            if (bulkInsertQueue == null)
            {
                bulkInsertQueue = new List<ElasticSearchSnmpTrapEntryDoc>();
            }

            bulkInsertQueue.Add(new ElasticSearchSnmpTrapEntryDoc(e));
            if (bulkInsertQueue.Count >= batchSize)
            {
                await BulkAsync();
            }
        }

        public void CommitSession()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Does nothing for a missing or empty queue; otherwise it flushes the queue and drops it,
        /// so the next write starts a fresh one.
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
        /// Sends the whole current queue as one bulk request into the fixed "snmptrap-entries"
        /// index.
        /// </summary>
        protected override async Task<BulkResponse> BulkAsyncImpl()
        {
            return await db.client.BulkAsync(b => b
                    .Index("snmptrap-entries")
                        .IndexMany(bulkInsertQueue)                                   
                    );
        }

        public SnmpTrapEntry GetLastEntry()
        {
            return GetLastEntryAsync().GetAwaiter().GetResult();
        }

        /// <summary>
        /// Sorts by Date, then by Index as a tie-breaker for traps with equal timestamps, and takes
        /// only the top hit. Returns null when the host has no documents, and gives the entry id 0
        /// because it is not part of a numbered set.
        /// </summary>
        public async Task<SnmpTrapEntry> GetLastEntryAsync()
        {

            var resultDoc = (await db.client.SearchAsync<ElasticSearchSnmpTrapEntryDoc>(i => i
                        .Query(q => q
                            .Bool(b => b
                                .Filter(                                    
                                    fq => fq.Term(t => t.HostKey, Host.ToLower())
                                )
                            ))
                        .Sort(s => s.Descending(e => e.Date).Descending(e => e.Index))
                        .Size(1)

                )).Documents;

            var result = resultDoc.GetEnumerator();

            if (result.MoveNext())
            {          
                if (auxiliary == null)
                {
                    return CreateInstance(0, result.Current);
                }
                return CreateInstance(0, auxiliary, result.Current);                
            }

            return null;
        }

        public int GetEntryCount()
        {
            return (int)GetEntryCountAsyc().GetAwaiter().GetResult();
        }

        /// <summary>
        /// Counts only this host's documents, using the same lowercased term filter as the
        /// searches, so the count and the page results agree.
        /// </summary>
        public async Task<long> GetEntryCountAsyc()
        {
            var r = await db.client.CountAsync<ElasticSearchSnmpTrapEntryDoc>(i => i
                        .Query(q => q
                            .Bool(b => b
                                .Filter(                                    
                                    fq => fq.Term(t => t.HostKey, Host.ToLower())
                                )
                            ))                
                    );

            return r.Count;
        }

        public SnmpTrapEntry GetNext()
        {
            return GetNextAsync().GetAwaiter().GetResult();
        }

        /// <summary>
        /// Acts as a cursor: the first call after a reset runs one search for documents newer than
        /// the base class's latestDT field, capped at ElasticSearchBase.MAX_ITEMS, and keeps the
        /// enumerator in dbReader. Later calls hand out one document each. When it runs out,
        /// dbReader is cleared and null is returned, so the next call runs a fresh search.
        /// dataReaderId keeps increasing across those searches because nothing here resets it.
        /// </summary>
        public async Task<SnmpTrapEntry> GetNextAsync()
        {
            if (dbReader == null)
            {
                var resultDoc = await db.client.SearchAsync<ElasticSearchSnmpTrapEntryDoc>(i => i
                        .Query(q => q
                            .Bool(b => b
                                .Filter(                                    
                                    fq => fq.Term(t => t.HostKey, Host.ToLower()),
                                    fq => fq.DateRange(f => f.Field(f => f.Date).GreaterThan(latestDT.ToUniversalTime()))
                                )
                            ))
                        .Sort(s => s.Descending(e => e.Date).Descending(e => e.Index))
                        .Size(ElasticSearchBase.MAX_ITEMS)

                );

                dbReader = resultDoc.Documents.GetEnumerator();
            }


            if (dbReader.MoveNext())
            {
                if (auxiliary == null)
                {
                    return CreateInstance(++dataReaderId, dbReader.Current);
                }
                return CreateInstance(++dataReaderId, auxiliary, dbReader.Current);
            }
            else
            {
                dbReader = null;
                return null;
            }
        }

        public DateTime GetOldestDateTime()
        {
            return GetOldestDateTimeAsync().GetAwaiter().GetResult();
        }

        /// <summary>
        /// Same query as GetLastEntryAsync with the sort reversed. An empty host yields
        /// default(DateTime), i.e. DateTime.MinValue, rather than null.
        /// </summary>
        public async Task<DateTime> GetOldestDateTimeAsync()
        {
            var resultDoc = (await db.client.SearchAsync<ElasticSearchSnmpTrapEntryDoc>(i => i
                        .Query(q => q
                            .Bool(b => b
                                .Filter(
                                    fq => fq.Term(t => t.HostKey, Host.ToLower())
                                )
                            ))
                        .Sort(s => s.Ascending(e => e.Date).Ascending(e => e.Index))
                        .Size(1)

                )).Documents;

            var result = resultDoc.GetEnumerator();

            if (result.MoveNext())
            {
                return result.Current.Date;                                
            }

            return new DateTime();
        }

        /// <summary>
        /// Narrows the long values from GetRangeAsync to int for the out parameters.
        /// </summary>
        public List<SnmpTrapEntry> GetRange(DateTime latestDT, int maxCount, out int startPosition, out int totalCount)
        {
            var r = GetRangeAsync(latestDT, maxCount).GetAwaiter().GetResult();

            startPosition = (int)r.Item2;
            totalCount = (int)r.Item3;
            return r.Item1;

        }

        /// <summary>
        /// The parameter latestDT hides the base field of the same name, so this query uses only
        /// the caller's cutoff. startPosition is the count of this host's entries at or before the
        /// cutoff plus one: with 100 entries of which 40 are at or before latestDT, it returns 41
        /// together with up to maxCount entries newer than the cutoff, sorted newest first. The
        /// total and the two queries are separate requests and are not consistent with one another
        /// if data changes between them.
        /// </summary>
        public async Task<Tuple<List<SnmpTrapEntry>,long, long>> GetRangeAsync(DateTime latestDT, int maxCount)
        {            
            long totalCount = await GetEntryCountAsyc();

            var countResults = await db.client.CountAsync<ElasticSearchSnmpTrapEntryDoc>(i => i
                        .Query(q => q
                            .Bool(b => b
                                .Filter(
                                    fq => fq.Term(t => t.HostKey, Host.ToLower()),
                                    fq => fq.DateRange(f => f.Field(f => f.Date).LessThanOrEquals(latestDT.ToUniversalTime()))
                                )
                            ))                        
                );


            var resultDoc = await db.client.SearchAsync<ElasticSearchSnmpTrapEntryDoc>(i => i
                        .Query(q => q
                            .Bool(b => b
                                .Filter(
                                    fq => fq.Term(t => t.HostKey, Host.ToLower()),
                                    fq => fq.DateRange(f => f.Field(f => f.Date).GreaterThan(latestDT.ToUniversalTime()))
                                )
                            ))
                        .Sort(s => s.Descending(e => e.Date).Descending(e => e.Index))
                        .Size(maxCount)

                );

            List<SnmpTrapEntry> retVal = new List<SnmpTrapEntry>();

            int _index = 0;
            
            foreach (var r in resultDoc.Documents)
            {
                // Cancellation ends the loop early and returns the entries built so far instead of
                // throwing.
                if (cancellationToken.IsCancellationRequested)
                {
                    break;
                }
                
                // Ids are numbered from 1 within this result list, independent of startPosition.
                if (auxiliary == null)
                {
                    retVal.Add(CreateInstance(++_index, r));
                }
                else
                {
                    retVal.Add(CreateInstance(++_index, auxiliary, r));
                }
            }

            return new Tuple<List<SnmpTrapEntry>, long, long>(retVal, countResults.Count + 1, totalCount);
        }

        public List<SnmpTrapEntry> GetRange(int startPosition, int maxCount, out int totalCount)
        {
            var r = GetRange(startPosition, maxCount).GetAwaiter().GetResult();

            totalCount = (int)r.Item2;
            return r.Item1;
        }

        /// <summary>
        /// startPosition is 1-based and becomes a 0-based From offset: startPosition 21 with
        /// maxCount 10 returns hits 21 to 30 of the newest-first ordering, with their ids numbered
        /// 1 to 10. A startPosition of 0 produces a From of -1, which is passed to the server
        /// unchecked.
        /// </summary>
        public async Task<Tuple<List<SnmpTrapEntry>,long>> GetRange(int startPosition, int maxCount)
        {
            long totalCount = await GetEntryCountAsyc();


            var resultDoc = await db.client.SearchAsync<ElasticSearchSnmpTrapEntryDoc>(i => i
                        .Query(q => q
                            .Bool(b => b
                                .Filter(                                    
                                    fq => fq.Term(t => t.HostKey, Host.ToLower())
                                )
                            ))
                        .Sort(s => s.Descending(e => e.Date).Descending(e => e.Index))
                        .From(startPosition - 1)
                        .Size(maxCount)

                );

            List<SnmpTrapEntry> retVal = new List<SnmpTrapEntry>();

            int _index = 0;
            foreach (var r in resultDoc.Documents)
            {
                if (cancellationToken.IsCancellationRequested)
                {
                    break;
                }
                
                if (auxiliary == null)
                {
                    retVal.Add(CreateInstance(++_index, r));
                }
                else
                {
                    retVal.Add(CreateInstance(++_index, auxiliary, r));
                }
            }
            return new Tuple<List<SnmpTrapEntry>, long>(retVal, totalCount);
        }

        public int Truncate(ServerManagerLibrary.FilterModel filterModel, DateTime minDate)
        {
            return (int)TruncateAsync(filterModel, minDate).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Two modes. With a filter model it fetches up to MAX_ITEMS of this host's documents in no
        /// set order, tests each one against the filter executor, and bulk deletes the matches;
        /// minDate plays no part in this branch. Without a filter it deletes, on the server, every
        /// host document dated at or before minDate and logs how many were removed.
        /// </summary>
        public async Task<long> TruncateAsync(ServerManagerLibrary.FilterModel filterModel, DateTime minDate)
        {
            if (filterModel != null)
            {
                var fe = CreateFilterExecutor(filterModel);

                var deleteDoc = (await db.client.SearchAsync<ElasticSearchSnmpTrapEntryDoc>(i => i
                        .Query(q => q
                            .Bool(b => b
                                .Filter(                                   
                                    fq => fq.Term(t => t.HostKey, Host.ToLower())
                                )
                            ))                      
                        .Size(ElasticSearchBase.MAX_ITEMS)

                    )).Documents.GetEnumerator();

                List<ElasticSearchSnmpTrapEntryDoc> entriesToDelete = new List<ElasticSearchSnmpTrapEntryDoc>();
                while(deleteDoc.MoveNext())
                {
                    // The document is wrapped as an entry only so the filter executor can test it;
                    // id 0 is a placeholder that is never returned.
                    var match = new SnmpTrapEntryEx(0, deleteDoc.Current);
                    if (fe.IsMatch(match))
                    {
                        entriesToDelete.Add(deleteDoc.Current);
                    }
                }
                if (entriesToDelete.Count > 0)
                {
                    var response = await db.client.BulkAsync(b => b
                            .DeleteMany<ElasticSearchSnmpTrapEntryDoc>(entriesToDelete));

                    // Items.Count is the number of per-document responses in the bulk reply, one
                    // per document sent, whether or not each delete succeeded.
                    return response.Items.Count;
                }

                return 0;
            }
            else
            {
                var r = await db.client.DeleteByQueryAsync<ElasticSearchSnmpTrapEntryDoc>(i => i
                    .Query(q => q
                        .Bool(b => b
                            .Filter(																
                                fq => fq.Term(t => t.HostKey, Host.ToLower()),
                                fq => fq.DateRange(f => f.Field(f => f.Date).LessThanOrEquals(minDate.ToUniversalTime()))
                            )
                        ))
                );
                // The logged count and the return value both come from the server's Deleted figure
                // for this request.
                Log(XPlatformShared.Level.INFO, Resources.DELETED_X_ENTRIES, new Dictionary<string, object>(){ {Resources.COUNT, r.Deleted }});
                return r.Deleted;
            }
        }

        /// <summary>
        /// Goes through the base class's DeleteAsync, which reaches DeleteAsyncImpl below.
        /// </summary>
        public void Delete()
        {
            DeleteAsync().GetAwaiter().GetResult();
        }

        /// <summary>
        /// Removes every document for this host, whatever its date, by a single server-side
        /// delete-by-query.
        /// </summary>
        protected override async Task<DeleteByQueryResponse> DeleteAsyncImpl()
        {
            return await db.client.DeleteByQueryAsync<ElasticSearchSnmpTrapEntryDoc>(i => i                        
                        .Query(q => q
                            .Bool(b => b
                                .Filter(                                    
                                    fq => fq.Term(t => t.HostKey, Host.ToLower())
                                )
                            )
                        )
                );
        }
    }
}
