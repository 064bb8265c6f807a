/*
 * Wraps a text log entry as an Elasticsearch document, copying its Log, Message and Index while
 * the base constructor handles the shared entry fields.
 */
using Nest;
using ServerManagerLibrary;
using ServerManagerWindowsLibrary;
using System;

namespace ServerManagerService
{
    public class ElasticSearchTextLogEntryDoc : BaseElasticSearchEntryDoc, ITextLogEntry
    {
        /// <summary>
        /// Nest maps this as a keyword field, so the whole value is indexed unanalyzed and matches
        /// only exactly.
        /// </summary>
        [Keyword]
        public String Log { get; set; }
        public Int32 Index { get; set; }
        public String Message { get; set; }

        public ElasticSearchTextLogEntryDoc()
            : base()
        {

        }

        public ElasticSearchTextLogEntryDoc(TextLogEntry e)
            : base(e)
        {
            Log = e.Log;
            Message = e.Message;
            Index = e.Index;
        }
    }
}
