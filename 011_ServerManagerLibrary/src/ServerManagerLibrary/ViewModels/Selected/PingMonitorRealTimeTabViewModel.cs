using System.Collections.Generic;

namespace ServerManagerLibrary
{
    /// <summary>A ping monitor's round trip times as its runs arrive (a real-time tab of its document).</summary>
    public class PingMonitorRealTimeTabViewModel : BaseRealTimeChartCollectionViewModel
    {
        public PingMonitorRealTimeTabViewModel(HostViewModel monitorVM) : base(monitorVM) { }

        protected override IEnumerable<VariableModel> GetValues(SResultModel result)
        {
            if (result.ResultModel is PingMonitorResultModel ping)
                yield return new VariableModel(Resources.ROUND_TRIP_TIME, ping.RoundTripTime);
        }
    }
}
