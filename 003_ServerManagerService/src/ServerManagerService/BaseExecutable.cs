/*
 * Runs and tracks one schedulable job. It owns a cancellation source, persists results and
 * schedule state, and routes logging to the service log, the history files and connected clients.
 * SignalStop cancels the job once. CheckCanceled, CheckIsShuttingDown and
 * CheckIsTargetShuttingDown fill in a result, save it without rescheduling, and return true when
 * the caller should stop. SaveState writes history, optionally recomputes the next run time, saves
 * State, then notifies clients. Every logging overload ends in Log(Level,string), which prefixes
 * the model name. Subclasses must assign State and supply NotifyClients, NotifyClientsStateUpdated
 * and SchedulesModel.
 */
using ServerManagerLibrary;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Management;
using System.Threading;
using System.Threading.Tasks;
using XPlatformServer;
using XPlatformShared;
using XPlatformShared.Protocols.Roap;
using static ServerManagerLibrary.MonitorStatesHelper;

namespace ServerManagerService
{
    public abstract class BaseExecutable : ISenderLogger, IBaseLogger, ILogToHistory
    {
        /// <summary>
        /// The constructor sets this and startTime to the same value. StartTime exposes this one,
        /// while SaveState schedules the next run from startTime.
        /// </summary>
        protected DateTime startUpTime;
        protected ISenderLogger logger;
        protected DateTime startTime;
        protected IExecutableModel model;
        /// <summary>
        /// Created once per instance and never replaced here, so after Cancel the executable stays
        /// cancelled.
        /// </summary>
        protected CancellationTokenSource cts;

        public virtual Sender Sender { get; set; }
        protected abstract void NotifyClients(SResultModel result);
        public abstract void NotifyClientsStateUpdated();
        protected abstract SchedulesModel SchedulesModel { get; }

        public DateTime StartTime { get => startUpTime; }
        public BaseStateDat State { get; protected set; }
        public bool Canceled { get => cts.IsCancellationRequested;}

        protected BaseExecutable(IExecutableModel model, DateTime startDateTime, ISenderLogger logger)
        {
            this.model = model;
            this.startUpTime = this.startTime = startDateTime;
            this.logger = logger;
            cts = new CancellationTokenSource();
        }

        protected void ThrowIfCancellationRequested()
        {
            cts.Token.ThrowIfCancellationRequested();
        }

        /// <summary>
        /// True only when a next time exists, has more than zero ticks and is not after now. For
        /// example, a next time of 10:00 with now at 10:00 gives true. A zero-tick DateTime gives
        /// false, so it counts as not scheduled.
        /// </summary>
        public bool PendingExecution(DateTime now)
        {
            if (!State.NextTimeToExecute.HasValue)
                return false;
            if (State.NextTimeToExecute.Value.Ticks > 0)
                return State.NextTimeToExecute.Value.Ticks <= now.Ticks;
            return false;
        }
        /// <summary>
        /// The base throws, so any subclass that is actually run must override this.
        /// </summary>
        public virtual Task<SResultModel> ExecuteWithResult(object sender)
        {
            throw new NotImplementedException();
        }
        /// <summary>
        /// Cancels only on the first call, so the termination message is logged at most once. When
        /// the sender is a Sender, the requesting user name also goes to history.
        /// </summary>
        public virtual void SignalStop(object sender = null)
        {
            if (!cts.IsCancellationRequested)
            {
                if(sender is Sender s)
                    LogToHistory(Level.Debug, Resources.SIGNALED_TO_TERMINATE.AppendKvp(Resources.USER, s.Session.UserName));

                Log(sender, Level.Nominal, Resources.SIGNALED_TO_TERMINATE);
                cts.Cancel();
            }
        }

        /// <summary>
        /// Returns true whenever cancellation was requested. For a BaseFunctionMonitor whose host
        /// is no longer assigned to its template, it returns before the Stopped result is saved, so
        /// neither history nor state is written.
        /// </summary>
        protected bool CheckCanceled(SResultModel resultModel)
        {
            if (cts.IsCancellationRequested)
            {
                Log(Level.Info, Resources.CANCELED);
                if(this is BaseFunctionMonitor bfm && !HostsObject.Instance.IsAssignedToTemplate(bfm.Host, bfm.Template))
                    return true;

                resultModel.Message = Resources.STOPPED;
                resultModel.State = ResultState.Stopped;
                resultModel.EndTime = DateTime.Now;
                SaveState(resultModel, false);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Saves the result as Warning with updateNextTime false, so the existing next run time is
        /// kept.
        /// </summary>
        protected bool CheckIsShuttingDown(SResultModel srm)
        {
            if (Program.Instance.IsShuttingDown())
            {
                Log(Level.Info, Resources.SERVICE_SHUTTING_DOWN);
                srm.Message = Resources.SERVICE_SHUTTING_DOWN;
                srm.State = ResultState.Warning;
                srm.EndTime = DateTime.Now;
                SaveState(srm, false);

                return true;
            }
            return false;
        }

        /// <summary>
        /// Only a ManagementException with the ShuttingDown code matches. Any other exception
        /// returns false and leaves resultModel untouched for the caller.
        /// </summary>
        public bool CheckIsTargetShuttingDown(Exception ex, SResultModel resultModel)
        {
            if(ex is ManagementException me)
                if(me.ErrorCode == ManagementStatus.ShuttingDown)
                {
                    Log(Level.Error, ex.Message);
                    resultModel.Exception = ex;
                    resultModel.State = ResultState.Warning;
                    resultModel.EndTime = DateTime.Now;
                    SaveState(resultModel, false);
                    return true;
                }
            return false;
        }

        /// <summary>
        /// The base SaveToHistory catches its own errors, so state is still saved and clients still
        /// notified when history fails. With updateNextTime false, the stored NextTimeToExecute is
        /// saved unchanged.
        /// </summary>
        protected virtual void SaveState(SResultModel result, bool updateNextTime)
        {
            // Save history
            SaveToHistory(result);

            // Next time depends on the overall module/monitor state
            DateTime? nextTime = State.NextTimeToExecute;
            // The next time is computed from this run's startTime and result state, not from the
            // current time.
            if (updateNextTime)
                nextTime = SchedulesObject.Instance.CalculateNextTime(SchedulesModel, result.ResultModel.State, startTime);

            // Save state
            State.Save(startTime, nextTime, result);

            NotifyClients(result);
        }

        /// <summary>
        /// Reads sender.Session.UserName, so the sender must carry a session. The next run is
        /// scheduled from now as if the result were Ok. State is cleared, then saved with a null
        /// start time. Clients get both a history and a state-updated notification.
        /// </summary>
        public void ResetState(Sender sender)
        {
            SResultModel result = new SResultModel { Message = Resources.EXECUTABLE_STATE_RESET.AppendKvp(Resources.USER, sender.Session.UserName) };
            SaveToHistory(result);
            DateTime? nextTime = SchedulesObject.Instance.CalculateNextTime(SchedulesModel, ResultState.Ok, DateTime.Now);
            State.ResetState();
            State.Save(null, nextTime, result);

            NotifyClients(result);
            NotifyClientsStateUpdated();
        }

        /// <summary>
        /// Writes a result whose start and end are both now to history and notifies clients, but
        /// never calls State.Save, so stored state and next run time are unchanged.
        /// </summary>
        public void UpdateDayTimeXState(ResultState state, string message, DateTime now)
        {
            // Save history
            SResultModel result = new SResultModel(new ResultModel(state, message)) {
                StartTime = now,
                EndTime = now
            };
            if(result.State == ResultState.Disabled)
                State.OnStateDisabled();
            SaveToHistory(result);

            NotifyClients(result);
        }

        /// <summary>
        /// Runs the actions one after another in Ids order, awaiting each, and reuses actionData
        /// with ActionId overwritten each time. A failing action is logged to history as Error and
        /// the loop continues. If the lookup itself threw, action is still null, so the id is
        /// logged instead of the name.
        /// </summary>
        protected async Task FireActions(FkIdsModel actionIdsModel, ActionData actionData)
        {
            foreach(uint actionId in actionIdsModel.Ids)
            {
                actionData.ActionId = actionId;
                ActionModel action = null;
                try
                {
                    action = ActionsObject.Instance.Get(actionId, true);
                    BaseActionService bas = ActionServiceFactory.Create(null, action.Type, this, this);
                    Log(Level.Debug, "Firing action...  " + Resources.NAME + ": " + action.Name);
                    await bas.ExecuteAsync(action, actionData);
                }
                catch(Exception ex)
                {
                    if(action != null)
                        LogToHistory(ResultState.Error, Resources.ACTION_ERROR.AppendKvps(new Dictionary<string, object>{ {Resources.NAME, action.Name }, {Resources.TYPE, action.Type }, {Resources.ERROR, ex.Message } }));
                    else
                        LogToHistory(ResultState.Error, Resources.ACTION_ERROR.AppendKvps(new Dictionary<string, object>{ {Resources.ID, actionId }, {Resources.ERROR, ex.Message } }));
                    // Carry on
                }
            }
        }

        /// <summary>
        /// Maps the level to a result state, appends it to history and notifies clients. State is
        /// not saved.
        /// </summary>
        public void LogToHistory(Level level, string message)
        {
            Log(level, message);
            ResultState monitorState = MapToState(level);
            SResultModel resultModel = HistoryFileSystem.CreateInstance(model, this).Log(monitorState, message);
            NotifyClients(resultModel);
        }
        
        /// <summary>
        /// Save errors go to the service log only and are not rethrown.
        /// </summary>
        protected virtual void SaveToHistory(SResultModel result)
        {
            try
            {
                HistoryFileSystem.Save(model, result, this);
            }
            catch(Exception ex)
            {
                Log(Level.Error, Resources.EXECUTABLE_SAVE_HISTORY_ERROR, Resources.ERROR, ex.Message);
                // Implicitly ignore save history errors
            }
        }

        /// <summary>
        /// Logs history only (saveToState false) and keeps the status's own start time.
        /// </summary>
        public void LogToHistory(MonitorStatusModel status)
        {
            LogToHistory(status.State, status.Message, false, status.StartTime);
        }

        /// <summary>
        /// Unlike the optional-parameter overload, this one does not save state.
        /// </summary>
        public void LogToHistory(ResultState monitorState, string message)
        {
            LogToHistory(monitorState, message, false);
        }

        /// <summary>
        /// A null message does nothing. With saveToState true, the entry also becomes the current
        /// state, its start time becomes the last execution time, and the existing next time is
        /// kept.
        /// </summary>
        public void LogToHistory(ResultState monitorState, string message, bool saveToState = true, DateTime? startDT = null)
        {
            if (message == null)
                return;
            Log(MapToLevel(monitorState), message);
            SResultModel resultModel = HistoryFileSystem.CreateInstance(model, this).Log(monitorState, message, startDT);
            if(saveToState)
            {
                DateTime? nextTime = State.NextTimeToExecute;
                State.Save(resultModel.StartTime, nextTime, resultModel);
            }
                
            NotifyClients(resultModel);
        }

        /// <summary>
        /// Passes the injected logger, not this, to the history writer and keeps the result's own
        /// start time. State is untouched.
        /// </summary>
        public void LogClearAlertToHistory(SResultModel resultModel)
        {
            Log(MapToLevel(resultModel.State), resultModel.Message);
            HistoryFileSystem.CreateInstance(model, logger).Log(resultModel.State, resultModel.Message, resultModel.StartTime);
            NotifyClients(resultModel);
        }
        /// <summary>
        /// Logs to service log file.
        /// </summary>
        /// <param name="message"></param>
        public virtual void Log(Level level, string message)
        {
            if(String.IsNullOrEmpty(message))
                return;
            // Prefixes the model name returned by ToString, so a model named Disk logs "[Disk]
            // message".
            message = "[" + ToString() + "] " + message;
            logger.Log(level, message);
        }
        public void Log(Level level, string message, string key, object value)
        {
            Dictionary<string, object> kvps = new Dictionary<string, object>{{key, value}};
            Log(level, message, kvps);
        }
        /// <summary>
        /// With null kvps only the message is logged. Otherwise the pairs are appended on the same
        /// line after two spaces.
        /// </summary>
        public void Log(Level level, string message, Dictionary<string, object> kvps)
        {
            if(kvps != null)
                Log(level, message + "  " + kvps.ToLine());
            else
                Log(level, message);
        }
        /// <summary>
        /// The stack trace is included only when debug logging is enabled.
        /// </summary>
        public void Log(Exception ex)
        {
            if(Logger.Instance.LogDebug)
                Log(Level.Error, ex.Message + "\r\n" + ex.StackTrace);
            else
                Log(Level.Error, ex.Message);
        }
        /// <summary>
        /// The base ignores sender.
        /// </summary>
        public virtual void Log(object sender, Level level, string message)
        {
            Log(level, message);
        }
        public virtual void Log(object sender, Level level, string message, Dictionary<string, object> kvps)
        {
            Log(level, message, kvps);
        }
        public override string ToString()
        {
            return model.Name;
        }
    }
}
