/*
 * Builds one history chart of a performance counter monitor's stored runs, and Load rebuilds it
 * each time it is called.
 */
using System.Collections.Generic;
using System.Linq;

namespace ServerManagerLibrary
{
    /// <summary>A performance counter monitor's history (ChartViewModelChartControl): the counter's value of each run that read one.</summary>
    public class PerformanceCounterMonitorChartTabViewModel : BaseChartsTabViewModel<ChartViewModel>
    {
        public PerformanceCounterMonitorChartTabViewModel(HostViewModel monitorVM) : base(monitorVM) { }

        public override void Load(IList<SResultModel> history)
        {
            // Clearing first means a repeated Load replaces the chart instead of adding a second
            // one.
            ChartVMs.Clear();
            // Only runs whose result is a performance counter result with a Value are charted, so
            // r.Value.Value reads a non-null value.
            ChartVMs.Add(CreateChart<PerformanceCounterMonitorResultModel>(Resources.VALUE, 0, history.Where(r => (r.ResultModel as PerformanceCounterMonitorResultModel)?.Value != null), r => r.Value.Value));
        }

        public override string ToString() => Resources.HISTORY;
    }
}
