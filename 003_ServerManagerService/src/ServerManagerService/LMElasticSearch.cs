/*
 * Reports which hosts and logs have data in an Elasticsearch cluster, and sets up the indices that
 * hold that data. InitializeAsync must run first: it pings the cluster and creates any missing
 * index from the mapping of its document type. After that, each Get method runs a search that
 * returns no documents, only aggregations, and turns the buckets into host and log names. The
 * synchronous methods block on their async versions. GetMetaDataAsync builds a summary of cluster
 * version and per-node statistics.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Nest;
using ServerManagerLibrary;
using XPlatformShared;
using XPlatformShared.Formatting;

namespace ServerManagerService
{
    public class LMElasticSearch : ElasticSearchBase, IRepository
    {
        /// <summary>
        /// The connection settings go to the base class, and Open is then called there, so the
        /// inherited client used by every method below is prepared by the time the constructor
        /// returns.
        /// </summary>
        public LMElasticSearch(ElasticSearchDataProviderModel model, IBaseLogger logger, System.Threading.CancellationToken cancellationToken) :
            base(model, logger, cancellationToken)
        {
            Open();
        }

        /// <summary>
        /// The ping result decides whether index setup runs at all, so a failed ping throws before
        /// any index is checked or created.
        /// </summary>
        public async Task InitializeAsync(Action<Level, string> progressCallback)
        {
            var response = await client.PingAsync(new PingRequest());
            if (response.IsValid == false)
            {
                // The error is chosen in a fixed order: a server error, then the inner exception
                // of the transport failure, then that failure itself, and only then the generic
                // resource message.
                if (response.ServerError != null)
                    throw new Exception(response.ServerError.ToString());
                if (response.OriginalException != null)
                {
                    if (response.OriginalException.InnerException != null)
                        throw response.OriginalException.InnerException;
                    throw response.OriginalException;
                }
                throw new Exception(Resources.ERROR_UNKNOWN_FAILURE);
            }
            progressCallback.Invoke(Level.INFO, response.DebugInformation);

            // Each index is handled on its own in sequence. An index that already exists is
            // skipped, so running this more than once only creates the ones still missing.
            await CreateIndex<ElasticSearchEventLogEntryDoc>(EVENT_LOG_INDEX, progressCallback);
            await CreateIndex<ElasticSearchSyslogEntryDoc>(SYSLOG_INDEX, progressCallback);
            await CreateIndex<ElasticSearchTextLogEntryDoc>(TEXT_LOG_INDEX, progressCallback);
            await CreateIndex<ElasticSearchGraphAuditLogEntryDoc>(GRAPH_AUDIT_LOG_INDEX, progressCallback);
            await CreateIndex<ElasticSearchSnmpTrapEntryDoc>(SNMP_TRAP_INDEX, progressCallback);
        }

        /// <summary>
        /// The generic type supplies the mapping, so T must match the documents later searched in
        /// that index.
        /// </summary>
        private async Task CreateIndex<T>(string index, Action<Level, string> progressCallback) where T : BaseElasticSearchEntryDoc
        {
            var parameters = new Dictionary<string, object> {
                { Resources.NAME, index }
            }.ToLine();

            progressCallback.Invoke(Level.DEBUG, Resources.ELASTIC_INDEX_EXISTS + "  " + parameters);
            // Returning early leaves an existing index and its mapping untouched, even if it
            // differs from T.
            if ((await client.Indices.ExistsAsync(index)).Exists == true) {
                progressCallback.Invoke(Level.DEBUG, Resources.ELASTIC_INDEX_ALREADY_EXISTS + "  " + parameters);
                return;
            }

            progressCallback.Invoke(Level.DEBUG, Resources.ELASTIC_INDEX_CREATING + "  " + parameters);
            // AutoMap derives field mappings from the public properties of T, and the response's
            // debug text is passed to the callback at INFO level.
            var response = await client.Indices.CreateAsync(index, c => c.Map<T>(m => m.AutoMap()));
            progressCallback.Invoke(Level.INFO, response.DebugInformation);
        }

        /// <summary>
        /// GetAwaiter().GetResult() blocks the calling thread and rethrows the task's own exception
        /// instead of wrapping it in an AggregateException.
        /// </summary>
        public Dictionary<string, List<string>> GetEventLogs()
        {
            return GetEventLogsAsync().GetAwaiter().GetResult();
        }

        public async Task<Dictionary<string, List<string>>> GetEventLogsAsync()
        {
            // Size(0) asks for no hits, only aggregations: an outer terms bucket per HostKey, each
            // holding an inner terms bucket per Log. No bucket size is set, so Elasticsearch's
            // default terms size caps how many hosts, and logs per host, come back.
            var response = await client.SearchAsync<ElasticSearchEventLogEntryDoc>(s => s
                .Size(0)
                .Aggregations(a => a
                    .Terms("aggs1", h => h
                        .Field(f => f.HostKey)
                        .Aggregations(b => b
                            .Terms("aggs2", l => l
                                .Field(f => f.Log))))));
            var documents = new Dictionary<string, List<string>>();
            // Each aggregate is cast to BucketAggregate and each key to string, so a key that is
            // not a string throws InvalidCastException.
            foreach (var aggregate in response.Aggregations.Values)
                foreach (var bucket in ((BucketAggregate)aggregate).Items)
                {
                    var src = (KeyedBucket<object>)bucket;
                    // Host keys are upper-cased so that differently cased hosts merge: buckets
                    // "web01" with [Application, System] and "WEB01" with [System] give WEB01 →
                    // [Application, System, System]. A log name can therefore appear twice in one
                    // list.
                    var host = ((string)src.Key).ToUpper();
                    if (!documents.ContainsKey(host))
                        documents.Add(host, new List<string>());
                    var logs = documents[host];
                    foreach (var agg2 in src.Values)
                        foreach (var bucket2 in ((BucketAggregate)agg2).Items)
                        {
                            var log = (string)((KeyedBucket<object>)bucket2).Key;
                            logs.Add(log);
                        }
                }
            return documents;
        }

        public List<string> GetSyslogs()
        {
            return GetSyslogIndexAsync().GetAwaiter().GetResult();
        }

        /// <summary>
        /// Only a single terms aggregation on HostKey is run, so the result is a flat list of host
        /// names with no log names.
        /// </summary>
        public async Task<List<string>> GetSyslogIndexAsync()
        {
            var response = await client.SearchAsync<ElasticSearchSyslogEntryDoc>(s => s
                .Size(0)
                .Aggregations(a => a
                    .Terms("toc", t => t
                        .Field(f => f.HostKey))));
            var documents = new List<string>();
            foreach (var aggregate in response.Aggregations.Values)
                foreach (var bucket in ((BucketAggregate)aggregate).Items)
                {
                    var host = ((string)((KeyedBucket<object>)bucket).Key).ToUpper();
                    // Removing duplicates after upper-casing keeps one entry per host regardless
                    // of case. Contains scans the list, so the cost grows with the square of the
                    // host count.
                    if (!documents.Contains(host))
                        documents.Add(host);
                }
            return documents;
        }

        public Dictionary<string, List<string>> GetTextLogs()
        {
            return GetTextLogsAsync().GetAwaiter().GetResult();
        }

        /// <summary>
        /// Works the same way as GetEventLogsAsync, here on the text log documents: hosts are
        /// upper-cased and merged, and the log names of each host are added in bucket order.
        /// </summary>
        public async Task<Dictionary<string, List<string>>> GetTextLogsAsync()
        {
            var response = await client.SearchAsync<ElasticSearchTextLogEntryDoc>(s => s
                .Size(0)
                .Aggregations(a => a
                    .Terms("aggs1", h => h
                        .Field(f => f.HostKey)
                        .Aggregations(b => b
                            .Terms("aggs2", l => l
                                .Field(f => f.Log))))));
            var documents = new Dictionary<string, List<string>>();
            foreach (var aggregate in response.Aggregations.Values)
                foreach (var bucket in ((BucketAggregate)aggregate).Items)
                {
                    var src = (KeyedBucket<object>)bucket;
                    var host = ((string)src.Key).ToUpper();
                    if (!documents.ContainsKey(host))
                        documents.Add(host, new List<string>());
                    var logs = documents[host];
                    foreach (var agg2 in src.Values)
                        foreach (var bucket2 in ((BucketAggregate)agg2).Items)
                        {
                            var log = (string)((KeyedBucket<object>)bucket2).Key;
                            logs.Add(log);
                        }
                }
            return documents;
        }

        public List<string> GetTextLogs(String computer)
        {
            return new List<string>();
        }

        public Dictionary<string, List<string>> GetGraphAuditLogs()
        {
            return GetGraphAuditLogsAsync().GetAwaiter().GetResult();
        }

        /// <summary>
        /// Works the same way as GetEventLogsAsync, on graph audit log documents, including merging
        /// hosts that differ only in case.
        /// </summary>
        public async Task<Dictionary<string, List<string>>> GetGraphAuditLogsAsync()
        {
            var searchResponse = await client.SearchAsync<ElasticSearchGraphAuditLogEntryDoc>(s => s
                .Size(0)
                .Aggregations(a => a
                    .Terms("aggs1", h => h
                        .Field(f => f.HostKey)
                        .Aggregations(b => b
                            .Terms("aggs2", l => l
                                .Field(f => f.Log))))));
            var documents = new Dictionary<string, List<string>>();
            foreach (var aggregate in searchResponse.Aggregations.Values)
                foreach (var bucket in ((BucketAggregate)aggregate).Items)
                {
                    var src = (KeyedBucket<object>)bucket;
                    var host = ((string)src.Key).ToUpper();
                    if (!documents.ContainsKey(host))
                        documents.Add(host, new List<string>());
                    var logs = documents[host];
                    foreach (var agg2 in src.Values)
                        foreach (var bucket2 in ((BucketAggregate)agg2).Items)
                        {
                            var log = (string)((KeyedBucket<object>)bucket2).Key;
                            logs.Add(log);
                        }
                }
            return documents;
        }

        public List<string> GetSnmpTraps()
        {
            return GetSnmpTrapsIndexAsync().GetAwaiter().GetResult();
        }

        /// <summary>
        /// Works the same way as GetSyslogIndexAsync, here for SNMP trap documents: one
        /// upper-cased, unique entry per host.
        /// </summary>
        public async Task<List<string>> GetSnmpTrapsIndexAsync()
        {
            var response = await client.SearchAsync<ElasticSearchSnmpTrapEntryDoc>(s => s
                .Size(0)
                .Aggregations(a => a
                    .Terms("toc", t => t
                        .Field(f => f.HostKey))));
            var documents = new List<string>();
            foreach (var aggregate in response.Aggregations.Values)
                foreach (var bucket in ((BucketAggregate)aggregate).Items)
                {
                    var host = ((string)((KeyedBucket<object>)bucket).Key).ToUpper();
                    if (!documents.Contains(host))
                        documents.Add(host);
                }
            return documents;
        }

        public Dictionary<string, List<string>> GetMonitors()
        {
            return new Dictionary<string, List<string>>();
        }

        /// <summary>
        /// Two requests are made: the root info supplies the version, and node statistics supply
        /// per-node addresses, store size and document counts.
        /// </summary>
        public async Task<MetaDataModel> GetMetaDataAsync()
        {
            var response = await client.RootNodeInfoAsync();
            var r = await client.Nodes.StatsAsync();

            var model = new MetaDataModel();
            model.MetaData.Add(Resources.TYPE, Resources.ELASTIC_SEARCH);
            model.MetaData.Add(Resources.VERSION, response.Version.Number);
            // Add is called for each node in turn, so for two nodes the ENDPOINT, SIZE and
            // DOCUMENTS entries are each added once per node, with one ENDPOINT per IP address.
            foreach (var node in r.Nodes)
            {
                var ns = node.Value;
                foreach (var ip in ns.Ip)
                {
                    model.MetaData.Add(Resources.ENDPOINT, ip);
                }
                model.MetaData.Add(Resources.SIZE, BinarySize.Format((ulong)ns.Indices.Store.SizeInBytes));
                // "{0:n0}" formats the count with group separators and no decimals under the
                // current culture, e.g. 1234567 becomes "1,234,567" in en-US.
                model.MetaData.Add(Resources.DOCUMENTS, string.Format("{0:n0}", ns.Indices.Documents.Count));
            }
            return model;
        }

    }
}
