/*
 * Rebuilds one CPU load chart from a monitor's history on each Load call, and marks on it the
 * warning and critical thresholds of the monitor's CPU template.
 */
using System.Collections.Generic;
using System.Linq;

namespace ServerManagerLibrary
{
    /// <summary>A CPU monitor's history (ChartViewModelChartControl): the load in percent of each run, with the template's thresholds.</summary>
    public class CpuMonitorHistoryTabViewModel : BaseChartsTabViewModel<ChartViewModel>
    {
        public CpuMonitorHistoryTabViewModel(HostViewModel monitorVM) : base(monitorVM) { }

        public override void Load(IList<SResultModel> history)
        {
            // Uses as, not a cast: if the template is not a CPU monitor, model is null and the
            // chart gets no thresholds.
            var model = MonitorVM.Template.TypeModel as CpuMonitorModel;
            ChartVMs.Clear();
            var chart = CreateChart<CpuMonitorResultModel>(Resources.CPU, 0, history, r => r.Value);
            chart.WarningCriteria = model?.WarningThresholdModel;
            chart.CriticalCriteria = model?.CritcalThresholdModel;
            // The load is a percentage, so the axis tops out at 100.
            chart.MaxValue = 100;
            ChartVMs.Add(chart);
        }

        public override string ToString() => Resources.CPU;
    }
}
