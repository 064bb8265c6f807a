using System.Collections.Generic;
using System.Linq;

namespace ServerManagerLibrary
{
    /// <summary>A temporary files monitor's history (ChartViewModelChartControl): the bytes of the system and user files each run deleted.</summary>
    public class DeleteTempFileChartTabViewModel : BaseChartsTabViewModel<ChartViewModel>
    {
        public DeleteTempFileChartTabViewModel(HostViewModel monitorVM) : base(monitorVM) { }

        public override void Load(IList<SResultModel> history)
        {
            ChartVMs.Clear();
            ChartVMs.Add(CreateChart<DeleteTempFilesResultModel>(Resources.SIZE, 0, history, r => (r.SizeOfSystemFilesDeleted ?? 0) + (r.SizeOfUserFilesDeleted ?? 0)));
        }

        public override string ToString() => Resources.HISTORY;
    }
}
