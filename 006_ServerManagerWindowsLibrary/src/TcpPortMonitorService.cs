using ServerManagerLibrary;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net.Sockets;
using System.Threading.Tasks;
using XPlatformShared;

namespace ServerManagerWindowsLibrary
{
    /// <summary>
    /// Connects to the model's TCP port on the host: OK when the connection is made within the
    /// timeout, critical when it is refused or times out.
    /// </summary>
    public class TcpPortMonitorService : BaseMonitorService<TcpPortMonitorModel>
    {
        public TcpPortMonitorService(object sender, HostModel h, TcpPortMonitorModel m, ISenderLogger l) :
            base(sender, h, m, l) { }

        public override async Task<SResultModel> ExecuteAsync()
        {
            var srm = new SResultModel(typeModel.ResultType);
            var rm = (TcpPortMonitorResultModel)srm.ResultModel;
            var kvps = new Dictionary<string, object> { { Resources.HOST, Host.Name }, { Resources.PORT, typeModel.Port } };

            var sw = Stopwatch.StartNew();
            using (var client = new TcpClient())
            {
                try
                {
                    var connect = client.ConnectAsync(Host.Name, typeModel.Port);
                    // A connection not made within the timeout counts as closed; the pending
                    // attempt ends when the client is disposed.
                    if (await Task.WhenAny(connect, Task.Delay(typeModel.Timeout)) != connect)
                    {
                        throw new TimeoutException();
                    }
                    await connect;
                    rm.ResponseTime = sw.ElapsedMilliseconds;
                    kvps.Add(Resources.RESPONSE_TIME, rm.ResponseTime);
                    rm.Message = Resources.STATUS.AppendKvps(kvps);
                    rm.State = ResultState.OK;
                }
                catch (Exception e) when (e is SocketException || e is TimeoutException)
                {
                    kvps.Add(Resources.ERROR, e.Message);
                    rm.Exception = new MonitorException(Resources.MONITOR_TRIGGERED, kvps);
                    rm.State = ResultState.Critical;
                }
            }
            rm.EndTime = DateTime.Now;
            return srm;
        }
    }
}
