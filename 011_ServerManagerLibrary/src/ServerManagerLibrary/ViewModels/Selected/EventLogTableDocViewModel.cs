using System.Threading.Tasks;

namespace ServerManagerLibrary
{
    /// <summary>The table document of an event log in the log repository (GetEventLogTable); the audit levels come from its options too.</summary>
    public class EventLogTableDocViewModel : BaseLogTableDocViewModel<EventLogReaderParams>
    {
        public EventLogTableDocViewModel(LogRepositoryLogViewModel node, EventLogViewerOptionsViewModel optionsVM) : base(node, optionsVM) { }

        protected override EventLogReaderParams CreateReaderParams()
        {
            var readerParams = base.CreateReaderParams();
            readerParams.ShowSuccessAudit = ((EventLogViewerOptionsViewModel)OptionsVM).SuccessAudit;
            readerParams.ShowFailureAudit = ((EventLogViewerOptionsViewModel)OptionsVM).FailureAudit;
            return readerParams;
        }

        protected override Task<object> ReadTableAsync(EventLogReaderParams readerParams) => InvokeAsync("GetEventLogTable", LogModel.DataProviderId, LogModel.Host, LogModel.Log, readerParams, false);
    }
}
