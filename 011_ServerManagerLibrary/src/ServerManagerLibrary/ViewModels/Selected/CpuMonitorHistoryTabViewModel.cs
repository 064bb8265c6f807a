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
            var model = MonitorVM.Template.TypeModel as CpuMonitorModel;
            ChartVMs.Clear();
            ChartVMs.Add(new ChartViewModel(Resources.CPU, 0)
            {
                Models = history.Where(r => r.ResultModel is CpuMonitorResultModel)
                    .Select(r => new VariableDataPoint(r.StartTime, new VariableModel(Resources.CPU, ((CpuMonitorResultModel)r.ResultModel).Value))).ToList(),
                WarningCriteria = model?.WarningThresholdModel,
                CriticalCriteria = model?.CritcalThresholdModel,
                MinValue = 0,
                MaxValue = 100
            });
        }

        public override string ToString() => Resources.CPU;
    }
}
