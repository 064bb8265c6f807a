using System.Collections.Generic;
using System.Linq;

namespace ServerManagerLibrary
{
    /// <summary>
    /// A monitor's values as they arrive (MonitorRealTimeItemControl for each chart, which keeps the points): one chart per
    /// value of the monitor's results; MonitorDocViewModel adds each new result the service sends.
    /// </summary>
    public class BaseRealTimeChartCollectionViewModel : BaseChartsTabViewModel<RealTimeChartViewModel>
    {
        public BaseRealTimeChartCollectionViewModel(HostViewModel monitorVM) : base(monitorVM) { }

        /// <summary>The values a result gives the charts: the load of a CPU or memory result.</summary>
        protected virtual IEnumerable<VariableModel> GetValues(SResultModel result)
        {
            if (result.ResultModel is CpuMonitorResultModel cpu)
                yield return new VariableModel(Resources.CPU, cpu.Value);
            else if (result.ResultModel is MemoryMonitorResultModel memory)
                yield return new VariableModel(Resources.MEMORY, memory.Load);
        }

        /// <summary>Makes a chart for each value the monitor's history has; the points come as the monitor runs.</summary>
        public override void Load(IList<SResultModel> history)
        {
            ChartVMs.Clear();
            foreach (var name in history.SelectMany(GetValues).Select(v => v.Name).Distinct())
                ChartVMs.Add(new RealTimeChartViewModel(name, ChartVMs.Count));
        }

        /// <summary>Adds a result's values to their charts, making a chart for a value the tab has none of yet.</summary>
        public void Add(SResultModel result)
        {
            foreach (var value in GetValues(result))
            {
                var chart = ChartVMs.FirstOrDefault(c => c.Title == value.Name);
                if (chart == null)
                    ChartVMs.Add(chart = new RealTimeChartViewModel(value.Name, ChartVMs.Count));
                chart.Add(new VariableDataPoint(result.StartTime, value));
            }
        }

        public override string ToString() => Resources.REAL_TIME;
    }
}
