using System.Collections.Generic;

namespace ServerManagerLibrary
{
    /// <summary>An SNMP get monitor's numeric values as its runs arrive (a real-time tab of its document).</summary>
    public class SnmpGetMonitorRealTimeTabViewModel : BaseRealTimeChartCollectionViewModel
    {
        public SnmpGetMonitorRealTimeTabViewModel(HostViewModel monitorVM) : base(monitorVM) { }

        protected override IEnumerable<VariableModel> GetValues(SResultModel result)
        {
            var value = SnmpGetMonitorChartTabViewModel.NumberOf(result.ResultModel as SnmpGetMonitorResultModel);
            if (value.HasValue)
                yield return new VariableModel(Resources.VALUE, value.Value);
        }
    }
}
