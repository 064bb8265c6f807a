/*
 * Turns a CBEventLogEntry into an Elasticsearch document. The copy constructor first runs the base
 * constructor on the entry, then copies each event-log field. Nest attributes on the properties
 * shape how the index maps them.
 */
using Nest;
using ServerManagerLibrary;
using ServerManagerWindowsLibrary;
using System;

namespace ServerManagerService
{
    public class ElasticSearchEventLogEntryDoc : BaseElasticSearchEntryDoc, IEventLogEntry
    {
        /// <summary>
        /// Keyword maps Log as an unanalyzed string, so filters and aggregations match the whole
        /// value exactly.
        /// </summary>
        [Keyword]
        public string Log { get; set; }
        public EvriVio.EventLogEntryType Level { get; set; }
        [Keyword]
        public string Source { get; set; }
        public string Category { get; set; }
        public ushort CategoryId { get; set; }
        public uint EventIdentifier { get; set; }
        public int EventId { get; set; }
        public string User { get; set; }
        [Binary]
        public byte[] Data { get; set; }
        public string[] InsertionStrings { get; set; }
        public string Message { get; set; }

        public ElasticSearchEventLogEntryDoc() { }

        public ElasticSearchEventLogEntryDoc(CBEventLogEntry e) : base(e)
        {
                // Lowercasing the host after the base constructor runs gives one key value per
                // host, whatever case the entry reported.
                HostKey = e.Host.ToLower();
                Log = e.Log;
                Level = e.Level; 
                Source = e.Source;
                Category = e.Category; 
                CategoryId = e.CategoryId;
                EventIdentifier = e.EventIdentifier;
                EventId = e.EventId; 
                User = e.User;
                Data = e.Data; 
                InsertionStrings = e.InsertionStrings; 
                Message = e.Message; 
        }
    }
}
