using System.Threading.Tasks;

namespace ServerManagerLibrary
{
    /// <summary>The table document of a text log in the log repository (GetTextLogTable; the log's path is its consolidation mask as well).</summary>
    public class TextLogTableDocViewModel : BaseLogTableDocViewModel<TextLogReaderParams>
    {
        public TextLogTableDocViewModel(LogRepositoryLogViewModel node, LogViewerOptionsViewModel optionsVM) : base(node, optionsVM) { }

        protected override Task<object> ReadTableAsync(TextLogReaderParams readerParams) => InvokeAsync("GetTextLogTable", LogModel.DataProviderId, LogModel.Host, LogModel.Log, LogModel.Log, readerParams, false);
    }
}
