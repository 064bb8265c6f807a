/*
 * Runs one execution of a typed executable and carries out its consequences. ExecuteAsync marks
 * the job as running, fires start actions and awaits ExecuteWithResult. On success it detects
 * recovery against the previous state, saves state with a new next time, and fires recover and
 * complete actions. Cancellation, a result carrying an exception, or any throw takes the catch
 * path. There it stops early on cancel or shutdown; otherwise it saves state and fires actions
 * chosen by result state unless duplicate suppression blocks them. The finally block optionally
 * audits, reports the job as not running and calls ManagerObject.Instance.Complete.
 */
using ServerManagerLibrary;
using System;
using System.Collections.Generic;
using System.Management;
using System.Threading.Tasks;
using XPlatformShared;
using XPlatformShared.Data;

namespace ServerManagerService
{
    public abstract class SuperExecutable<T, D, SD> : BaseExecutable
        where T : BaseExecutableModel
        where D : BaseExecutableDat<T>
        where SD : BaseStateDat
    {
        /// <summary>
        /// Supplies the stored state and receives running, history, log and auto-clear
        /// notifications keyed by the model Id.
        /// </summary>
        protected BaseExecutableObject<T, D, SD> roapObject;

        public T Model { get; private set; }

        public SuperExecutable(BaseExecutableObject<T, D, SD> roapObject, T model, DateTime startDateTime, ISenderLogger logger)
            : base(model, startDateTime, logger)
        {
            this.roapObject = roapObject;
            Model = model;
            // Loaded here because the base class reads State but never assigns it.
            State = roapObject.GetState(model);
        }

        public uint Id {
            get { return Model.Id; }
        }

        protected override SchedulesModel SchedulesModel {
            get { return Model.SchedulesModel; }
        }

        public async Task ExecuteAsync()
        {
            // Created before the try so the finally block has a result to audit even when a
            // failure happens before execution. ExecuteWithResult replaces it on success.
            SResultModel srm = new SResultModel();
            try
            {
                roapObject.OnRunningStateUpdated(Model.Id, new MonitorStatusModel(true, ResultState.Executing, Resources.RUNNING, State.LastTimeExecuted, State.NextTimeToExecute));

                await FireActions(Model.OnStartActionIdsModel, CreateStartActionData());

                try
                {
                    Log(Level.Nominal, Resources.EXECUTING);
                    // Takes the start time of the placeholder result created above, before srm is
                    // replaced.
                    State.StartedAt = srm.StartTime;
                    srm = await ExecuteWithResult(true);
                    // Cancellation throws here and reaches the catch, where CheckCanceled ends the
                    // run.
                    ThrowIfCancellationRequested();

                    // Rule #2: Check for recovery pattern:
                    // "Monitors report failures until they can fire their actions, 
                    // or will report failures for (TriggerCount * ScheduleInterval) before firing actions to report failures"
                    BaseResultModel rm = srm.ResultModel;
                    // Rethrowing sends a result that carries an exception down the failure path
                    // with its triggering and action rules.
                    if(rm.Exception != null)
                        throw rm.Exception;

                    bool isRecovered = false;
                    // State.SResultModel still holds the previous run's result because SaveState
                    // has not run yet. A previous Error with a current Ok counts as recovered; a
                    // previous Ok with a current Ok does not.
                    switch(State.SResultModel.State) // prev state is WARNING, ERROR, UNKNOWN
                    {
                        // #4 Triggered meets last state of WARNING, ERROR, UNKNOWN => RECOVERED - falsely triggered then recovered during(TriggerCount * ScheduleInterval) delay
                        case ResultState.Warning:
                        case ResultState.Error:
                        case ResultState.Unknown:
                            if(rm.State == ResultState.Ok) // current state is green ie. OK
                                isRecovered = true;
                            break;
                        default:
                            break;
                    }
                    if(isRecovered) // #1 Compression of states to present logging/notifying ACTUAL state
                        LogToHistory(Level.Nominal, Resources.RECOVERED);
                    rm.EndTime = DateTime.Now;
                    ThrowIfCancellationRequested();
                    // Passing true recomputes the next run time from this result's state.
                    SaveState(srm, true);
                    if(isRecovered)
                        await FireActions(Model.OnRecoverActionIdsModel, CreateRecoveredActionData(srm));

                    // If client fires this function from UI, data can represent partial content, no need to saveto history because client does that from UI events
                    if(srm.IsNoContent)
                        Log(Level.Info, Resources.ACTION_SUPRESSED_NO_CONTENT);
                    else
                        await FireActions(Model.OnCompleteActionIdsModel, CreateCompleteActionData(srm));
                }
                catch(Exception ex)
                {
                    // Cancellation and shutdown return early without firing actions, but the
                    // finally block still audits and completes.
                    if(CheckCanceled(srm))
                        return;
                    else if(CheckIsShuttingDown(srm))
                        return;
                    else
                    {
                        // An exception not yet on the result is logged and attached. If one is
                        // already there, only the end time is stamped.
                        if(srm.Exception == null)
                        {
                            Log(Level.Error, ex.Message);
                            srm.Exception = ex;
                        }
                        else
                            srm.EndTime = DateTime.Now;
                    }

                    bool shouldTrigger = false;
                    // Decided before SaveState, so ShouldTrigger sees state as it was before this
                    // failure is stored.
                    if(!Model.ActionRulesModel.SuppressDuplicateTriggers || State.ShouldTrigger(srm))
                        shouldTrigger = true;

                    SaveState(srm, true);

                    if(shouldTrigger)
                    {
                        // The firing message is logged for any state. Warning and Error fire
                        // complete actions, Unknown fires error actions, and any other state fires
                        // none.
                        LogToHistory(ResultState.Warning, Resources.ACTIONS_FIRING.AppendKvp(Resources.STATE, srm.State));
                        // #3 Compression of states to present logging/notifying ACTUAL state
                        switch(srm.State) //=> ResultState.(Warning, Error, Unknown)
                        {
                            case ResultState.Warning:
                            case ResultState.Error:
                                await FireActions(Model.OnCompleteActionIdsModel, CreateCompleteActionData(srm));
                                break;
                            case ResultState.Unknown:
                                await FireActions(Model.OnErrorActionIdsModel, CreateErrorActionData(srm));
                                break;
                            default:
                                break;
                        }
                    }
                    else
                        LogToHistory(ResultState.Warning, Resources.ACTION_SUPRESSING_DUPLICATE.AppendKvp(Resources.STATE, srm.State));
                }
            }
            finally // ensure exec audit always occurs
            {
                // Auditing script errors and non retryable failures
                if(Model.IsAudit)
                    Audit(srm);
                // The inner finally makes Complete run even if the state update throws, and the
                // outer catch swallows both, so the finally block cannot throw.
                try
                {
                    try
                    {
                        roapObject.OnRunningStateUpdated(Model.Id, new MonitorStatusModel(false, State.SResultModel, State.LastTimeExecuted, State.NextTimeToExecute));
                    }
                    finally
                    {
                        ManagerObject.Instance.Complete(this);
                    }
                }
                catch(Exception)
                {
                }
            }
        }

        /// <summary>
        /// Writes an audit row as the Sender's user or, without a Sender, the process user. The row
        /// is Assigned when AssignedTo is set. The due date is today's midnight plus DueDays, so a
        /// run at 15:30 on the 10th with DueDays 3 is due at 00:00 on the 13th. Metadata and audit
        /// tables from the complete action data are then serialized with the row. Any failure is
        /// only logged.
        /// </summary>
        private void Audit(SResultModel srm)
        {
            try
            {
                IAuditTable auditTable = AuditTableFactory.Create(DataProvidersObject.Instance.dat.PrimaryModel, this, cts.Token);
                
                string username = Sender != null ? Sender.Session.UserName : Environment.UserName;
                AuditStateTypes auditState = String.IsNullOrEmpty(Model.AssignedTo) ? AuditStateTypes.Open : AuditStateTypes.Assigned;
                DateTime? dueDate = null;
                if(Model.IsDueDaysEnabled)
                {
                    var date = DateTime.Now;
                    dueDate = new DateTime(date.Year, date.Month, date.Day).AddDays(Model.DueDays);
                }

                AuditItemModel auditItem = new AuditItemModel {
                    ObjectType = AuditExecutableTypes.ExecutableMonitor,
                    ExecutableId = Model.Id,
                    Name = Model.Name,
                    ExecutedBy = username,
                    ResultState = srm.State,
                    Message = srm.DisplayMessage,
                    StartTime = srm.StartTime,
                    EndTime = srm.EndTime,
                    AuditState = auditState,
                    AssignedTo = Model.AssignedTo,
                    DateDue = dueDate,
                    CreatedBy = username,
                    UpdatedBy = username
                };
                auditTable.Create(auditItem);

                ActionData ad = CreateCompleteActionData(srm);
                Dictionary<string, object> metaData = ad.MetaData;
                ad.GetDataTables(false);

                AuditFileModel afm = new AuditFileModel();
                foreach(KeyValuePair<string, object> kvp in metaData)
                {
                    // The lists are created lazily, so they stay null when there is no metadata or
                    // there are no tables.
                    if(afm.MetaData == null)
                        afm.MetaData = new List<DataColumnValue>();
                    afm.MetaData.Add(new DataColumnValue(kvp.Key, DataTableDataTypes.Text) { Value = kvp.Value });
                }
                foreach(DataTableEx dt in ad.GetAuditDataTables(false))
                {
                    if(afm.DataTables == null)
                        afm.DataTables = new List<DataTableEx>();
                    afm.DataTables.Add(dt);
                }

                // IF STATE IS DELETED AFTER AUDIT ENTRY FLUSH THEN MetaData/DataTables UNREACHABLE, MUST BE ATTACHED TO MONITOR
                AuditsObject.Instance.SeriializeOut(auditItem, afm);
            }
            catch(Exception ex)
            {
                Log(ex);
            }
        }

        #region Actions

        protected virtual ActionData CreateStartActionData()
        {
            return new ActionData(ExecutableState.Started);
        }

        public virtual ActionData CreateCompleteActionData(SResultModel result)
        {
            return new ActionData(ExecutableState.Completed, result);
        }

        protected virtual ActionData CreateErrorActionData(SResultModel result)
        {
            return new ActionData(ExecutableState.Errored, result);
        }

        protected virtual ActionData CreateRecoveredActionData(SResultModel result)
        {
            return new ActionData(ExecutableState.Recovered, result);
        }

        #endregion

        /// <summary>
        /// Does nothing when the monitor state orders below Warning or no first triggered result
        /// exists. Otherwise it clears once the ticks elapsed since that result started reach
        /// Interval; for example, an Interval of 36,000,000,000 ticks is one hour.
        /// </summary>
        public void AutoClearAlert(DateTime dt)
        {
            if(State.MonitorState < ResultState.Warning)
                return;

            SResultModel srm = State.FirstTriggeredResultModel;
            if(srm == null)
                return;

            if(dt.Ticks - srm.StartTime.Ticks >= Model.ActionRulesModel.Interval)
                roapObject.AutoClearAlert(Model.Id);
        }

        protected override void NotifyClients(SResultModel result)
        {
            roapObject.OnHistoryAppended(Model.Id, result);
        }

        /// <summary>
        /// Besides the service log, the line goes to the Sender's command progress when a Sender is
        /// set, and to the server log with the level cast to byte.
        /// </summary>
        public override void Log(Level level, string message)
        {
            base.Log(level, message);

            if(Sender != null)
                roapObject.FireCommandProgress(Sender, level, message);

            roapObject.OnServerLogAppended(Model.Id, (byte)level, message);
        }

        public override string ToString()
        {
            return Model.Name;
        }
    }
}
