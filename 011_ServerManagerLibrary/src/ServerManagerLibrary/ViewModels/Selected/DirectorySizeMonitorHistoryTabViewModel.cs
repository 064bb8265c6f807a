using System.Collections.Generic;
using System.Linq;

namespace ServerManagerLibrary
{
    /// <summary>A directory size monitor's history (ChartViewModelChartControl): the size in bytes and the file count of each directory, one line per directory.</summary>
    public class DirectorySizeMonitorHistoryTabViewModel : BaseChartsTabViewModel<ChartViewModel>
    {
        public DirectorySizeMonitorHistoryTabViewModel(HostViewModel monitorVM) : base(monitorVM) { }

        public override void Load(IList<SResultModel> history)
        {
            ChartVMs.Clear();
            ChartVMs.Add(CreateSeriesChart<DirectorySizeMonitorItemResultModel>(Resources.SIZE, 0, history, r => r.DirectorySize));
            ChartVMs.Add(CreateSeriesChart<DirectorySizeMonitorItemResultModel>(Resources.FILE_COUNT, 1, history, r => r.FileCount));
        }

        public override string ToString() => Resources.HISTORY;
    }
}
