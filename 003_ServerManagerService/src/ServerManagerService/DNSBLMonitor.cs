/*
 * Finds the host's IPv4 address, reverses its octets and asks a resolver from CreateClientAsync
 * for an A record under each configured zone, collecting the zones that answer. The result is
 * Critical when any zone lists the address or when the address or a list cannot be queried, and OK
 * otherwise. Initialize must run before ExecuteWithResult, since it sets the type model both
 * lookups read.
 */
using System;
using System.Collections.Generic;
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
    /// Looks the host's IPv4 address up in the template's DNS block lists: the address is listed
    /// in a zone when the zone has an A record for the reversed address (1.2.3.4 in zone z is
    /// looked up as 4.3.2.1.z). Critical when any zone lists it.
    /// </summary>
    public class DNSBLMonitor : BaseFunctionMonitor
    {
        /// <summary>
        /// Null until Initialize runs.
        /// </summary>
        private DNSBLMonitorModel typeModel;

        public DNSBLMonitor(HostModel hostModel, TemplateModel template, DateTime startDateTime, ISenderLogger observer)
            : base(hostModel, template, startDateTime, observer)
        {
        }

        protected override void Initialize(bool controlThread)
        {
            base.Initialize(controlThread);
            // Throws InvalidCastException when the template holds another monitor's type model.
            typeModel = (DNSBLMonitorModel)Template.TypeModel;
        }

        public override ResultTypes ResultType => ResultTypes.Dnsbl;

        /// <summary>
        /// Runs the lookups and waits for them (the console's live query).
        /// </summary>
        public SResultModel ExecuteWithResults()
        {
            // Blocks the calling thread until every zone has been asked; there is no sender.
            return ExecuteWithResult(null).GetAwaiter().GetResult();
        }

        /// <summary>
        /// The resolver of the lists: the template's DNS server, or the system's resolvers when it
        /// names none.
        /// </summary>
        private async Task<LookupClient> CreateClientAsync()
        {
            var options = string.IsNullOrWhiteSpace(typeModel.DnsServer)
                ? new LookupClientOptions()
                : new LookupClientOptions(new NameServer(await DnsMonitor.GetAddressAsync(typeModel.DnsServer.Trim()), typeModel.DnsPort));
            // Each run asks the lists afresh, so a listing or delisting shows on the next run
            // instead of after a cached answer expires.
            options.UseCache = false;
            // Errors come back in the response instead of being thrown, which lets the loop tell
            // "no such name" (not listed) apart from a failed query.
            options.ThrowDnsErrors = false;
            return new LookupClient(options);
        }

        public override async Task<SResultModel> ExecuteWithResult(object sender)
        {
            var srm = new SResultModel(ResultType);
            var rm = (DNSBLMonitorResultModel)srm.ResultModel;
            var kvps = new Dictionary<string, object> { { Resources.HOST, Host.Name } };

            try
            {
                IPAddress address;
                // An IPv4 literal is used as it is; a host name or an IPv6 literal is resolved,
                // and its first IPv4 address is taken.
                if (!IPAddress.TryParse(Host.Name, out address) || address.AddressFamily != AddressFamily.InterNetwork)
                {
                    address = (await Dns.GetHostAddressesAsync(Host.Name)).FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork);
                    if (address == null)
                    {
                        // Sends a name with no IPv4 address down the same Critical path as a
                        // failed resolution.
                        throw new SocketException((int)SocketError.HostNotFound);
                    }
                }
                rm.Address = address.ToString();
                kvps.Add(Resources.ADDRESS, rm.Address);
                var reversed = string.Join(".", Enumerable.Reverse(address.GetAddressBytes()));

                var client = await CreateClientAsync();
                foreach (var zone in typeModel.DnsZones)
                {
                    if (string.IsNullOrWhiteSpace(zone))
                    {
                        continue;
                    }
                    // A zone written as " .bl.example " becomes "10.2.0.192.bl.example".
                    var query = $"{reversed}.{zone.Trim().TrimStart('.')}";
                    var response = await client.QueryAsync(query, QueryType.A, QueryClass.IN, cts.Token);
                    // An error other than "no such name" means the list could not be asked.
                    if (response.HasError && response.Header.ResponseCode != DnsHeaderResponseCode.NotExistentDomain)
                    {
                        throw new DnsResponseException((DnsResponseCode)response.Header.ResponseCode, response.ErrorMessage);
                    }
                    // Any A answer counts as listed; the returned address is not inspected.
                    var listed = response.Answers.ARecords().Any();
                    Log(Level.Debug, (listed ? Resources.DNSBL_LISTED : Resources.DNSBL_NOT_LISTED).AppendKvp(Resources.DNS_ZONE, zone));
                    if (listed)
                    {
                        // The zone is stored as configured, untrimmed.
                        rm.ListedZones.Add(zone);
                    }
                }

                if (rm.ListedZones.Count > 0)
                {
                    kvps.Add(Resources.DNSBL_LISTED, string.Join(", ", rm.ListedZones));
                    rm.Exception = new MonitorException(Resources.MONITOR_TRIGGERED, kvps);
                    rm.State = ResultState.Critical;
                }
                else
                {
                    rm.Message = Resources.DNSBL_NOT_LISTED.AppendKvps(kvps);
                    rm.State = ResultState.OK;
                }
            }
            catch (Exception e) when (e is DnsResponseException || e is SocketException)
            {
                kvps.Add(Resources.ERROR, e.Message);
                rm.Exception = new MonitorException(Resources.MONITOR_TRIGGERED, kvps);
                rm.State = ResultState.Critical;
            }
            Log(Level.Info, rm.DisplayMessage);
            // Set after the log line, once the result is final.
            rm.EndTime = DateTime.Now;
            return srm;
        }
    }
}
