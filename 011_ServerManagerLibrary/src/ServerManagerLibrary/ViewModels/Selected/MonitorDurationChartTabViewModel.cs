using System.Collections.Generic;
using System.Linq;

namespace ServerManagerLibrary
{
    /// <summary>
    /// How long each run of a monitor took, in seconds (ChartViewModelChartControl); the service's notes in the history
    /// (plain results: starting, next time to execute) are no runs.
    /// </summary>
    public class MonitorDurationChartTabViewModel : BaseChartsTabViewModel<ChartViewModel>
    {
        public MonitorDurationChartTabViewModel(HostViewModel monitorVM) : base(monitorVM) { }

        public override void Load(IList<SResultModel> history)
        {
            var points = history.Where(r => r.EndTime.HasValue && r.ResultModel.GetType() != typeof(ResultModel))
                .Select(r => new VariableDataPoint(r.StartTime, new VariableModel(Resources.DURATION, r.Duration.TotalSeconds))).ToList();
            ChartVMs.Clear();
            ChartVMs.Add(new ChartViewModel(Resources.DURATION, 2)
            {
                Models = points,
                MinValue = 0,
                MaxValue = MaxOf(points)
            });
        }

        public override string ToString() => Resources.DURATION;
    }
}
