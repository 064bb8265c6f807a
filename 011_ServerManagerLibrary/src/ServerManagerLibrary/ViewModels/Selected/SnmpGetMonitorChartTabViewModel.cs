using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace ServerManagerLibrary
{
    /// <summary>An SNMP get monitor's history (a chart tab of its document): the value read at each run, where it is a number.</summary>
    public class SnmpGetMonitorChartTabViewModel : BaseChartsTabViewModel<ChartViewModel>
    {
        public SnmpGetMonitorChartTabViewModel(HostViewModel monitorVM) : base(monitorVM) { }

        /// <summary>The value read as a number (integers, counters, gauges); null for text, time ticks or no value.</summary>
        public static double? NumberOf(SnmpGetMonitorResultModel result)
        {
            return double.TryParse(result?.Variable?.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var value) ? value : (double?)null;
        }

        public override void Load(IList<SResultModel> history)
        {
            ChartVMs.Clear();
            ChartVMs.Add(CreateChart<SnmpGetMonitorResultModel>(Resources.VALUE, 0, history.Where(r => NumberOf(r.ResultModel as SnmpGetMonitorResultModel).HasValue), r => NumberOf(r).Value));
        }

        public override string ToString() => Resources.HISTORY;
    }
}
