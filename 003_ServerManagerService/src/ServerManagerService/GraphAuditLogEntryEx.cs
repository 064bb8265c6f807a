using Microsoft.Graph;
using Newtonsoft.Json;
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
        /// A directory audit record as Graph returns it; the record's JSON is its metadata.
        /// </summary>
        public GraphAuditLogEntryEx(DirectoryAudit e)
        {
            DateTime = e.ActivityDateTime?.LocalDateTime ?? default(System.DateTime);
            Type = GraphAuditLogTypes.DirectoryAudit;
            Status = e.Result;
            CorrelationId = e.CorrelationId;
            MetaData = Json = JsonConvert.SerializeObject(e);
        }

        /// <summary>
        /// A sign-in record as Graph returns it: its status is the error code (0 for success).
        /// </summary>
        public GraphAuditLogEntryEx(SignIn e)
        {
            DateTime = e.CreatedDateTime?.LocalDateTime ?? default(System.DateTime);
            Type = GraphAuditLogTypes.SignInAudit;
            Status = e.Status?.ErrorCode?.ToString();
            CorrelationId = e.CorrelationId;
            MetaData = Json = JsonConvert.SerializeObject(e);
        }

        /// <summary>
        /// A risk detection as Graph returns it: its status is the risk state.
        /// </summary>
        public GraphAuditLogEntryEx(RiskDetection e)
        {
            DateTime = e.ActivityDateTime?.LocalDateTime ?? default(System.DateTime);
            Type = GraphAuditLogTypes.RiskEvents;
            Status = e.RiskState;
            CorrelationId = e.CorrelationId;
            MetaData = Json = JsonConvert.SerializeObject(e);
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
