using System.Collections.Generic;
using System.Linq;

namespace ServerManagerLibrary
{
    /// <summary>A database monitor's history (ChartViewModelChartControl): the response time in milliseconds and the rows of each query.</summary>
    public class DatabaseMonitorHistoryTabViewModel : BaseChartsTabViewModel<ChartViewModel>
    {
        public DatabaseMonitorHistoryTabViewModel(HostViewModel monitorVM) : base(monitorVM) { }

        public override void Load(IList<SResultModel> history)
        {
            ChartVMs.Clear();
            ChartVMs.Add(CreateChart<DatabaseMonitorResultModel>(Resources.RESPONSE_TIME, 0, history, r => r.ResponseTime));
            ChartVMs.Add(CreateChart<DatabaseMonitorResultModel>(Resources.ROWS, 1, history, r => r.RowCount));
        }

        public override string ToString() => Resources.HISTORY;
    }
}
