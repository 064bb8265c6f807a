using System.Collections.Generic;
using System.Linq;

namespace ServerManagerLibrary
{
    /// <summary>A file monitor's history (ChartViewModelChartControl): the size in bytes of each file, one line per file.</summary>
    public class FileMonitorHistoryTabViewModel : BaseChartsTabViewModel<ChartViewModel>
    {
        public FileMonitorHistoryTabViewModel(HostViewModel monitorVM) : base(monitorVM) { }

        public override void Load(IList<SResultModel> history)
        {
            ChartVMs.Clear();
            ChartVMs.Add(CreateSeriesChart<FileMonitorItemResultModel>(Resources.SIZE, 0, history.Where(r => !(r.ResultModel is FileMonitorItemResultModel f) || f.Size.HasValue), r => r.Size.Value));
        }

        public override string ToString() => Resources.HISTORY;
    }
}
