/*
 * Reads one Windows performance counter from a host and checks it against critical and warning
 * thresholds. The static Get builds a System.Diagnostics.PerformanceCounter for the given
 * category, counter and instance. ExecuteAsync stores the value on the result and lets Process
 * raise the state and attach a MonitorException for a triggered threshold. It marks the result
 * Success when no threshold fired.
 */
using ServerManagerLibrary;
using System.Threading.Tasks;
using XPlatformShared;

namespace ServerManagerWindowsLibrary
{
    public class PerformanceCounterService : BaseMonitorService<PerformanceCounterMonitorModel>
    {
        public static async Task<float> Get(HostModel hostModel, string category, string instance, string counter, bool impersonate = true)
        {
            float value;
            // This machine is named ".": Mono reads no counters of a machine given by its name.
            var machineName = NetworkUtil.IsHostNameOrIpLocal(hostModel.Name) ? "." : hostModel.Name;

            // Under impersonation the value is computed by CounterSample.Calculate from two raw
            // samples taken one second apart, so this path takes at least a second; the
            // impersonation is disposed once the result is computed.
            if (impersonate)
            {
                using (var iso = new Impersonation(hostModel, null))
                {
                    // important to declare system.diagnostics !
                    var pc = new System.Diagnostics.PerformanceCounter(category, counter, instance, machineName);

                    var sample1 = pc.NextSample();

                    await Task.Delay(1000);

                    var sample2 = pc.NextSample();

                    return System.Diagnostics.CounterSample.Calculate(sample1, sample2);
                }
            }
            else
            {
                // Without impersonation a single NextValue call supplies the value.
                value = new System.Diagnostics.PerformanceCounter(category, counter, instance, machineName).NextValue();
            }

            return value;
        }

        public PerformanceCounterService(object sender, HostModel h, PerformanceCounterMonitorModel m, ISenderLogger l) :
            base(sender, h, m, l) { }

        public override async Task<SResultModel> ExecuteAsync()
        {
            var srm = new SResultModel(typeModel.ResultType);

            var rm = (PerformanceCounterMonitorResultModel)srm.ResultModel;
            {
                rm.Value = await Get(Host, typeModel.Category, typeModel.Instance, typeModel.Counter);

                // Critical is tested before Warning; each test runs only while State is still
                // below that level.
                if (rm.State < ResultState.Critical)
                {
                    Process(typeModel.CriticalThresholdModel, rm, ResultState.Critical);
                }

                if (rm.State < ResultState.Warning)
                {
                    Process(typeModel.WarningThresholdModel, rm, ResultState.Warning);
                }

                // Once a threshold has fired, Exception is set, so State keeps the triggered level
                // and EndTime is left unset.
                if (rm.Exception == null)
                {
                    rm.State = ResultState.Success;

                    rm.EndTime = System.DateTime.Now;
                }
            }

            return srm;
        }

        /// <summary>
        /// Fires when the threshold is enabled and IsTriggered accepts the reading. The result then
        /// gets a MonitorException listing category, instance, counter, value, level and threshold,
        /// and its State is set to the given level. rm.Value.Value needs Value to be set, which
        /// ExecuteAsync does first.
        /// </summary>
        void Process(FloatThresholdModel thresholdModel, PerformanceCounterMonitorResultModel rm, ResultState state)
        {
            if (thresholdModel.Enabled && thresholdModel.IsTriggered(rm.Value.Value))
            {
                var exception = new MonitorException(Resources.MONITOR_TRIGGERED,
                        new System.Collections.Generic.Dictionary<string, object>() {
                            { Resources.CATEGORY, typeModel.Category},
                            { Resources.INSTANCE, typeModel.Instance},
                            { Resources.COUNTER, typeModel.Counter},
                            { Resources.VALUE, rm.Value},
                            { Resources.LEVEL, state},
                            { Resources.THRESHOLD, thresholdModel.Threshold}
                        }
                    );

                rm.Exception = exception;
                rm.State = state;
            }
        }
    }
}
