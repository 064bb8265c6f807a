using System.Threading.Tasks;

namespace ServerManagerLibrary
{
    /// <summary>The table document of a host's syslog in the log repository (GetSyslogTable).</summary>
    public class SyslogTableDocViewModel : BaseLogTableDocViewModel<ReaderParams>
    {
        public SyslogTableDocViewModel(LogRepositoryLogViewModel node, LogViewerOptionsViewModel optionsVM) : base(node, optionsVM) { }

        protected override Task<object> ReadTableAsync(ReaderParams readerParams) => InvokeAsync("GetSyslogTable", LogModel.DataProviderId, LogModel.Host, readerParams, false);
    }
}
