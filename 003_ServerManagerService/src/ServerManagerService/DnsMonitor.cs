using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using DnsClient;
using ServerManagerLibrary;
using XPlatformShared;

namespace ServerManagerService
{
    /// <summary>
    /// Asks the host, as a DNS server on the template's port, for the addresses of the test host:
    /// critical when it does not answer, answers with an error, or the test address is not among
    /// the answers.
    /// </summary>
    public class DnsMonitor : BaseFunctionMonitor
    {
        private DnsMonitorModel typeModel;

        public DnsMonitor(HostModel hostModel, TemplateModel template, DateTime startDateTime, ISenderLogger observer)
            : base(hostModel, template, startDateTime, observer)
        {
        }

        protected override void Initialize(bool controlThread)
        {
            base.Initialize(controlThread);
            typeModel = (DnsMonitorModel)Template.TypeModel;
        }

        public override ResultTypes ResultType => ResultTypes.Dns;

        /// <summary>
        /// The address of a server named by address or by name (its first IPv4 address, else its
        /// first address).
        /// </summary>
        public static async Task<IPAddress> GetAddressAsync(string name)
        {
            if (IPAddress.TryParse(name, out var address))
            {
                return address;
            }
            var addresses = await Dns.GetHostAddressesAsync(name);
            return addresses.FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork) ?? addresses.First();
        }

        public override async Task<SResultModel> ExecuteWithResult(object sender)
        {
            var srm = new SResultModel(ResultType);
            var rm = (DnsMonitorResultModel)srm.ResultModel;
            var kvps = new Dictionary<string, object> { { Resources.HOST, Host.Name }, { Resources.PORT, typeModel.Port }, { Resources.NAME, typeModel.TestHost } };

            var sw = Stopwatch.StartNew();
            try
            {
                var options = new LookupClientOptions(new NameServer(await GetAddressAsync(Host.Name), typeModel.Port))
                {
                    Timeout = TimeSpan.FromMilliseconds(typeModel.Timeout),
                    Retries = 0,
                    UseCache = false,
                    ThrowDnsErrors = true,
                };
                var client = new LookupClient(options);
                var response = await client.QueryAsync(typeModel.TestHost, QueryType.A, QueryClass.IN, cts.Token);
                rm.ResponseTime = sw.ElapsedMilliseconds;
                var addresses = response.Answers.ARecords().Select(a => a.Address.ToString()).ToList();
                rm.Addresses = string.Join(", ", addresses);
                kvps.Add(Resources.ADDRESS, rm.Addresses);
                kvps.Add(Resources.RESPONSE_TIME, rm.ResponseTime);

                if (!string.IsNullOrEmpty(typeModel.TestIP) && !addresses.Contains(typeModel.TestIP.Trim()))
                {
                    kvps.Add(Resources.ERROR, Resources.DNS_ADDRESS_NOT_FOUND.AppendKvp(Resources.ADDRESS, typeModel.TestIP));
                    rm.Exception = new MonitorException(Resources.MONITOR_TRIGGERED, kvps);
                    rm.State = ResultState.Critical;
                }
                else
                {
                    rm.Message = Resources.STATUS.AppendKvps(kvps);
                    rm.State = ResultState.OK;
                }
            }
            catch (Exception e) when (e is DnsResponseException || e is SocketException)
            {
                // No answer within the timeout, or an error code such as a name that does not
                // exist.
                kvps.Add(Resources.ERROR, e.Message);
                rm.Exception = new MonitorException(Resources.MONITOR_TRIGGERED, kvps);
                rm.State = ResultState.Critical;
            }
            Log(Level.Info, rm.DisplayMessage);
            rm.EndTime = DateTime.Now;
            return srm;
        }
    }
}
