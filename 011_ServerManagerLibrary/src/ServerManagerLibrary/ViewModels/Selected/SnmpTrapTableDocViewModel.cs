using System.Threading.Tasks;

namespace ServerManagerLibrary
{
    /// <summary>The table document of a host's SNMP traps in the log repository (GetSnmpTrapTable).</summary>
    public class SnmpTrapTableDocViewModel : BaseLogTableDocViewModel<SnmpTrapReaderParams>
    {
        public SnmpTrapTableDocViewModel(LogRepositoryLogViewModel node, LogViewerOptionsViewModel optionsVM) : base(node, optionsVM) { }

        protected override Task<object> ReadTableAsync(SnmpTrapReaderParams readerParams) => InvokeAsync("GetSnmpTrapTable", LogModel.DataProviderId, LogModel.Host, readerParams, false);
    }
}
