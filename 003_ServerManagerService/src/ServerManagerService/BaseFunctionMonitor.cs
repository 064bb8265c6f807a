/*
 * Runs one monitor check, keeps its outcome in the shared monitor State, and decides which
 * configured actions to fire: start, trigger, critical, error, recovered or complete.
 * ExecuteExAsync obtains a result from ExecuteWithResult and hands it to ProcessResultAsync. That
 * method rethrows any exception carried on the result, so failures and thrown errors both land in
 * ProcessExceptionAsync. Both paths track the first and last triggering result in State. When the
 * template's error rate model is enabled, they count a window of previous results against
 * ThresholdValue instead of reacting to each result alone. ExecuteAgentAsync pushes an externally
 * supplied result through the same two paths while holding State's lock.
 */
using ServerManagerLibrary;
using System;
using System.Runtime.ExceptionServices;
using System.Threading.Tasks;
using XPlatformShared;

namespace ServerManagerService
{
    /// <summary>
    /// Base for monitors whose check runs as a function call and whose outcome is judged by the
    /// shared trigger and recovery rules below.
    /// </summary>
    public abstract class BaseFunctionMonitor : BaseMonitor
    {
        /// <summary>
        /// Holds the argument of the current ExecuteExAsync call. It is null for a normal run and
        /// non-null when a single collection item is being checked, which changes the log message
        /// and stops the next time from being saved.
        /// </summary>
        protected object collectionItem;

        protected BaseFunctionMonitor(HostModel hostModel, TemplateModel templateModel, DateTime startDateTime, ISenderLogger observer)
            : base(hostModel, templateModel, startDateTime, observer)
        {
            Initialize();
        }

        /// <summary>
        /// Only sets the interval ticks, passing controlThread through; the constructor calls it
        /// once after the base constructor.
        /// </summary>
        protected override void Initialize(bool controlThread = false)
        {
            SetIntervalTicks(controlThread);
        }

        /// <summary>
        /// Returns the final result, or null when ProcessExceptionAsync reports cancellation or
        /// shutdown. The finally block still runs in that case, so status updates and Complete
        /// happen on every exit.
        /// </summary>
        protected override async Task<SResultModel> ExecuteExAsync(object e = null)
        {
            collectionItem = e;
            // A fresh result is created first so its StartTime exists before the check runs. If
            // ExecuteWithResult throws, this object is the one passed to ProcessExceptionAsync.
            SResultModel srm = Template.TypeModel.CreateResult();
            // The next execution time is saved only for a plain run that is not already running.
            // Passing a collection item always makes this false.
            var setNextTime = collectionItem == null && !IsRunning;

            try
            {
                // Start notification and OnStart actions happen only for outside calls on a
                // template with a positive Id, and never on the subscription thread.
                if (!IsCalledFromSelf && !RequiresSubscriptionThread && Template.Id > 0)
                {
                    MonitorsObject.Instance.OnRunningStateUpdated(Host.Id, Template.Id,
                        new MonitorStatusModel(true, ResultState.RUNNING, Resources.RUNNING, State.LastTimeExecuted,
                            State.NextTimeToExecute));

                    await FireActions(Template.OnStartActionIdsModel, CreateStartActionData());
                }

                try
                {
                    
                    if (collectionItem == null)
                    {
                        Log(Level.Info, Resources.EXECUTING);
                    }
                    else
                    {
                        Log(Level.Info, Resources.EXECUTING_COLLECTION_ITEM);
                    }
                    
                    State.StartedAt = srm.StartTime;
                    // srm is replaced by the check's own result, so ProcessResultAsync and the
                    // return value use that object, not the one created above.
                    srm = await ExecuteWithResult(collectionItem);
                    await ProcessResultAsync(srm, setNextTime);
                }
                catch (Exception e2)
                {
                    // A false answer means cancellation or shutdown, and no state was saved.
                    // Returning null tells the caller there is no result.
                    if (!await ProcessExceptionAsync(srm, e2, setNextTime))
                    {
                        return null;
                    }
                }
            }
            finally
            {
                // Exceptions raised while reporting or completing are caught and dropped, so they
                // cannot replace the result being returned.
                try
                {
                    // New templates skip status reporting and actions and are simply completed.
                    if (Template.IsNew)
                    {
                        ManagerObject.Instance.Complete(this);
                    }
                    else
                    {
                        // With no Sender and a self-call or a monitor that owns a thread, the
                        // thread is started or stopped here instead of firing completion actions.
                        // A dedicated or subscription monitor that is not running gets started. A
                        // running monitor that needs neither thread gets stopped.
                        if (Sender == null && (IsCalledFromSelf || RequiresDedicatedThread ||
                            RequiresSubscriptionThread))
                        {
                            if (!IsRunning)
                            {
                                if (RequiresDedicatedThread || RequiresSubscriptionThread)
                                {
                                    Start();
                                }
                            }
                            else if (IsRunning && !RequiresDedicatedThread && !RequiresSubscriptionThread)
                            {
                                SignalStop();
                            }

                            MonitorsObject.Instance.OnRunningStateUpdated(Host.Id, Template.Id,
                                new MonitorStatusModel(RequiresDedicatedThread, State.SResultModel, State.LastTimeExecuted,
                                    State.NextTimeToExecute));
                        }
                        else
                        {
                            // For every other call, OnComplete actions fire, the status is
                            // reported as not running and the monitor is completed with the
                            // manager.
                            await FireActions(Template.OnCompleteActionIdsModel, CreateCompleteActionData(srm));

                            MonitorsObject.Instance.OnRunningStateUpdated(Host.Id, Template.Id,
                                new MonitorStatusModel(false, State.SResultModel, State.LastTimeExecuted,
                                    State.NextTimeToExecute));

                            ManagerObject.Instance.Complete(this);
                        }
                    }
                }
                catch (Exception)
                {

                }
            }

            return srm;
        }

        /// <summary>
        /// Handles a result that finished without a thrown exception. It updates trigger and
        /// recovery tracking, fires per-result actions, saves state, then fires recovery actions.
        /// saveState and irm only reach SaveState.
        /// </summary>
        protected virtual async Task ProcessResultAsync(SResultModel srm, bool saveState = true, SResultModel irm = null)
        {
            ThrowIfCancellationRequested();
            
            srm.EndTime = DateTime.Now;
            
            // A result carrying an exception is logged (with its stack trace when debug logging is
            // on) and rethrown. The caller's catch then routes it to ProcessExceptionAsync, and
            // nothing below runs.
            if (srm.Exception != null)
            {
                if (Logger.Instance.LogDebug)
                {
                    if (srm.Exception.StackTrace != null)
                    {
                        Log(Level.Info, srm.Exception.Message.AppendKvpOnNewLine(Resources.STACKTRACE, srm.Exception.StackTrace));
                    }
                    else
                    {
                        Log(Level.Info, srm.Exception.Message);
                    }
                }
                throw srm.Exception;
            }
            
            // New templates stop before any tracking or state change.
            if (Template.IsNew)
            {
                return;
            }
            
            var recovered = false;
            var duplicate = false;
            
            // Error rate mode: results outside the template's TimeSpan are removed and a copy of
            // this result is added to the window. Recovery is only considered when a trigger is
            // already recorded.
            if (Template.ErrorRateModel.Enabled)
            {
                State.RemoveExpiredResults(Template.ErrorRateModel.TimeSpan);
                State.AddResultModel(new SResultModel(srm));
                
                var firstTriggered = State.FirstTriggeredResultModel;
                if (firstTriggered != null)
                {
                    var resultModels = State.PreviousResultModels;
                    var triggeredCount = GetTriggerCount(resultModels);

                    switch (firstTriggered.State)
                    {
                        case ResultState.WARNING:
                        case ResultState.CRITICAL:
                            // Recovery needs at least ThresholdValue results in the window, with
                            // fewer than ThresholdValue of them in a trigger state. Example with
                            // threshold 3: a window of 4 results holding 2 triggers recovers. A
                            // window of only 2 results does not, even if both are OK. duplicate
                            // marks a recovery from WARNING or CRITICAL.
                            if (resultModels.Length >= Template.ErrorRateModel.ThresholdValue && triggeredCount < Template.ErrorRateModel.ThresholdValue)
                            {
                                State.ClearPreviousResultModels();
                                recovered = true;
                                duplicate = true;
                            }

                            break;

                        case ResultState.ERROR:
                        case ResultState.OFF:
                            // Same test for ERROR or OFF first triggers. duplicate stays false, so
                            // the plain recovered actions fire.
                            if (resultModels.Length >= Template.ErrorRateModel.ThresholdValue && triggeredCount < Template.ErrorRateModel.ThresholdValue)
                            {
                                State.ClearPreviousResultModels();
                                recovered = true;
                            }

                            break;
                    }
                }
            }
            else
            {
                // Without error rate the window is not used, so it is emptied on every result.
                State.ClearPreviousResultModels();

                switch (srm.State)
                {
                    case ResultState.UNKNOWN:
                    case ResultState.RUNNING:
                    case ResultState.OK:
                    case ResultState.CANCELLED:
                        // A non-triggering result ends any trigger. Recovery is decided by the
                        // last saved state, because SaveState has not yet stored this result.
                        State.FirstTriggeredResultModel = null;

                        switch (State.SResultModel.State)
                        {
                            case ResultState.WARNING:
                            case ResultState.CRITICAL:
                                recovered = true;
                                duplicate = true;
                                break;

                            case ResultState.ERROR:
                            case ResultState.OFF:
                                recovered = true;
                                break;
                        }

                        break;
                    
                    case ResultState.WARNING:
                    case ResultState.CRITICAL:
                    case ResultState.ERROR:
                    case ResultState.OFF:
                        // Triggering states start a new trigger when none is recorded or when the
                        // state differs from the first trigger. A repeat of the same state only
                        // moves the last triggered result.
                        if (State.FirstTriggeredResultModel == null)
                        {
                            State.FirstTriggeredResultModel = srm;
                            State.LastTriggeredResultModel = srm;
                        }
                        else
                        {
                            if (State.FirstTriggeredResultModel.State == srm.State)
                            {
                                State.LastTriggeredResultModel = srm;
                            }
                            else
                            {
                                if (srm.State != State.FirstTriggeredResultModel.State)
                                {
                                    State.FirstTriggeredResultModel = srm;
                                    State.LastTriggeredResultModel = srm;
                                }
                            }
                        }

                        break;
                }
            }
            
            // The first trigger is cleared before ProcessRecovery runs, so a derived class that
            // rejects the recovery still leaves the trigger cleared. Only the history entry and
            // recovery actions are skipped.
            if (recovered)
            {
                State.FirstTriggeredResultModel = null;
            }
            
            if (recovered)
            {
                // The state passed in is the previously saved one, not this result's.
                recovered = ProcessRecovery(State.SResultModel.State);
            }
            
            if (recovered)
            {
                LogToHistory(Level.WARN, Resources.RECOVERED);
            }
            
            // Per-result trigger and critical actions fire only without error rate. In error rate
            // mode, actions come from ProcessExceptionAsync.
            if (!Template.ErrorRateModel.Enabled)
            {
                await ProcessResults(srm);
            }
            
            // State is saved after recovery is decided, because the checks above rely on
            // State.SResultModel still holding the previous result.
            SaveState(srm, saveState, irm);

            if (recovered)
            {
                MonitorHierarchysObject.Instance.MonitorRecovered(this);
                
                // DropNextRecoveryAction is a one-shot flag: it suppresses this recovery's actions
                // and is reset at once, so the next recovery fires normally.
                if (State.DropNextRecoveryAction)
                {
                    State.SetDropNextRecoveryAction(false);

                    LogToHistory(ResultState.WARNING,
                        Resources.ACTION_SUPRESSED_MONITOR_HIERARCHY_RECOVERED.AppendKvp(Resources.STATE, srm.State));
                }
                else
                {
                    LogToHistory(ResultState.WARNING,
                        Resources.ACTIONS_FIRING.AppendKvp(Resources.STATE, srm.State));
                    
                    // A recovery from WARNING or CRITICAL fires the trigger-recovered action set.
                    // ERROR or OFF recoveries fire the plain recovered set.
                    if(duplicate)
                    {
                        await FireTriggerRecoveredActions(srm);
                    }
                    else
                    {
                        await FireRecoveredActions(srm);
                    }
                }
            }
        }

        /// <summary>
        /// Hook that lets a derived class veto a recovery, given the state being recovered from;
        /// the base version always accepts.
        /// </summary>
        protected virtual bool ProcessRecovery(ResultState state)
        {
            return true;
        }

        /// <summary>
        /// Fires OnTrigger actions for WARNING and OnCritical actions for CRITICAL, skipping
        /// results that carry an exception. Every other state fires nothing.
        /// </summary>
        protected virtual async Task ProcessResults(SResultModel srm)
        {
            switch (srm.State)
            {
                case ResultState.WARNING:
                    if (srm.Exception == null)
                    {
                        await FireActions(Template.OnTriggerActionIdsModel, CreateTriggerActionData(srm));
                    }

                    break;

                case ResultState.CRITICAL:
                    if (srm.Exception == null)
                    {
                        await FireActions(Template.OnCriticalActionIdsModel, CreateCriticalActionData(srm));
                    }

                    break;
            }
        }

        /// <summary>
        /// Handles a failed check. It returns false, without saving anything, for cancellation,
        /// service shutdown or target shutdown. Otherwise it records the exception, updates trigger
        /// tracking, saves state, fires recovery or trigger actions as gated below, and returns
        /// true.
        /// </summary>
        public async Task<bool> ProcessExceptionAsync(SResultModel srm, Exception ex, bool setNextTime = true)
        {
            if (CheckCanceled(srm))
            {
                return false;
            }

            if (CheckIsShuttingDown(srm))
            {
                return false;
            }
            
            if (CheckIsTargetShuttingDown(ex, srm))
            {
                return false;
            }

            CheckManagementScope(ex);
            
            // When ProcessResultAsync rethrew the result's own exception, ex is that same
            // exception. The result is then completed with an end time and its message is copied
            // to TriggerMessage.
            if (srm.Exception == null)
            {
                srm.Exception = ex;
            }
            else
            {
                srm.EndTime = DateTime.Now;
                srm.TriggerMessage = ex.Message;
            }
            
            // New templates keep the recorded exception but skip tracking, saving and actions.
            if (Template.IsNew)
            {
                return true;
            }

            bool previouslyTriggered = false;
            bool triggered = false;
            // campaignAction marks a repeat of an already recorded trigger that only moves the
            // last triggered result. It is the case SuppressDuplicateTriggers can silence.
            bool campaignAction = false;
            bool fireAction = false;
            bool overTrigger = false;
            bool triggerRecovered = false;
            bool minorTriggerRecovered = false;
            bool normalTriggerRecovered = false;
            
            if (State.FirstTriggeredResultModel != null)
            {
                previouslyTriggered = true;
            }

            if (Template.ErrorRateModel.Enabled)
            {
                // The failed result joins the error rate window before the threshold test, so it
                // counts toward its own trigger.
                State.AddResultModel(srm);
                triggered = IsTriggered();

                // Tracking changes only when a trigger was already recorded or this window crossed
                // the threshold.
                if (previouslyTriggered || triggered)
                {
                    int warningCount = State.WarningCount;
                    int criticalCount = State.CriticalCount;
                    int errorCount = State.ErrorCount;

                    // Three tiers are tested against the same threshold: all warnings, criticals
                    // and errors; criticals and errors; errors alone. Example with threshold 3 and
                    // counts 1, 1 and 1: only the first tier holds.
                    if (warningCount + criticalCount + errorCount >= Template.ErrorRateModel.ThresholdValue)
                    {
                        minorTriggerRecovered = true;
                    }

                    if (criticalCount + errorCount >= Template.ErrorRateModel.ThresholdValue)
                    {
                        normalTriggerRecovered = true;
                    }

                    if (errorCount >= Template.ErrorRateModel.ThresholdValue)
                    {
                        overTrigger = true;
                    }

                    if (minorTriggerRecovered || normalTriggerRecovered)
                    {
                        // Leaving ERROR for another state while a lower tier still holds counts as
                        // a recovery from ERROR, even though this result failed.
                        if (State.SResultModel.State == ResultState.ERROR && srm.State != ResultState.ERROR)
                        {
                            triggerRecovered = true;
                        }
                    }

                    // The previous saved state picks the rule. If the tier matching that state
                    // still holds, this is a repeat. If a different tier holds, a new trigger
                    // starts at this result. Otherwise a crossed threshold counts as a repeat.
                    switch (State.SResultModel.State)
                    {
                        case ResultState.UNKNOWN:
                        case ResultState.RUNNING:
                        case ResultState.OK:
                        case ResultState.CANCELLED:
                        // From a non-triggered state, or OFF, any tier starts a new trigger.
                        // Without a tier, a crossed threshold is treated as a repeat.
                        case ResultState.OFF:
                            if (minorTriggerRecovered || normalTriggerRecovered || overTrigger)
                            {
                                State.FirstTriggeredResultModel = srm;
                                State.LastTriggeredResultModel = srm;
                            }
                            else
                            {
                                if (triggered)
                                {
                                    State.LastTriggeredResultModel = srm;
                                    campaignAction = true;
                                }
                            }

                            break;
                        case ResultState.WARNING:
                            if (minorTriggerRecovered && !normalTriggerRecovered && !overTrigger)
                            {
                                State.LastTriggeredResultModel = srm;
                                campaignAction = true;
                            }
                            else
                            {
                                if (normalTriggerRecovered || overTrigger)
                                {
                                    State.FirstTriggeredResultModel = srm;
                                    State.LastTriggeredResultModel = srm;
                                }
                                else
                                {
                                    if (triggered)
                                    {
                                        State.LastTriggeredResultModel = srm;
                                        campaignAction = true;
                                    }
                                }
                            }

                            break;
                        case ResultState.CRITICAL:
                            if (normalTriggerRecovered && !overTrigger)
                            {
                                State.LastTriggeredResultModel = srm;
                                campaignAction = true;
                            }
                            else
                            {
                                if (minorTriggerRecovered || overTrigger)
                                {
                                    State.FirstTriggeredResultModel = srm;
                                    State.LastTriggeredResultModel = srm;
                                }
                                else
                                {
                                    if (triggered)
                                    {
                                        State.LastTriggeredResultModel = srm;
                                        campaignAction = true;
                                    }
                                }
                            }
                            
                            break;
                        case ResultState.ERROR:
                            // From ERROR, only the errors-alone tier keeps the trigger. Anything
                            // else restarts it at this result.
                            if (overTrigger)
                            {
                                State.LastTriggeredResultModel = srm;
                                campaignAction = true;
                            }

                            else
                            {
                                State.FirstTriggeredResultModel = srm;
                                State.LastTriggeredResultModel = srm;
                            }

                            break;
                    }
                }
            }
            else
            {
                // Without error rate every exception triggers. A result in the same state as the
                // first trigger is a repeat; any other state starts a new trigger.
                triggered = true;
                
                if (State.FirstTriggeredResultModel == null)
                {
                    State.FirstTriggeredResultModel = srm;
                    State.LastTriggeredResultModel = srm;
                }
                else
                {
                    if (State.FirstTriggeredResultModel.State == srm.State)
                    {
                        State.LastTriggeredResultModel = srm;
                        campaignAction = true;
                    }
                    else
                    {
                        if (srm.State != State.FirstTriggeredResultModel.State)
                        {
                            State.FirstTriggeredResultModel = srm;
                            State.LastTriggeredResultModel = srm;
                        }
                        else
                        {
                            campaignAction = true;
                        }
                    }
                }
            }
            
            // Any trigger or repeat empties the window. Actions fire unless this is a repeat and
            // the template suppresses duplicate triggers.
            if (triggered || campaignAction)
            {
                State.ClearPreviousResultModels();
                
                if (!campaignAction || !Template.ActionRulesModel.SuppressDuplicateTriggers)
                {
                    fireAction = true;
                }
            }

            // Sibling suppression and the history entry use the result's own state, before it is
            // rewritten below.
            var suppressSiblingActions = TriggerSiblingErrorActions(srm.State);
            
            LogToHistory(srm);
            
            // The result takes the first trigger's state, or OK when none is recorded, and the
            // saved state and fired action set follow that. Example: a recorded WARNING trigger
            // followed by an ERROR result that counts as a repeat is saved as WARNING and fires
            // trigger actions.
            srm.State = State.FirstTriggeredResultModel != null
                ? State.FirstTriggeredResultModel.State
                : ResultState.OK;
            
            if (campaignAction)
            {
                State.LastTriggeredResultModel = srm;
            }
            
            // History was already written above, so state is saved without a second history entry.
            SaveStateWithoutHistory(srm, setNextTime);

            if (triggerRecovered)
            {
                LogToHistory(Level.WARN, Resources.RECOVERED);
                
                MonitorHierarchysObject.Instance.MonitorRecovered(this);
                
                // Same one-shot drop of recovery actions as in ProcessResultAsync.
                if (State.DropNextRecoveryAction)
                {
                    State.SetDropNextRecoveryAction(false);

                    LogToHistory(ResultState.WARNING,
                        Resources.ACTION_SUPRESSED_MONITOR_HIERARCHY_RECOVERED.AppendKvp(Resources.STATE, Resources.RECOVERED));
                }
                else
                {
                    LogToHistory(ResultState.WARNING,
                        Resources.ACTIONS_FIRING.AppendKvp(Resources.STATE, Resources.RECOVERED));
                    
                    await FireRecoveredActions(srm);
                }
            }
            
            // Firing passes three gates in order: the hierarchy rules, sibling suppression and
            // manual suppression. An ERROR also notifies the hierarchy before its actions. OFF and
            // non-triggering states pass the gates but fire nothing.
            if (fireAction)
            {
                if (!QueryFireErrorActionsHierarchyRules())
                {
                    LogToHistory(ResultState.WARNING,
                        Resources.ACTION_SUPRESSED_MONITOR_HIERARCHY_ERRORED.AppendKvp(Resources.STATE, srm.State));
                }
                else
                {
                    if (suppressSiblingActions)
                    {
                        LogToHistory(ResultState.WARNING,
                            Resources.ACTION_SUPRESSED_SIBLING_ERRORED.AppendKvp(Resources.STATE, srm.State));
                    }
                    else
                    {
                        if (MonitorsObject.Instance.QueryManualSuppression(Model))
                        {
                            LogToHistory(ResultState.WARNING,
                                Resources.ACTION_SUPRESSING_DUPLICATE.AppendKvp(Resources.STATE, srm.State));
                        }
                        else
                        {
                            LogToHistory(ResultState.WARNING,
                                Resources.ACTIONS_FIRING.AppendKvp(Resources.STATE, srm.State));
                            
                            switch (srm.State)
                            {
                                case ResultState.WARNING:
                                    await FireActions(Template.OnTriggerActionIdsModel, CreateTriggerActionData(srm));
                                    break;

                                case ResultState.CRITICAL:
                                    await FireActions(Template.OnCriticalActionIdsModel, CreateCriticalActionData(srm));
                                    break;

                                case ResultState.ERROR:
                                    MonitorHierarchysObject.Instance.MonitorTriggered(this);
                                    await FireActions(Template.OnErrorActionIdsModel, CreateErrorActionData(srm));
                                    break;
                            }
                        }
                    }
                }
            }
            else
            {
                // When nothing fires, the history records why: in error rate mode, a threshold
                // that was not crossed; otherwise, a suppressed duplicate.
                if (Template.ErrorRateModel.Enabled)
                {
                    if (!triggered)
                    {
                        LogToHistory(ResultState.WARNING, Resources.ACTION_SUPRESSED_FAILURE_RATE_NOT_TRIGGERED);
                    }
                    else
                    {
                        LogToHistory(ResultState.WARNING,
                            Resources.ACTION_SUPRESSING_DUPLICATE.AppendKvp(Resources.STATE, srm.State));
                    }
                }
                else
                {
                    LogToHistory(ResultState.WARNING,
                        Resources.ACTION_SUPRESSING_DUPLICATE.AppendKvp(Resources.STATE, srm.State));
                }
            }

            return true;
        }

        /// <summary>
        /// Decides whether the error rate window has crossed the threshold, and logs the window
        /// size, trigger count and span either way. It always returns true when error rate is
        /// disabled.
        /// </summary>
        private bool IsTriggered()
        {
            if (!Template.ErrorRateModel.Enabled)
            {
                return true;
            }

            var failureRateResults = State.PreviousResultModels;
            var triggerRateResultTimeSpan = GetResultTimeSpan(failureRateResults);
            var triggerRateTriggerCount = GetTriggerCount(failureRateResults);

            if (triggerRateTriggerCount >= Template.ErrorRateModel.ThresholdValue)
            {
                Log(Level.Info,
                    string.Format(
                        "Trigger rate threshold crossed.  Result count: {0}  Trigger count:  {1}  Timespan: {2}",
                        failureRateResults.Length, triggerRateTriggerCount, triggerRateResultTimeSpan));

                return true;
            }

            Log(Level.Info,
                string.Format("Trigger rate threshold OK.  Result count: {0}  Trigger count:  {1}  Timespan: {2}",
                    failureRateResults.Length, triggerRateTriggerCount, triggerRateResultTimeSpan));

            return false;
        }

        /// <summary>
        /// Counts WARNING, CRITICAL, ERROR and OFF results. An empty array gives 0.
        /// </summary>
        public int GetTriggerCount(SResultModel[] models)
        {
            var triggerCount = 0;
            foreach (var resultModel in models)
            {
                switch (resultModel.State)
                {
                    case ResultState.WARNING:
                    case ResultState.CRITICAL:
                    case ResultState.ERROR:
                    case ResultState.OFF:
                        triggerCount++;
                        break;
                }
            }

            return triggerCount;
        }

        /// <summary>
        /// Returns the gap between the StartTime of the first and last elements, relying on the
        /// array's order. Example: starts at 10:00:00 and 10:05:00 give five minutes. Fewer than
        /// two results give a zero span.
        /// </summary>
        public TimeSpan GetResultTimeSpan(SResultModel[] failureRateResults)
        {
            if (failureRateResults.Length < 2)
            {
                return new TimeSpan();
            }
            var first = failureRateResults[0];
            var last = failureRateResults[failureRateResults.Length - 1];
            var difference = last.StartTime.Ticks - first.StartTime.Ticks;
            return new TimeSpan(difference);
        }

        /// <summary>
        /// Processes a result produced elsewhere. The monitor is registered with the manager first
        /// and, whatever happens, reported as not running and completed. Exceptions, including the
        /// ALREADY_RUNNING one, still propagate to the caller after that.
        /// </summary>
        public virtual async Task ExecuteAgentAsync(SResultModel srm)
        {
            ManagerObject.Instance.AddMonitor(this);

            try
            {
                // A failed lock throws before the inner try, so UnLock runs only after a
                // successful LockAsync.
                if (!await State.LockAsync())
                {
                    throw new Exception(Resources.ALREADY_RUNNING);
                }

                try
                {
                    try
                    {
                        // A result that carries an exception is rethrown by ProcessResultAsync and
                        // handled in the catch. The true/false answer of ProcessExceptionAsync is
                        // ignored here.
                        await ProcessResultAsync(srm, true);
                    }
                    catch (Exception e)
                    {
                        await ProcessExceptionAsync(srm, e, true);
                    }
                }
                finally
                {
                    State.UnLock();
                }
            }
            finally
            {
                MonitorsObject.Instance.OnRunningStateUpdated(Host.Id, Template.Id,
                    new MonitorStatusModel(false, State.SResultModel, State.LastTimeExecuted,
                        State.NextTimeToExecute));

                ManagerObject.Instance.Complete(this);
            }
        }
    }
}
