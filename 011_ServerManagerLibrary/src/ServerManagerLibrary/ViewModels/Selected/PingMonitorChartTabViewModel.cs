using System.Collections.Generic;
using System.Linq;

namespace ServerManagerLibrary
{
    /// <summary>A ping monitor's history (a chart tab of its document): the round trip time in milliseconds of each run.</summary>
    public class PingMonitorChartTabViewModel : BaseChartsTabViewModel<ChartViewModel>
    {
        public PingMonitorChartTabViewModel(HostViewModel monitorVM) : base(monitorVM) { }

        public override void Load(IList<SResultModel> history)
        {
            ChartVMs.Clear();
            ChartVMs.Add(CreateChart<PingMonitorResultModel>(Resources.ROUND_TRIP_TIME, 0, history, r => r.RoundTripTime));
        }

        public override string ToString() => Resources.HISTORY;
    }
}
