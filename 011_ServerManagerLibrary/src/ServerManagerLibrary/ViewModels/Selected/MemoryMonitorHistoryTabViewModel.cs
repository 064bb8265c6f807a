/*
 * Rebuilds one memory-load chart from a monitor's history on each Load, plotting each
 * MemoryMonitorResultModel's Load value against the template's warning and critical thresholds.
 */
using System.Collections.Generic;
using System.Linq;

namespace ServerManagerLibrary
{
    /// <summary>A memory monitor's history (ChartViewModelChartControl): the memory load in percent of each run, with the template's thresholds.</summary>
    public class MemoryMonitorHistoryTabViewModel : BaseChartsTabViewModel<ChartViewModel>
    {
        public MemoryMonitorHistoryTabViewModel(HostViewModel monitorVM) : base(monitorVM) { }

        public override void Load(IList<SResultModel> history)
        {
            // The as cast yields null when the template is not a memory monitor, and the ?. then
            // leaves both threshold criteria null.
            var model = MonitorVM.Template.TypeModel as MemoryMonitorModel;
            // Clearing first keeps a repeated Load from stacking charts.
            ChartVMs.Clear();
            var chart = CreateChart<MemoryMonitorResultModel>(Resources.MEMORY, 1, history, r => r.Load);
            chart.WarningCriteria = model?.WarningThresholdModel;
            chart.CriticalCriteria = model?.CritcalThresholdModel;
            // Memory load is given in percent, so the chart's axis tops out at 100.
            chart.MaxValue = 100;
            ChartVMs.Add(chart);
        }

        public override string ToString() => Resources.MEMORY;
    }
}
