using System.Threading.Tasks;

namespace ServerManagerLibrary
{
    /// <summary>The table document of a cloud audit log in the log repository (GetGraphAuditLogTable; its host is the tenant's client id).</summary>
    public class GraphAuditLogTableDocViewModel : BaseLogTableDocViewModel<GraphAuditLogReaderParams>
    {
        public GraphAuditLogTableDocViewModel(LogRepositoryLogViewModel node, LogViewerOptionsViewModel optionsVM) : base(node, optionsVM) { }

        protected override Task<object> ReadTableAsync(GraphAuditLogReaderParams readerParams) => InvokeAsync("GetGraphAuditLogTable", LogModel.DataProviderId, LogModel.Host, LogModel.Log, readerParams, false);
    }
}
