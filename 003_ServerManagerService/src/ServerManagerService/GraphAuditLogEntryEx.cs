using ServerManagerLibrary;
using ServerManagerWindowsLibrary;

namespace ServerManagerService
{
    /// <summary>
    /// Graph audit log entry that is built from an IGraphAuditLogEntry (a search document) and
    /// gets a caller-assigned id.
    /// </summary>
    public class GraphAuditLogEntryEx : GraphAuditLogEntry
    {
        public GraphAuditLogEntryEx()
        {
        }

        public GraphAuditLogEntryEx(int id, IGraphAuditLogEntry e)
        {
            Id = id;
            Host = e.Host;
            DateTime = e.Date;
            Flag = e.Flag;
            Notes = e.Notes;
            Log = e.Log;
            Type = GraphAuditLogTypeHelper.Get(e.Log);
            Status = e.Status;
            CorrelationId = e.CorrelationId;
            MetaData = e.MetaData;
            // The document keeps the entry's Json text under the name Detail.
            Json = e.Detail;
        }

        /// <summary>
        /// Same as the id-only constructor, plus the auxiliary value.
        /// </summary>
        public GraphAuditLogEntryEx(int id, string auxiliary, IGraphAuditLogEntry e)
            : this(id, e)
        {
            Auxiliary = auxiliary;
        }
    }
}
