/*
 * Checks when the host's domain expires by asking a WHOIS server. Initialize caches the template's
 * type model, and ExecuteWithResult and QueryAsync both read it, so Initialize must run first.
 * ExecuteWithResult sends the host name over TCP through QueryAsync, and GetExpirationDate picks
 * the first readable date from the text answer. The state follows from that date: OK while more
 * than the template's Days remain, Warning within them, Error once the date has passed. It is
 * Critical when no date is found or the socket or stream fails. Each handled outcome is logged and
 * stamped with EndTime before it is returned.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using ServerManagerLibrary;
using XPlatformShared;

namespace ServerManagerService
{
    /// <summary>
    /// Asks the template's WHOIS server (RFC 3912: the name and CRLF, then the answer until the
    /// server closes) when the host's domain expires: warning within the template's days, error
    /// once expired; critical when the server cannot be asked or gives no expiration date.
    /// </summary>
    public class DomainExpirationMonitor : BaseFunctionMonitor
    {
        /// <summary>
        /// The expiration line as registries write it, e.g. "Registry Expiry Date: 2028-08-13T04:00:00Z"
        /// or "paid-till: 2028.08.13".
        /// </summary>
        private static readonly Regex EXPIRATION = new Regex(@"^\s*(Registry Expiry Date|Registrar Registration Expiration Date|Expiration Date|Expiry Date|Expiration Time|Expire Date|expires|paid-till)\s*:\s*(?<date>.+?)\s*$",
            RegexOptions.IgnoreCase | RegexOptions.Multiline);

        /// <summary>
        /// Set by Initialize from the template's TypeModel and null until then.
        /// </summary>
        private DomainExpirationMonitorModel typeModel;

        public DomainExpirationMonitor(HostModel hostModel, TemplateModel template, DateTime startDateTime, ISenderLogger observer)
            : base(hostModel, template, startDateTime, observer)
        {
        }

        protected override void Initialize(bool controlThread)
        {
            base.Initialize(controlThread);
            // The cast throws InvalidCastException when the template carries another kind of type
            // model.
            typeModel = (DomainExpirationMonitorModel)Template.TypeModel;
        }

        public override ResultTypes ResultType => ResultTypes.DomainExpiration;

        /// <summary>The first expiration date of a WHOIS answer that can be read, or null.</summary>
        public static DateTime? GetExpirationDate(string answer)
        {
            // Lines are tried in the order they appear in the answer; one whose date does not
            // parse is skipped and the next is tried.
            foreach (Match match in EXPIRATION.Matches(answer))
            {
                // 2028.08.13 is read as 2028-08-13.
                var value = Regex.Replace(match.Groups["date"].Value, @"^(\d{4})\.(\d{2})\.(\d{2})", "$1-$2-$3");
                // AssumeUniversal with AdjustToUniversal reads a date without a zone as UTC, so
                // 2028-08-13 becomes 2028-08-13 00:00 UTC. ToLocalTime then shifts it so the
                // caller can compare it with DateTime.Now.
                if (DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var date))
                {
                    return date.ToLocalTime();
                }
            }
            // No matching line, or none that parses; the caller reports this as Critical.
            return null;
        }

        private async Task<string> QueryAsync(string domain)
        {
            // Only the write observes cts.Token. The connect and the read run until the server
            // answers, closes or the socket fails.
            using (var client = new TcpClient())
            {
                await client.ConnectAsync(typeModel.WhoIsServer, typeModel.WhoIsPort);
                using (var stream = client.GetStream())
                {
                    // The query is the bare domain plus CRLF in ASCII; the answer is decoded as
                    // UTF-8.
                    var query = Encoding.ASCII.GetBytes(domain + "\r\n");
                    await stream.WriteAsync(query, 0, query.Length, cts.Token);
                    using (var reader = new StreamReader(stream, Encoding.UTF8))
                    {
                        // The server closes the connection after answering, so reading to the end
                        // collects the whole answer.
                        return await reader.ReadToEndAsync();
                    }
                }
            }
        }

        public override async Task<SResultModel> ExecuteWithResult(object sender)
        {
            var srm = new SResultModel(ResultType);
            var rm = (DomainExpirationMonitorResultModel)srm.ResultModel;
            // The host name is sent as it is, with no trimming or change before the query.
            var domain = Host.Name;
            var kvps = new Dictionary<string, object> { { Resources.DOMAIN, domain }, { Resources.SERVER, typeModel.WhoIsServer } };

            try
            {
                var answer = await QueryAsync(domain);
                rm.ExpirationDate = GetExpirationDate(answer);
                if (rm.ExpirationDate == null)
                {
                    kvps.Add(Resources.ERROR, Resources.DOMAIN_EXPIRATION_DATE_NOT_FOUND);
                    rm.Exception = new MonitorException(Resources.MONITOR_TRIGGERED, kvps);
                    rm.State = ResultState.Critical;
                }
                else
                {
                    var expiration = rm.ExpirationDate.Value;
                    kvps.Add(Resources.EXPIRATION_DATE, expiration.ToShortDateString());
                    // Both sides are local time, because GetExpirationDate returns ToLocalTime.
                    var ts = expiration - DateTime.Now;
                    // Negative ticks mean the date has passed (Error). Otherwise the Days bound is
                    // inclusive: with Days 30, 30.0 days left warns and 30.5 days left is OK.
                    if (ts.Ticks < 0)
                    {
                        rm.Exception = new MonitorException(Resources.DOMAIN_EXPIRED, kvps);
                        rm.State = ResultState.Error;
                    }
                    else if (ts.TotalDays <= typeModel.Days)
                    {
                        // The cast truncates, so 12.9 days left is reported as 12.
                        kvps.Add(Resources.DAYS, (int)ts.TotalDays);
                        rm.Exception = new MonitorException(Resources.DOMAIN_EXPIRES_IN, kvps);
                        rm.State = ResultState.Warning;
                    }
                    else
                    {
                        // The OK message lists the domain, the server and the expiration date.
                        rm.Message = Resources.STATUS.AppendKvps(kvps);
                        rm.State = ResultState.OK;
                    }
                }
            }
            catch (Exception e) when (e is SocketException || e is IOException)
            {
                // Only socket and I/O failures become Critical. Other exceptions, a cancellation
                // among them, leave the method without a result.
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
