using System.Collections.Generic;
using System.Linq;

namespace ServerManagerLibrary
{
    /// <summary>
    /// A process or service monitor's history (ChartViewModelChartControl): a chart for each figure its runs read of the
    /// process (its Values, by name).
    /// </summary>
    public class Win32ProcessMonitorChartTabViewModel : BaseChartsTabViewModel<ChartViewModel>
    {
        public Win32ProcessMonitorChartTabViewModel(HostViewModel monitorVM) : base(monitorVM) { }

        public override void Load(IList<SResultModel> history)
        {
            ChartVMs.Clear();
            var names = history.Select(r => r.ResultModel).OfType<Win32ProcessMonitorResultModel>().SelectMany(r => r.Values.Keys).Distinct().ToList();
            foreach (var name in names)
                ChartVMs.Add(CreateChart<Win32ProcessMonitorResultModel>(name, ChartVMs.Count, history.Where(r => (r.ResultModel as Win32ProcessMonitorResultModel)?.Values.ContainsKey(name) == true), r => r.Values[name].Value));
        }

        public override string ToString() => Resources.HISTORY;
    }
}
