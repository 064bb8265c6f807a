using System.Threading.Tasks;

namespace ServerManagerLibrary
{
    /// <summary>
    /// The table document of a monitor's results in the log repository (GetMonitorTable): the log is the template's name,
    /// read by the id of the explorer's template of that name (0, which the service refuses, when there is none).
    /// </summary>
    public class MonitorTableDocViewModel : BaseLogTableDocViewModel<ReaderParams>
    {
        public MonitorTableDocViewModel(LogRepositoryLogViewModel node, LogViewerOptionsViewModel optionsVM) : base(node, optionsVM) { }

        protected override Task<object> ReadTableAsync(ReaderParams readerParams) => InvokeAsync("GetMonitorTable", LogModel.DataProviderId, LogModel.Host, MainViewModel.Instance.TemplateVMs.GetObjectModel(LogModel.Log)?.Id ?? 0u, readerParams, false);
    }
}
