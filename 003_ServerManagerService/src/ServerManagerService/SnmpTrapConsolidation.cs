/*
 * Subscribes to the shared trap server for as long as the monitor runs. For each batch of traps
 * from this host it adds to the counts, appends the entries to a repository opened on demand, and
 * publishes the counts. The counters, the result and the repository are fields that OnTrapReceived
 * updates, and SignalStop unsubscribes and disposes the repository. A failed batch disposes the
 * repository and passes the error to the base's exception handling, so the next batch works with a
 * new repository.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ServerManagerLibrary;
using ServerManagerWindowsLibrary.LogRepository;
using XPlatformShared;

namespace ServerManagerService
{
    /// <summary>
    /// Stores the SNMP traps the trap server receives from this host in the log repository (the
    /// host's "SNMP Traps" log).
    /// </summary>
    public class SnmpTrapConsolidation : BaseMonitor
    {
        /// <summary>
        /// The result reported to clients. It is taken from the saved state at start and replaced
        /// on a failure by what the exception handling returns.
        /// </summary>
        SResultModel srm;

        /// <summary>
        /// Running totals since this instance was created, which start at zero. received counts
        /// every entry from this host; saved counts only entries whose append returned, so the two
        /// differ after a failed append.
        /// </summary>
        uint received;
        uint saved;

        IRepositorySnmpTrap repository;

        public SnmpTrapConsolidation(HostModel hostModel, TemplateModel templateModel, DateTime startDateTime, ISenderLogger observer) : base(hostModel, templateModel, startDateTime, observer)
        {
            Initialize(false);
        }

        public override ResultTypes ResultType => ResultTypes.SnmpTrapConsolidation;

        protected override void Initialize(bool controlThread)
        {
            srm = State.SResultModel;
        }

        public override bool RequiresDedicatedThread => true;

        protected override Task InitializeSubscriptionThread()
        {
            SnmpTrapServerObject.Instance.TrapReceivedEvent += OnTrapReceived;
            OnSubscriptionThreadStarted(new SnmpTrapConsolidationResultModel());
            return Task.CompletedTask;
        }

        public override void SignalStop(object sender = null)
        {
            base.SignalStop(sender);
            SnmpTrapServerObject.Instance.TrapReceivedEvent -= OnTrapReceived;
            repository?.Dispose();
            repository = null;
            OnSubscriptionThreadStopped(new SnmpTrapConsolidationResultModel()).FireAndForget();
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
                // When the current result model is not a consolidation result, for example after
                // an error result, a new one replaces it so the counts below always have a place
                // to go.
                var result = srm.ResultModel as SnmpTrapConsolidationResultModel;
                if (result == null)
                {
                    srm = new SResultModel(ResultTypes.SnmpTrapConsolidation);
                    result = (SnmpTrapConsolidationResultModel)srm.ResultModel;
                }

                // Entries are counted, not traps; a batch of 3 after 5 earlier entries gives 8.
                received += (uint)entries.Length;
                result.Received = received;
                result.LastMessageDT = DateTime.Now;

                if (repository == null)
                {
                    // Opened on the first trap, and again after a failure disposed it.
                    repository = SnmpTrapRepositoryFactory.Create(Host.Name, this, cts.Token);
                }

                bool created;
                // The append runs under a lock on the repository object, so appends cannot overlap
                // while the handler holds it.
                lock (repository)
                {
                    // True when the append made the log, which is announced below.
                    created = repository.Append(entries.ToList());
                }
                saved += (uint)entries.Length;
                result.Saved = saved;

                // Only when the state is Recovered are the message set, the state saved and the
                // recovered actions fired. This happens under the state lock, and the handler
                // waits until the actions finish.
                if (State.MonitorState == ResultState.Recovered)
                {
                    State.Lock();
                    try
                    {
                        srm.ResultModel.Message = Resources.LISTENING;
                        SaveState(srm, false, null);
                        FireRecoveredActions(srm).GetAwaiter().GetResult();
                    }
                    finally
                    {
                        State.UnLock();
                    }
                }
                // Clients get the new counts after every batch, not only when the state changes.
                MonitorsObject.Instance.OnStateUpdated(new[] { Host.Id, Template.Id }, new MonitorStatusModel(true, srm, null, null));

                if (created)
                {
                    LogRepositoryObject.Instance.ItemCreated(new LogRepositoryLogModel(DataProvidersObject.Instance.dat.PrimaryModel.Id, LogTypes.SnmpTrap, Host.Name, "SNMP Traps"));
                }
            }
            catch (Exception e)
            {
                // A failure disposes the repository, so the next trap opens a new one.
                repository?.Dispose();
                repository = null;

                // The handling's result becomes srm; the next batch checks its type at the start.
                srm = HandleExceptionAsync(e).GetAwaiter().GetResult();
                MonitorsObject.Instance.OnStateUpdated(new[] { Host.Id, Template.Id }, new MonitorStatusModel(false, State.SResultModel, null, null));
            }
        }

        /// <summary>
        /// Every save writes to history as well as to the state, and then notifies clients.
        /// </summary>
        protected override void SaveState(SResultModel result, bool updateNextTime)
        {
            SaveToHistory(result);
            State.Save(DateTime.Now, null, result, false);
            NotifyClients(result);
        }
    }
}
