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
            var model = MonitorVM.Template.TypeModel as MemoryMonitorModel;
            ChartVMs.Clear();
            ChartVMs.Add(new ChartViewModel(Resources.MEMORY, 1)
            {
                Models = history.Where(r => r.ResultModel is MemoryMonitorResultModel)
                    .Select(r => new VariableDataPoint(r.StartTime, new VariableModel(Resources.MEMORY, ((MemoryMonitorResultModel)r.ResultModel).Load))).ToList(),
                WarningCriteria = model?.WarningThresholdModel,
                CriticalCriteria = model?.CritcalThresholdModel,
                MinValue = 0,
                MaxValue = 100
            });
        }

        public override string ToString() => Resources.MEMORY;
    }
}
