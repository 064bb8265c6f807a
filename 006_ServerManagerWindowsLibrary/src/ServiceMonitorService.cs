using ServerManagerLibrary;
using System;
using System.Collections.Generic;
using System.ServiceProcess;
using System.Threading.Tasks;
using XPlatformShared;

namespace ServerManagerWindowsLibrary
{
    /// <summary>
    /// The state of the model's service on the host: critical unless it is running.
    /// </summary>
    public class ServiceMonitorService : BaseMonitorService<ServiceMonitorModel>
    {
        public ServiceMonitorService(object sender, HostModel h, ServiceMonitorModel m, ISenderLogger l) :
            base(sender, h, m, l) { }

        public override Task<SResultModel> ExecuteAsync()
        {
            var srm = new SResultModel(typeModel.ResultType);
            var rm = (ServiceMonitorResultModel)srm.ResultModel;

            // The service is looked up on Host.Name. An unknown service or an unreachable host
            // throws when Status is read, and this method does not catch it.
            using (var sc = new ServiceController(typeModel.ServiceName, Host.Name))
            {
                rm.Status = sc.Status.ToString();
                var kvps = new Dictionary<string, object> { { Resources.NAME, typeModel.ServiceName }, { Resources.STATUS, rm.Status } };
                // Every state other than Running is critical, including StartPending, StopPending
                // and Paused.
                if (sc.Status != ServiceControllerStatus.Running)
                {
                    rm.Exception = new MonitorException(Resources.MONITOR_TRIGGERED, kvps);
                    rm.State = ResultState.Critical;
                }
                else
                {
                    rm.Message = Resources.STATUS.AppendKvps(kvps);
                    rm.State = ResultState.OK;
                }
            }
            rm.EndTime = DateTime.Now;
            return Task.FromResult(srm);
        }
    }
}
