using Microsoft.Win32;
using ServerManagerLibrary;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using XPlatformShared;

namespace ServerManagerWindowsLibrary
{
    /// <summary>
    /// Reads the model's registry value on this machine: critical when the key or value is
    /// missing, or when the model names a value and the one read differs from it (compared as
    /// text, ignoring case); OK otherwise.
    /// </summary>
    public class RegistryMonitorService : BaseMonitorService<RegistryMonitorModel>
    {
        public RegistryMonitorService(object sender, HostModel h, RegistryMonitorModel m, ISenderLogger l) :
            base(sender, h, m, l) { }

        public override Task<SResultModel> ExecuteAsync()
        {
            var srm = new SResultModel(typeModel.ResultType);
            var rm = (RegistryMonitorResultModel)srm.ResultModel;
            var kvps = new Dictionary<string, object> { { Resources.KEY, typeModel.Key }, { Resources.NAME, typeModel.ValueName } };

            // GetValue gives null for a missing key and the default value for a missing name.
            var missing = new object();
            var value = Registry.GetValue(typeModel.Key, typeModel.ValueName, missing);
            if (value == null || value == missing)
            {
                rm.Exception = new MonitorException(value == null ? Resources.ERROR_KEY_NOT_FOUND : Resources.ERROR_VALUE_NOT_FOUND, kvps);
                rm.State = ResultState.Critical;
            }
            else
            {
                rm.Value = value is string[] lines ? string.Join(Environment.NewLine, lines) : value.ToString();
                kvps.Add(Resources.VALUE, rm.Value);
                if (!string.IsNullOrEmpty(typeModel.Value) && !string.Equals(rm.Value, typeModel.Value, StringComparison.OrdinalIgnoreCase))
                {
                    kvps.Add(Resources.THRESHOLD, typeModel.Value);
                    rm.Exception = new MonitorException(Resources.MONITOR_TRIGGERED, kvps);
                    rm.State = ResultState.Critical;
                }
                else
                {
                    rm.Message = Resources.VALUE.AppendKvps(kvps);
                    rm.State = ResultState.OK;
                }
            }
            rm.EndTime = DateTime.Now;
            return Task.FromResult(srm);
        }
    }
}
