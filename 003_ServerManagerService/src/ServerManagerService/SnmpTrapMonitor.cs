/*
 * Subscribes to the shared trap server while the monitor runs and tests each trap from this host
 * against the template. Every trap from the host is counted. A match also records the trap's OID
 * and time, marks the result Triggered with the trap's variables, then saves it and fires the
 * trigger actions under the state lock. rm is the single result model kept across traps and
 * reported when the subscription starts and stops.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ServerManagerLibrary;
using XPlatformShared;

namespace ServerManagerService
{
    /// <summary>
    /// Listens to the SNMP trap server for the traps of this host. A trap of the template's OID (or
    /// below it, with Recurse) is triggered and fires the trigger actions.
    /// </summary>
    public class SnmpTrapMonitor : BaseMonitor
    {
        SnmpTrapMonitorModel typeModel;
        SnmpTrapMonitorResultModel rm;

        public SnmpTrapMonitor(HostModel hostModel, TemplateModel templateModel, DateTime startDateTime, ISenderLogger observer) : base(hostModel, templateModel, startDateTime, observer)
        {
            Initialize(false);
        }

        public override ResultTypes ResultType => ResultTypes.SnmpTrapMonitor;

        protected override void Initialize(bool controlThread)
        {
            typeModel = (SnmpTrapMonitorModel)Template.TypeModel;
            // Counts carry over from the saved state when its result is of this type; otherwise
            // they start at zero.
            rm = State.SResultModel.ResultModel as SnmpTrapMonitorResultModel ?? new SnmpTrapMonitorResultModel();
        }

        public override bool RequiresDedicatedThread => true;

        protected override Task InitializeSubscriptionThread()
        {
            SnmpTrapServerObject.Instance.TrapReceivedEvent += OnTrapReceived;
            OnSubscriptionThreadStarted(rm);
            return Task.CompletedTask;
        }

        public override void SignalStop(object sender = null)
        {
            base.SignalStop(sender);
            SnmpTrapServerObject.Instance.TrapReceivedEvent -= OnTrapReceived;
            OnSubscriptionThreadStopped(rm).FireAndForget();
        }

        /// <summary>
        /// Runs for every trap the server receives; the traps of other hosts are skipped.
        /// </summary>
        void OnTrapReceived(uint hostId, string trapOid, SnmpTrapEntry[] entries)
        {
            if (hostId != Host.Id)
            {
                return;
            }

            try
            {
                // Received goes up before the match test, so it covers every trap from the host,
                // while Matched counts only those the template accepts.
                rm.Received++;
                if (!typeModel.IsMatch(trapOid))
                {
                    return;
                }

                rm.Matched++;
                rm.LastTrapDT = DateTime.Now;
                rm.LastTrapOid = trapOid;
                rm.State = ResultState.Triggered;
                rm.Message = string.IsNullOrEmpty(typeModel.Name) ? trapOid : $"{typeModel.Name}: {trapOid}";
                // Each entry becomes a key "index: oid" with its value; for example an entry with
                // index 1 and OID x gives "1: x". Two entries with the same index and OID make
                // ToDictionary throw, which goes to the catch.
                rm.Exception = new MonitorException(Resources.MONITOR_TRIGGERED, entries.ToDictionary(e => $"{e.Index}: {e.Oid}", e => (object)e.Value));
                // Start and end are both the trap's time.
                rm.StartTime = rm.LastTrapDT.Value;
                rm.EndTime = rm.LastTrapDT;

                var srm = new SResultModel(rm);
                // The lock keeps the save and the trigger actions together, and the handler blocks
                // until the actions have run.
                State.Lock();
                try
                {
                    SaveState(srm, false);
                    FireTriggerActions(srm).GetAwaiter().GetResult();
                }
                finally
                {
                    State.UnLock();
                }
                MonitorsObject.Instance.OnStateUpdated(new[] { Host.Id, Template.Id }, new MonitorStatusModel(true, State.SResultModel, null, null));
            }
            catch (Exception e)
            {
                // The exception handling is waited on in place; rm and its counts are kept for
                // later traps.
                HandleExceptionAsync(e).GetAwaiter().GetResult();
                MonitorsObject.Instance.OnStateUpdated(new[] { Host.Id, Template.Id }, new MonitorStatusModel(false, State.SResultModel, null, null));
            }
        }
    }
}
