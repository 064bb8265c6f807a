/*
 * Turns a GraphAuditLogEntry into an Elasticsearch document. It runs the base constructor first,
 * then copies the audit fields, with Log mapped as an exact-match keyword.
 */
using Nest;
using ServerManagerLibrary;
using ServerManagerWindowsLibrary;
using System;

namespace ServerManagerService
{
    public class ElasticSearchGraphAuditLogEntryDoc : BaseElasticSearchEntryDoc, IGraphAuditLogEntry
    {
        [Keyword]
        public string Log { get; set; }
        public GraphAuditLogTypes Type { get; set; }
        public string Status { get; set; }
        public string CorrelationId { get; set; }
        public string MetaData { get; set; }
        public string Detail { get; set; }

        public ElasticSearchGraphAuditLogEntryDoc() { }

        public ElasticSearchGraphAuditLogEntryDoc(GraphAuditLogEntry e) : base(e)
        {
                Log = e.Log;
                Type = e.Type; 
                Status = e.Status;
                CorrelationId = e.CorrelationId;
                MetaData = e.MetaData;
                // Detail holds the entry's Json text, not a field named Detail.
                Detail = e.Json;
        }
    }
}
