/*
 * Sends one ICMP echo with a zero-filled buffer of the template's length to the host's name and
 * sets the result's State to OK or Critical, with the details kept as key-value pairs. On success
 * the replying address and round-trip time go into the message. Otherwise the reply status or the
 * exception text goes into a MonitorException. The action-data overrides give actions a
 * PingMonitorActionData for each of five executable states.
 */
using System;
using System.Collections.Generic;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading.Tasks;
using ServerManagerLibrary;
using XPlatformShared;

namespace ServerManagerService
{
    /// <summary>
    /// Pings the host with the template's buffer length and timeout: OK with the round trip when
    /// an echo reply comes, critical when none comes or the host cannot be reached.
    /// </summary>
    public class PingMonitor : BaseFunctionMonitor
    {
        /// <summary>
        /// Assigned in Initialize and read by ExecuteWithResult for the timeout and buffer length.
        /// </summary>
        private PingMonitorModel typeModel;

        public PingMonitor(HostModel hostModel, TemplateModel template, DateTime startDateTime, ISenderLogger observer)
            : base(hostModel, template, startDateTime, observer)
        {
        }

        protected override void Initialize(bool controlThread)
        {
            base.Initialize(controlThread);
            // The template's type model must be a PingMonitorModel; the cast throws otherwise.
            typeModel = (PingMonitorModel)Template.TypeModel;
        }

        public override ResultTypes ResultType => ResultTypes.Ping;

        public override async Task<SResultModel> ExecuteWithResult(object sender)
        {
            var srm = new SResultModel(ResultType);
            var rm = (PingMonitorResultModel)srm.ResultModel;
            var kvps = new Dictionary<string, object> { { Resources.HOST, Host.Name } };

            using (var ping = new Ping())
            {
                try
                {
                    // The timeout is passed as Ping's millisecond timeout, and SendPingAsync
                    // resolves the host name itself.
                    var reply = await ping.SendPingAsync(Host.Name, typeModel.Timeout, new byte[typeModel.BufferLength]);
                    if (reply.Status == IPStatus.Success)
                    {
                        // The reply address can be null, hence the null-conditional.
                        rm.Address = reply.Address?.ToString();
                        // RoundtripTime is a long in milliseconds, narrowed here to uint.
                        rm.RoundTripTime = (uint)reply.RoundtripTime;
                        kvps.Add(Resources.ADDRESS, rm.Address);
                        kvps.Add(Resources.ROUND_TRIP_TIME, rm.RoundTripTimeSpanString);
                        rm.Message = Resources.STATUS.AppendKvps(kvps);
                        rm.State = ResultState.OK;
                    }
                    else
                    {
                        // Any status other than success, such as TimedOut, is reported as Critical
                        // with the status itself.
                        kvps.Add(Resources.STATUS, reply.Status);
                        rm.Exception = new MonitorException(Resources.MONITOR_TRIGGERED, kvps);
                        rm.State = ResultState.Critical;
                    }
                }
                catch (Exception e) when (e is PingException || e is SocketException)
                {
                    // A name that does not resolve or a network that cannot be reached.
                    kvps.Add(Resources.ERROR, e.GetBaseException().Message);
                    // GetBaseException takes the innermost exception, so a PingException that
                    // wraps a socket error shows the socket's message.
                    rm.Exception = new MonitorException(Resources.MONITOR_TRIGGERED, kvps);
                    rm.State = ResultState.Critical;
                }
            }
            // The message is logged before EndTime is set, in local time.
            Log(Level.Info, rm.DisplayMessage);
            rm.EndTime = DateTime.Now;
            return srm;
        }

        // The actions of a ping fill the {ROUND_TRIP_TIME} tag.
        protected override MonitorActionData CreateCompleteActionData(SResultModel result)
        {
            return new PingMonitorActionData(ExecutableState.Completed, Model, result);
        }

        /// <summary>
        /// All five overrides pass the same model and result and differ only in the
        /// ExecutableState.
        /// </summary>
        protected override MonitorActionData CreateErrorActionData(SResultModel result)
        {
            return new PingMonitorActionData(ExecutableState.Errored, Model, result);
        }

        protected override MonitorActionData CreateTriggerActionData(SResultModel result)
        {
            return new PingMonitorActionData(ExecutableState.Triggered, Model, result);
        }

        protected override MonitorActionData CreateCriticalActionData(SResultModel result)
        {
            return new PingMonitorActionData(ExecutableState.CriticalTriggered, Model, result);
        }

        protected override MonitorActionData CreateRecoveredActionData(SResultModel result)
        {
            return new PingMonitorActionData(ExecutableState.Recovered, Model, result);
        }
    }
}
