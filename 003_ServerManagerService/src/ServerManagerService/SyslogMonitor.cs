/*
 * Watches Syslog entries from the shared Syslog server for one host and runs them through the
 * template's filters one entry at a time. InitializeSubscriptionThread refreshes the filter set
 * and attaches the event handler, and SignalStop detaches it. Each entry is matched under the
 * state lock. The most severe status among the filters that return one becomes the monitor's
 * triggered state, and a drop back to Listening fires recovered actions. OnTimerCallbackAsync
 * handles each filter's less-than rules on a timer rather than per entry, under the same lock.
 */
using ServerManagerLibrary;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using XPlatformShared;

namespace ServerManagerService
{
    public class SyslogMonitor : BaseMonitor
    {
        SyslogMonitorModel typeModel;
        SResultModel srm;

        /// <summary>
        /// Running totals since creation. Received counts every entry, and each entry then adds to
        /// exactly one of filtered or triggered.
        /// </summary>
        uint received;
        uint filtered;
        uint triggered;

        Dictionary<string, Regex> compiledRegExs;

        public SyslogMonitor(HostModel hostModel, TemplateModel templateModel, DateTime startDateTime, ISenderLogger observer) : base(hostModel, templateModel, startDateTime, observer)
        {
            Initialize(false);
        }

        protected override void Initialize(bool controlThread)
        {
            typeModel = (SyslogMonitorModel)((LogMonitorModel)Template.TypeModel).TypeModel;
            srm = State.SResultModel;
        }

        public override bool RequiresDedicatedThread => true;

        /// <summary>
        /// Null if the state object is of another type; the members below that use it expect a
        /// SyslogMonitorStateDat.
        /// </summary>
        SyslogMonitorStateDat TypeState => State as SyslogMonitorStateDat;

        protected override Task InitializeSubscriptionThread()
        {
            // Refreshing before subscribing makes the filter impls current before the first entry
            // arrives.
            TypeState.Refresh(this);
            SyslogServerObject.Instance.InternalEntriesReceivedEvent += OnSyslogEntriesReceived;
            OnSubscriptionThreadStarted(new SyslogMonitorResultModel());
            return Task.CompletedTask;
        }

        public override void SignalStop(object sender = null)
        {
            base.SignalStop(sender);
            SyslogServerObject.Instance.InternalEntriesReceivedEvent -= OnSyslogEntriesReceived;
            OnSubscriptionThreadStopped(new SyslogConsolidationResultModel()).FireAndForget();
        }

        /// <summary>
        /// Returns at once for other hosts' batches. Column extraction runs over the whole batch
        /// first, then entries are handled one by one, each taking the state lock separately.
        /// </summary>
        void OnSyslogEntriesReceived(uint hostId, List<SyslogEntry> entries)
        {
            if (hostId != Host.Id)
            {
                return;
            }

            if (typeModel.RegExsModel.Count > 0)
            {
                ParseEntries(entries);
            }

            foreach (var entry in entries)
            {
                OnReceived(entry);
            }
        }

        /// <summary>
        /// The outer catch only logs at critical level, catching failures outside the inner block,
        /// such as one while taking the lock. Failures while handling the entry go through
        /// HandleExceptionAsync and a state broadcast, and the lock is released in both cases.
        /// </summary>
        void OnReceived(SyslogEntry entry)
        {
            try
            {
                TypeState.Lock(cts.Token);
                try
                {
                    // A missing or other-typed result is replaced by a new one carrying the
                    // current monitor state. It is stored on State so later entries find it.
                    var result = srm.ResultModel as SyslogMonitorResultModel;
                    if (result == null)
                    {
                        srm = new SResultModel(ResultTypes.SyslogMonitor)
                        {
                            State = State.MonitorState
                        };
                        State.SResultModel = srm;
                        result = (SyslogMonitorResultModel)State.SResultModel.ResultModel;
                    }

                    ++received;
                    result.Received = received;
                    result.LastMessageDT = DateTime.Now;

                    // Captured before the filters run, so the recovery check below compares
                    // against the state before this entry.
                    var curMonState = State.MonitorState;
                    LogMonitorStatus triggeredStatus = null;
                    // Every filter that accepts the entry is executed, and the status with the
                    // higher State replaces the one kept. Example: statuses with states 2 and then
                    // 4 leave the one with 4; a later one with 4 does not replace it.
                    foreach (SyslogMonitorFilterImpl filterImpl in TypeState.FilterImpls)
                    {
                        if (!filterImpl.HandleEntry(entry))
                        {
                            continue;
                        }

                        var monitorStatus = filterImpl.ExecuteAsync(ExecutableState.Completed, this).GetAwaiter().GetResult();
                        if (monitorStatus != null)
                        {
                            if (triggeredStatus == null ||
                                triggeredStatus.State < monitorStatus.State)
                            {
                                triggeredStatus = monitorStatus;
                            }
                        }
                    }

                    // An entry that no filter turned into a status counts as filtered, even when a
                    // filter accepted it but returned null.
                    if (triggeredStatus == null)
                    {
                        ++filtered;
                    }
                    else
                    {
                        ++triggered;
                    }

                    result.Filtered = filtered;
                    result.Triggered = triggered;

                    // A trigger clears earlier error text and maps the winning status to a result
                    // state. It stamps start and end with the same moment, records the triggers,
                    // saves, and tells running-state listeners.
                    if (triggeredStatus != null)
                    {
                        srm.Exception = null;
                        srm.Message = null;
                        srm.State = MonitorStatesHelper.Map(triggeredStatus.State);
                        srm.TriggerMessage = triggeredStatus.Message;

                        srm.EndTime =
                            srm.StartTime = DateTime.Now;
                        State.SetTriggers(srm);
                        SaveState(srm, false, null);
                        MonitorsObject.Instance.OnRunningStateUpdated(Host.Id, Template.Id, new MonitorStatusModel(false, State.SResultModel, State.LastTimeExecuted, State.NextTimeToExecute));
                    }

                    // Recovered actions fire only when the state moved from Warning or above to
                    // Listening while this entry was handled. They receive a new SResultModel
                    // wrapping the result.
                    if (curMonState >= ResultState.Warning && State.MonitorState == ResultState.Listening)
                    {
                        FireRecoveredActions(new SResultModel(result)).GetAwaiter().GetResult();
                    }
                }
                catch (Exception e)
                {
                    srm = HandleExceptionAsync(e).GetAwaiter().GetResult();
                    MonitorsObject.Instance.OnStateUpdated(new[] { Host.Id, Template.Id }, new MonitorStatusModel(false, State.SResultModel, null, null));
                }
                finally
                {
                    TypeState.UnLock();
                }
            }
            catch (Exception e)
            {
                Log(Level.Critical, e.Message);
            }
        }

        protected override void SaveState(SResultModel result, bool updateNextTime)
        {
            SaveToHistory(result);
            State.Save(DateTime.Now, null, result, false);
            NotifyClients(result);
        }

        /// <summary>
        /// Besides the regex groups, copies the built-in fields into any configured columns keyed
        /// PRIORITY, FACILITY, TIME, COMPUTER, LOG or MESSAGE. This only happens when at least one
        /// regex rule exists, since OnSyslogEntriesReceived calls this method only then.
        /// </summary>
        void ParseEntries(List<SyslogEntry> entries)
        {
            foreach (var entry in entries)
            {
                foreach (var rModel in typeModel.RegExsModel.Items)
                {
                    if (!rModel.Enabled)
                    {
                        continue;
                    }

                    if (compiledRegExs == null)
                    {
                        compiledRegExs = new Dictionary<string, Regex>();
                    }

                    var reg = compiledRegExs.Set(rModel);
                    var matches = reg.Matches(entry.Message);
                    foreach (Match match in matches)
                    {
                        foreach (Group eachGroup in match.Groups)
                        {
                            // Group 0 is the Match itself and holds the whole matched text, so
                            // only capture groups become column values.
                            if (eachGroup is Match)
                            {
                                continue;
                            }

                            AddColumnValue(entry, eachGroup);
                        }
                    }
                }

                if (typeModel.ColumnsModel.ContainsKey(@"PRIORITY"))
                {
                    var cModel = typeModel.ColumnsModel.GetFromKey(@"PRIORITY");
                    entry.AddColumn(cModel, entry.Priority);
                }

                if (typeModel.ColumnsModel.ContainsKey(@"FACILITY"))
                {
                    var cModel = typeModel.ColumnsModel.GetFromKey(@"FACILITY");
                    entry.AddColumn(cModel, entry.Facility);
                }

                if (typeModel.ColumnsModel.ContainsKey(@"TIME"))
                {
                    var cModel = typeModel.ColumnsModel.GetFromKey(@"TIME");
                    entry.AddColumn(cModel, entry.DateTime);
                }

                if (typeModel.ColumnsModel.ContainsKey(@"COMPUTER"))
                {
                    var cModel = typeModel.ColumnsModel.GetFromKey(@"COMPUTER");
                    entry.AddColumn(cModel, entry.Host);
                }

                if (typeModel.ColumnsModel.ContainsKey(@"LOG"))
                {
                    var cModel = typeModel.ColumnsModel.GetFromKey(@"LOG");
                    entry.AddColumn(cModel, entry.Log);
                }

                if (typeModel.ColumnsModel.ContainsKey(@"MESSAGE"))
                {
                    var cModel = typeModel.ColumnsModel.GetFromKey(@"MESSAGE");
                    entry.AddColumn(cModel, entry.Message);
                }
            }
        }

        /// <summary>
        /// Captured groups whose name is not a configured column key are ignored.
        /// </summary>
        void AddColumnValue(BaseEntry entry, Group group)
        {
            var cModel = typeModel.ColumnsModel.GetFromKey(group.Name);
            if (cModel == null)
            {
                return;
            }

            entry.AddColumn(cModel, group.Value);
        }

        /// <summary>
        /// Runs the less-than rules of every filter. If the state lock is not taken within 15000 ms
        /// the tick is skipped, with a log line only when debug logging is on. A disabled host or
        /// template, or a host no longer assigned to the template, ends the tick after the refresh,
        /// and the finally still releases the lock.
        /// </summary>
        public async Task OnTimerCallbackAsync(DateTime dt)
        {
            if (!await TypeState.LockAsync(15000))
            {
                if (Logger.Instance.LogDebug)
                {
                    Log(Level.Debug, Resources.TEMPLATE_LESS_THAN_ERROR_LOCKED);
                }

                return;
            }

            try
            {
                TypeState.Refresh(this);
                if (!Host.ExecutionEnabledModel.Enabled)
                {
                    return;
                }

                if (!Template.ExecutionEnabledModel.Enabled)
                {
                    return;
                }

                if (!HostsObject.Instance.IsAssignedToTemplate(Host, Template))
                {
                    return;
                }

                // Collects one result per filter that returns a status; only the first one
                // collected is saved and broadcast. Example: three filters with two returning
                // statuses give two results, and the earlier filter's result is stored.
                List<SResultModel> srms = null;
                foreach (SyslogMonitorFilterImpl filterImpl in TypeState.FilterImpls)
                {
                    var monitorStatus = await filterImpl.ExecuteLessThanRulesAsync(dt, this);
                    if (monitorStatus == null)
                    {
                        continue;
                    }

                    var rm = new SyslogMonitorResultModel
                    {
                        State = MonitorStatesHelper.Map(monitorStatus.State),
                        TriggerMessage = monitorStatus.Message,
                        EndTime = DateTime.Now
                    };
                    if (srms == null)
                    {
                        srms = new List<SResultModel>();
                    }
                    srms.Add(new SResultModel(rm));
                }
                
                if (srms != null)
                {
                    var rm = srms.FirstOrDefault()?.ResultModel as SyslogMonitorResultModel;
                    if (rm != null)
                    {
                        var monSrm = new SResultModel(rm);
                        State.SetTriggers(monSrm);
                        SaveState(monSrm, false, null);
                        MonitorsObject.Instance.OnStateUpdated(new[] { Host.Id, Template.Id }, new MonitorStatusModel(false, State.SResultModel, null, null));
                    }
                }
            }
            catch (Exception e)
            {
                // Failures are logged here, and the finally below still releases the lock.
                Log(e);
            }
            finally
            {
                TypeState.UnLock();
            }
        }
    }
}
