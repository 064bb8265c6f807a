/*
 * Runs one monitor for a single host and template pair and reacts to changes in their
 * configuration. Refresh reloads the pair from the data stores, stops the monitor when the pair no
 * longer applies, and otherwise calls Initialize(true). Start runs either a subscription thread or
 * a dedicated loop that calls ExecuteExAsync once per interval. Results go through SaveState to
 * the persisted State, the history files and client notifications. Errors go through
 * HandleExceptionAsync, which can fire error actions. When a thread stops,
 * OnSubscriptionThreadStopped and OnRealTimeMonitorShutdown publish a not-running status and hand
 * the monitor back to ManagerObject.
 */
using Microsoft.Graph;
using ServerManagerLibrary;
using ServerManagerWindowsLibrary;
using System;
using System.Linq;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using XPlatformShared;
using Data = XPlatformShared.Data;
using System.Management;
using XPlatformWindowsShared.Wmi;
namespace ServerManagerService
{
    /// <summary>
    /// Subclasses supply Initialize and override ExecuteExAsync or InitializeSubscriptionThread.
    /// The base versions of those two throw NotSupportedException.
    /// </summary>
    public abstract class BaseMonitor : BaseExecutable, ISenderLogger, ILogToHistory
    {        
        /// <summary>
        /// Sleep length of the dedicated loop, in ticks. SetIntervalTicks sets it to EveryXSeconds
        /// * TicksPerSecond, so 30 seconds gives 300,000,000. It is also passed by ref to
        /// CalculateNextTime, which may change it.
        /// </summary>
        protected long intervalTicks;
        /// <summary>
        /// True only while DedicatedThread is running. The finally block in DedicatedThread resets
        /// it to false.
        /// </summary>
        public bool IsCalledFromSelf = false;
        /// <summary>
        /// Refresh calls this with true once all its checks pass.
        /// </summary>
        protected abstract void Initialize(bool controlThread);        

       
        /// <summary>
        /// Set to true when DedicatedThread or SubscriptionThread begins. It is set back to false
        /// in OnSubscriptionThreadStopped, or on cancellation inside SubscriptionThread.
        /// </summary>
        public bool IsRunning { get; protected set; }
        public virtual ResultTypes ResultType { get; }
        public ManagementScope ManagementScope { get; set; }
        public MonitorModel Model { get; private set; }
        /// <summary>
        /// Host and Template read through Model, so after Refresh replaces Model.Host and
        /// Model.Template, every later read sees the new data.
        /// </summary>
        public HostModel Host { get { return Model.Host; } }
        public TemplateModel Template { get { return Model.Template; } }

        protected override SchedulesModel SchedulesModel { get { return Template.SchedulesModel; } }
        /// <summary>
        /// The base class builds the MonitorModel. The model field is cast back to that type so the
        /// typed Host and Template accessors can use it.
        /// </summary>
        protected BaseMonitor(HostModel host, TemplateModel template, DateTime startDateTime, ISenderLogger logger)
            : base(new MonitorModel(host, template), startDateTime, logger)
        {
            Model = model as MonitorModel;
            startUpTime = startTime = startDateTime;
            this.logger = logger;
            // The persisted state comes from MonitorsObject, keyed by host and template, rather
            // than being built here.
            State = MonitorsObject.Instance.GetState(host, template);
        }        
        public static ulong GetHashCode(HostModel host, TemplateModel template) { return MonitorModel.GetHashCode(host, template); }
        public SResultModel GetLastResultModel() { return State.SResultModel; }        
        /// <summary>
        /// The answer depends on the current monitor state as well as the template, so it can
        /// change between calls without any change to the configuration.
        /// </summary>
        public virtual bool RequiresDedicatedThread { get { return TemplatesObject.Instance.RequiresDedicatedThread(Template, GetMonitorState()); } }
        public bool RequiresSubscriptionThread { get { return TemplatesObject.Instance.RequiresSubscriptionThread(Template, GetMonitorState()); } }
        public virtual bool RequiresManagementScope { get { return false; } }
        /// <summary>
        /// True only when a current schedule exists and its type is not None. A missing schedule
        /// counts as not scanning.
        /// </summary>
        public bool Scan
        {
            get
            {
                var schedule = SchedulesObject.Instance.GetCurrentScheduleModel(Template.SchedulesModel, GetMonitorState());
                if (schedule == null) { return false; }
                return schedule.Type != ScheduleTypes.None;
            }
        }
        /// <summary>
        /// Host exclusion windows are checked first, so they win over any schedule. PENDING is
        /// returned only when a schedule with a DayTimeXModel exists and now falls outside its
        /// window. A null schedule or a null window yields SHUTDOWN_PER_SCHEDULE.
        /// </summary>
        public MonitorThreadStates PendingDedicatedThreadExecution(DateTime now)
        {
            if (Host.DayTimeXModel.Contains(now)) { return MonitorThreadStates.SHUTDOWN_PER_HOST_EXCLUSION; }
            var schedule = SchedulesObject.Instance.GetCurrentScheduleModel(Template.SchedulesModel, GetMonitorState());
            if(schedule != null)
            {
                var dayTimeXModel = schedule.DayTimeXModel;
                if(dayTimeXModel != null)
                {
                    if (dayTimeXModel.Contains(now)) { return MonitorThreadStates.SHUTDOWN_PER_EXCLUSION; }
                    return MonitorThreadStates.PENDING;
                }                
            }
            return MonitorThreadStates.SHUTDOWN_PER_SCHEDULE;
        }
        /// <summary>
        /// Due when the stored next time is at or before startTime. For example, a next time of
        /// 10:00 with startTime 10:05 returns true. A missing next time, or one of zero ticks or
        /// fewer, never counts as due.
        /// </summary>
        public bool PendingExecution()
        {
            DateTime? nextTime = GetNextTimeToExecute();
            if (nextTime == null) { return false; }
            if (nextTime.Value.Ticks <= 0) { return false; }
            return nextTime.Value.Ticks <= startTime.Ticks;
        }
        /// <summary>
        /// Each shutdown branch below logs and signals stop only while running, but returns in
        /// every case. This means Initialize and AutoClearAlert run only when the pair is still
        /// valid.
        /// </summary>
        public virtual void Refresh(DateTime now)
        {
            // Update the item models
            var hostModel = HostsObject.Instance.dat.GetItem(Host.Id);
            var templateModel = TemplatesObject.Instance.dat.GetItem(Template.Id);
            // Check if update or delete has occurred
            if (hostModel == null)
            {
                // Host has been removed, shutdown        
                if (IsRunning)
                {
                    LogToHistory(ResultState.Unknown, string.Format("{0} {1}", Resources.HOST_REMOVED, Resources.SHUTTING_DOWN));
                    SignalStop(null);
                }
                return;
            }
            if (templateModel == null)
            {
                // Template has been removed, shutdown
                if (IsRunning)
                {
                    LogToHistory(ResultState.Unknown, string.Format("{0} {1}", Resources.TEMPLATE_REMOVED, Resources.SHUTTING_DOWN));
                    SignalStop(null);
                }
                return;
            }
            if (templateModel.IsAgentTemplate)
            {
                // Template has been changed to an agent template, shutdown
                if (IsRunning)
                {
                    LogToHistory(ResultState.Unknown, string.Format("{0} {1}", Resources.TEMPLATE_CHANGED_TO_AGENT, Resources.SHUTTING_DOWN));
                    SignalStop(null);
                }
                return;
            }

            // These are read before the models are replaced so the checks below can spot a change
            // from required to not required.
            var isDedicated = RequiresDedicatedThread;
            var isSubscription = RequiresSubscriptionThread;


            Model.Host = hostModel;
            // The stored template is wrapped in a new TemplateModel instead of being assigned
            // directly.
            Model.Template = new TemplateModel(templateModel);            

            if (isDedicated && !RequiresDedicatedThread && IsRunning)
            {
                LogToHistory(ResultState.Unknown, string.Format("{0} {1}", Resources.TEMPLATE_THREAD_SCAN_NO_LONGER_REQ, Resources.SHUTTING_DOWN));
                SignalStop(null);
                return;
            }
            if(isSubscription && !RequiresSubscriptionThread && IsRunning)
            {
                LogToHistory(ResultState.Unknown, string.Format("{0} {1}", Resources.TEMPLATE_THREAD_SUBSCRIPTION_NO_LONGER_REQ, Resources.SHUTTING_DOWN));
                SignalStop(null);
                return;
            }
            // Check if the host is still assigned to the template
            if (!HostsObject.Instance.IsAssignedToTemplate(Host, Template))
            {
                if (IsRunning)
                {
                    LogToHistory(ResultState.Unknown, string.Format("{0} {1}", Resources.HOST_TEMPLATE_UNASSIGNED, Resources.SHUTTING_DOWN));
                    SignalStop(null);
                }
                return;
            }
            // Check if enabled
            if (!Host.ExecutionEnabledModel.Enabled)
            {
                if (IsRunning)
                {
                    LogToHistory(ResultState.Unknown, string.Format("{0} {1}", Resources.HOST_DISABLED, Resources.SHUTTING_DOWN));
                    SignalStop(null);
                }
                return;
            }
            if (!Template.ExecutionEnabledModel.Enabled)
            {
                if (IsRunning)
                {
                    LogToHistory(ResultState.Unknown, string.Format("{0} {1}", Resources.TEMPLATE_DISABLED, Resources.SHUTTING_DOWN));
                    SignalStop(null);
                }
                return;
            }
            // Schedule and exclusion checks apply only to a running monitor. A stopped one goes on
            // to Initialize, which may start it.
            if (IsRunning)
            {
                switch (PendingDedicatedThreadExecution(now))
                {
                    case MonitorThreadStates.SHUTDOWN_PER_EXCLUSION:
                        LogToHistory(ResultState.Unknown, string.Format("{0} {1}", Resources.TEMPLATE_EXCLUSION_PERIOD_DETECTED, Resources.SHUTTING_DOWN));
                        SignalStop(null);
                        return;
                    case MonitorThreadStates.SHUTDOWN_PER_HOST_EXCLUSION:
                        LogToHistory(ResultState.Unknown, string.Format("{0} {1}", Resources.TEMPLATE_EXCLUSION_PERIOD_DETECTED, Resources.SHUTTING_DOWN));
                        SignalStop(null);
                        return;
                    case MonitorThreadStates.SHUTDOWN_PER_SCHEDULE:
                        LogToHistory(ResultState.Unknown, String.Format("{0} {1}", Resources.TEMPLATE_DEDICATED_THREAD_NOT_LONGER_REQ, Resources.SHUTTING_DOWN));
                        SignalStop(null);
                        return;
                }                
            }
            // A stop may already have been signalled elsewhere, so initialization is skipped to
            // avoid restarting a monitor that is shutting down.
            if (Canceled) { return; }
            Initialize(true);
            AutoClearAlert(now);
        }
        public bool SignaledToStop { get { return Canceled; } }
        /// <summary>
        /// IsRunning is checked again inside the task because the task runs later. One of the
        /// thread methods may have set it by then.
        /// </summary>
        public void Start()
        {            
            if(!IsRunning)
            {                
                Task.Run(async () =>
                {
                    if(IsRunning)
                    {
                        return;
                    }
                    try
                    {
                        LogToHistory(Level.Info, Resources.STARTING);
                        // A subscription thread takes priority. The dedicated loop runs only when
                        // no subscription is required.
                        if (RequiresSubscriptionThread)
                        {                            
                            Log(Level.Verbose, Resources.TEMPLATE_STARTING_SUBSCRIPTION_THREAD);
                            // The template is replaced with a new TemplateModel built from the
                            // current one before the subscription thread starts.
                            Model.Template = new TemplateModel(Model.Template);
                            await SubscriptionThread();
                            return;
                        }
                        Log(Level.Verbose, Resources.TEMPLATE_STARTING_THREAD);                        
                        await DedicatedThread();
                    }
                    catch (Exception ex)
                    {
                        // Exceptions escaping either thread method are logged as Fatal and go no
                        // further.
                        Log(Level.Fatal, ex.Message);
                    }
                });
                
            }
        }
        /// <summary>
        /// Returns null when ExecuteExAsync throws. In that case the failure is logged with its
        /// stack trace and the monitor is handed to ManagerObject.Complete.
        /// </summary>
        public async Task<SResultModel> ExecuteAsync()
        {
            SResultModel srm = null;
            try
            {                
                srm = await ExecuteExAsync(null);
            }
            catch (Exception ex)
            {
                Log(Level.Fatal, string.Format("{0}\r\n{1}", ex.Message, ex.StackTrace));
                ManagerObject.Instance.Complete(this);
            }
            return srm;
        }
        /// <summary>
        /// Does the same as the overload above, but passes the argument on and returns no result.
        /// </summary>
        public async Task ExecuteAsync(object o)
        {
            try
            {
                await ExecuteExAsync(o);
            }
            catch(Exception ex)
            {
                Log(Level.Fatal, string.Format("{0}\r\n{1}", ex.Message, ex.StackTrace));
                ManagerObject.Instance.Complete(this);
            }
        }
        /// <summary>
        /// The base version throws. Through ExecuteAsync, that exception is logged and the monitor
        /// is completed.
        /// </summary>
        protected virtual Task<SResultModel> ExecuteExAsync(object o = null)
        {
            throw new NotSupportedException();
        }
        /// <summary>
        /// An ErrorScheduleId of zero means there is no error schedule, so the normal schedule is
        /// used. Otherwise Cancelled, Unknown, Ok and Paused use the normal schedule, and every
        /// other state, Errored for example, uses the error schedule.
        /// </summary>
        public ScheduleModel GetCurrentScheduleModel()
        {
            if (Template.SchedulesModel.ErrorScheduleId == 0) { return SchedulesObject.Instance.dat.GetItem(Template.SchedulesModel.ScheduleId); }
            var state = GetMonitorState();
            switch (state)
            {
                case ResultState.Cancelled:
                case ResultState.Unknown:
                case ResultState.Ok:
                case ResultState.Paused:
                    return SchedulesObject.Instance.dat.GetItem(Template.SchedulesModel.ScheduleId);
                default:
                    return SchedulesObject.Instance.dat.GetItem(Template.SchedulesModel.ErrorScheduleId);

            }
        }
        protected ResultState GetMonitorState()
        {
            return State.MonitorState;            
        }
        protected DateTime? GetNextTimeToExecute()
        {
            return State.NextTimeToExecute;
        }
        /// <summary>
        /// Does nothing without a TypeModel or when Scan is false, and does nothing when no
        /// schedule is found. With controlThread false, only intervalTicks can change. With true,
        /// the monitor is also started or stopped to match the schedule.
        /// </summary>
        protected void SetIntervalTicks(bool controlThread)
        {
            if (Template.TypeModel == null) { return; }
            if (!Scan) { return; }
            var schedule = GetCurrentScheduleModel();
            if (schedule != null)
            {
                // Set new interval
                if (schedule.Type == ScheduleTypes.Fixed)
                {
                    // Only an EveryXSeconds fixed schedule keeps a dedicated thread. Any other
                    // frequency, or any non-fixed schedule type, stops a running monitor when
                    // controlThread is set.
                    if (schedule.FixedModel.FrequencyType == FrequencyTypes.EveryXSeconds)
                    {
                        intervalTicks = schedule.FixedModel.EveryXSeconds * TimeSpan.TicksPerSecond;
                        if (controlThread)
                        {
                            if (!IsRunning)
                            {
                                Start();
                            }
                        }
                        
                    }
                    else
                    {
                        if (controlThread)
                        {
                            if (IsRunning)
                            {
                                SignalStop(null);
                            }
                        }
                    }
                    
                }
                else
                {
                    if (controlThread)
                    {
                        if (IsRunning)
                        {
                            SignalStop(null);
                        }
                    }
                }
            }
        }
        public long IntervalTicks { get { return intervalTicks; } }
        /// <summary>
        /// Announces a running Ok status and fires start actions, then loops until cancelled. A
        /// normal exit or a TaskCanceledException stops the monitor with the last saved result. Any
        /// other exception goes through the exception path instead.
        /// </summary>
        async Task DedicatedThread()
        {
            try
            {
                IsRunning = true;
                IsCalledFromSelf = true;
                MonitorsObject.Instance.OnRunningStateUpdated(Host.Id, Template.Id, new MonitorStatusModel(true, ResultState.Ok, Resources.STARTED, State.LastTimeExecuted, State.NextTimeToExecute));
                await FireActions(Template.OnStartActionIdsModel, CreateStartActionData());
                
                DateTime threadStartTicks = DateTime.Now;        

                while (!Canceled)
                {
                    // startTime is set before each run because SaveStateWithoutHistory records it
                    // and uses it to calculate the next time.
                    startTime = threadStartTicks;
                    await ExecuteAsync(null);
                    // The time SleepAsync returns becomes the start time of the next pass. The
                    // cancellation token lets a stop signal end the wait.
                    threadStartTicks = await ThreadHelper.SleepAsync(threadStartTicks, intervalTicks, cts.Token);
                }
                await OnSubscriptionThreadStopped(State.SResultModel.ResultModel);
            }
            catch (TaskCanceledException)
            {
                await OnSubscriptionThreadStopped(State.SResultModel.ResultModel);
                return;
            }
            catch (Exception ex)
            {
                await OnSubscriptionThreadStopped(ex);
                return;
            }
            finally
            {
                IsCalledFromSelf = false;
            }
        }
        /// <summary>
        /// The base InitializeSubscriptionThread throws NotSupportedException. That lands in the
        /// general catch and shuts the monitor down with an error. A TaskCanceledException only
        /// clears IsRunning, with no status update and no call to Complete.
        /// </summary>
        async Task SubscriptionThread()
        {            
            try
            {          
                IsRunning = true;
                await FireActions(Template.OnStartActionIdsModel, CreateStartActionData());                
                await InitializeSubscriptionThread();                
            }
            catch(TaskCanceledException)
            {
                IsRunning = false;
            }
            catch(Exception ex)
            {
                await OnSubscriptionThreadStopped(ex);
            }
        }
        /// <summary>
        /// Publishes a not-running status built from the saved state, then hands the monitor to
        /// ManagerObject.Complete. It is the last step of both stop paths.
        /// </summary>
        protected void OnRealTimeMonitorShutdown()
        {
            MonitorsObject.Instance.OnRunningStateUpdated(Host.Id, Template.Id, new MonitorStatusModel(false, State.SResultModel, State.LastTimeExecuted, State.NextTimeToExecute));
            ManagerObject.Instance.Complete(this);
        }
        protected virtual Task InitializeSubscriptionThread()
        {
            throw new NotSupportedException();
        }
        /// <summary>
        /// Stamps the start and end time with the current time and saves the result without moving
        /// the next execution time.
        /// </summary>
        protected void OnSubscriptionThreadStarted(BaseResultModel rm)
        {
            rm.Message = Resources.STARTED;
            rm.EndTime = rm.StartTime = DateTime.Now;
            var srm = new SResultModel(rm);
            SaveState(srm, false);            
            NotifyClientsStateUpdated();            
        }
        /// <summary>
        /// Any state other than Errored is rewritten to Unknown with a STOPPED message, so a last
        /// error stays visible after shutdown. The rm object is changed in place.
        /// </summary>
        protected async Task OnSubscriptionThreadStopped(BaseResultModel rm)
        {
            IsRunning = false;
            if (rm.State != ResultState.Errored)
            {
                rm.Message = Resources.STOPPED;
                rm.State = ResultState.Unknown;
            }
            var srm = new SResultModel(rm);
            // Items of a non-empty collection are rewritten one by one on the same rule, and
            // SetState is then called on the collection.
            if (srm.ResultModel is IResultModelCollection rmc)
            {
                if (rmc.Count > 0)
                {
                    foreach (var model in rmc.ResultItems)
                    {
                        if (model.State != ResultState.Errored)
                        {
                            model.Message = Resources.STOPPED;
                            model.State = ResultState.Unknown;
                        }
                    }
                    rmc.SetState();
                }
            }
            // The order is: save the state, fire the complete actions, then shut down. This way
            // the actions run before the monitor is handed back.
            SaveState(srm, false);
            await FireActions(Template.OnCompleteActionIdsModel, CreateCompleteActionData(srm));
            OnRealTimeMonitorShutdown();
        }
        /// <summary>
        /// HandleExceptionAsync saves an errored state and may fire error actions. Complete actions
        /// run only when it returns a result.
        /// </summary>
        protected async Task OnSubscriptionThreadStopped(Exception ex)
        {
            IsRunning = false;
            SResultModel srm = await HandleExceptionAsync(ex);
            LogToHistory(Level.Verbose, Resources.STOPPED);
            if (srm != null)
            {
                await FireActions(Template.OnCompleteActionIdsModel, CreateCompleteActionData(srm));
            }
            OnRealTimeMonitorShutdown();
        }
        /// <summary>
        /// Nothing is saved for a new template. When irm is given, it is written to history while
        /// rm is the result stored in State.
        /// </summary>
        protected void SaveState(SResultModel rm, bool setNextTime = false, SResultModel irm = null)
        {
            if (Template.IsNew) { return; }
            var result = irm ?? rm;
            LogToHistory(result, false);
            SaveStateWithoutHistory(rm, setNextTime);
        }
        /// <summary>
        /// Without setNextTime the stored next time is kept. With it, CalculateNextTime picks the
        /// next time from the result state and startTime. The result is also written to the history
        /// file system and sent to clients, and audited if the template audits.
        /// </summary>
        protected void SaveStateWithoutHistory(SResultModel srm, bool setNextTime)
        {
            if (Template.IsNew) { return; }
            var nextTime = State.NextTimeToExecute;
            if (setNextTime) 
            {
                nextTime = ManagerObject.Instance.CalculateNextTime(State, Template, srm.ResultModel.State, startTime, ref intervalTicks);; 
            }
            State.Save(startTime, nextTime, srm);
            if (setNextTime)
            {
                NotifyClients(HistoryFileSystem.SaveToHistory(Model, nextTime, this));
                if (Template.IsAudit)
                {
                    Audit(srm);
                }
            }
        }
        /// <summary>
        /// Sends callers of the base two-argument SaveState down the same path, with no separate
        /// history result.
        /// </summary>
        protected override void SaveState(SResultModel srm, bool updateNextTime) { SaveState(srm, updateNextTime, null); }
        /// <summary>
        /// Each collection item is logged, appended to history and announced on its own, and the
        /// method then returns early. A single result is labelled by file name, key, or caption
        /// depending on its type. The finally block still raises the host state update unless
        /// isLogMessage is set.
        /// </summary>
        public void LogToHistory(SResultModel resultModel, bool isLogMessage = false)
        {            
            try
            {
                var historyFileSystem = HistoryFileSystem.CreateInstance(Model, this);
                if (resultModel.ResultModel is IResultModelCollection rmc)
                {
                    foreach (var model in rmc.ResultItems)
                    {
                        Log(MonitorStatesHelper.MapToLevel(model.State), string.Format("{0} - {1}", (model.ResultModel as BaseItemResultModel)?.Caption, model.ResultModel.DisplayMessage));
                        historyFileSystem.Append(model);
                        MonitorsObject.Instance.OnHistoryAppended(Host.Id, Template.Id, model);
                    }
                    return;
                }
                if(resultModel.ResultModel is BaseFileResultModel fileResultModel)
                {
                    // Results with no file name are labelled by their key instead.
                    if (string.IsNullOrEmpty(fileResultModel.FileName))
                    {
                        Log(MonitorStatesHelper.MapToLevel(resultModel.State), string.Format("{0} - {1}", fileResultModel.Key, fileResultModel.DisplayMessage));
                    }
                    else
                    {
                        Log(MonitorStatesHelper.MapToLevel(resultModel.State), string.Format("{0} - {1}", fileResultModel.FileName, fileResultModel.DisplayMessage));
                    }
                    historyFileSystem.Append(resultModel);
                    MonitorsObject.Instance.OnHistoryAppended(Host.Id, Template.Id, resultModel);                    
                }
                else if (resultModel.ResultModel is BaseKeyResultModel keyResultModel)
                {
                    Log(MonitorStatesHelper.MapToLevel(resultModel.State), string.Format("{0} - {1}", keyResultModel.Caption, keyResultModel.DisplayMessage));
                    historyFileSystem.Append(resultModel);
                    MonitorsObject.Instance.OnHistoryAppended(Host.Id, Template.Id, resultModel);
                }
                else
                {
                    Log(MonitorStatesHelper.MapToLevel(resultModel.State), resultModel.DisplayMessage);                    
                    historyFileSystem.Append(resultModel);
                    MonitorsObject.Instance.OnHistoryAppended(Host.Id, Template.Id, resultModel);
                }                
            }
            finally
            {
                // This runs even if appending throws. There is no catch, so the exception still
                // reaches the caller.
                if (!isLogMessage)
                {
                    HostsObject.Instance.OnStateUpdated(Host.Id);
                }
            }           
        }
        /// <summary>
        /// Runs only when AutoClear is on and the monitor state is above Paused in the ResultState
        /// ordering. For collections, each current item is matched by key and file name to the item
        /// in the first triggered result. That item's start time is then used as the trigger time.
        /// </summary>
        public void AutoClearAlert(DateTime dt)
        {
            if (!Template.ActionRulesModel.AutoClear) { return; }
            if (GetMonitorState() <= ResultState.Paused) { return; }
            var lastSrm = State.SResultModel;
            if (lastSrm == null) { return; }
            if (lastSrm.ResultModel == null) { return; }
            if(lastSrm.ResultModel is IResultModelCollection rm)
            {                
                foreach(var result in rm.ResultItems)
                {
                    var firstTriggered = State.FirstTriggeredResultModel;
                    if (firstTriggered == null) { continue; }
                    
                    if(firstTriggered.ResultModel is IResultModelCollection rm2)
                    {
                        var trigger = rm2.Get((result.ResultModel as BaseItemResultModel)?.Key, (result.ResultModel as BaseItemResultModel)?.FileName);
                        if (trigger != null)
                        {
                            AutoClearAlert(result.ResultModel, dt, trigger.StartTime);
                        }
                    }
                    
                }
            }
            else
            {
                var firstTriggered = State.FirstTriggeredResultModel;
                if (firstTriggered == null) { return; }
                AutoClearAlert(dt, firstTriggered.StartTime);
            }
        }
        /// <summary>
        /// Interval is compared with a tick difference, so it is in ticks. For example, 5 minutes
        /// is 3,000,000,000 ticks, and an alert first triggered at 10:00 clears on a refresh at
        /// 10:05 or later.
        /// </summary>
        void AutoClearAlert(BaseResultModel rm, DateTime dt, DateTime triggerTime)
        {
            if (dt.Ticks - triggerTime.Ticks >= Template.ActionRulesModel.Interval)
            {
                string key = null;
                string fileName = null;
                // Key and file name are taken from whichever of the two result types rm matches.
                // Either one may stay null.
                if (rm is BaseKeyResultModel brm) { key = brm.Key; }
                if (rm is BaseFileResultModel frm) { fileName = frm.FileName; }
                // The state lock must be held while clearing. A failed lock throws instead of
                // clearing without it, and the finally block releases the lock even if clearing
                // throws.
                if(!State.Lock()) { throw new Exception(Resources.CLEAR_STATE_ERROR_LOCK); }
                try
                {
                    MonitorsObject.Instance.AutoClearItemAlert(this, key, fileName, triggerTime);
                }
                finally 
                { 
                    State.UnLock(); 
                }                                
            }
        }
        /// <summary>
        /// Does the same as the overload above for a result that is not a collection. The whole
        /// monitor alert is cleared rather than one item.
        /// </summary>
        void AutoClearAlert(DateTime dt, DateTime triggerTime)
        {
            if (dt.Ticks - triggerTime.Ticks >= Template.ActionRulesModel.Interval)
            {
                if (!State.Lock()) { throw new Exception(Resources.CLEAR_STATE_ERROR_LOCK); }
                try
                {
                    MonitorsObject.Instance.AutoClearAlert(this, triggerTime);
                }
                finally
                {
                    State.UnLock();
                }
            }
        }
        protected override void NotifyClients(SResultModel result)
        {
            // Collection items are sent as an array so clients receive each item rather than the
            // wrapper.
            var rm = result.ResultModel as IResultModelCollection;
            if (rm != null)
            {
                if (rm.ResultItems.Length > 0)
                {
                    MonitorsObject.Instance.OnHistoryAppended(Host.Id, Template.Id, rm.ResultItems);
                }
                else
                {
                    MonitorsObject.Instance.OnHistoryAppended(Host.Id, Template.Id, result); // Empty collection, just add it to notify with no items.
                }                
            }
            else
            {
                MonitorsObject.Instance.OnHistoryAppended(Host.Id, Template.Id, result);
            }            
        }
        
        public override void NotifyClientsStateUpdated()
        {
            // The running flag comes from MonitorsObject rather than from this instance's
            // IsRunning.
            bool isRunning = MonitorsObject.Instance.IsRunning(Host, Template);
            MonitorsObject.Instance.OnRunningStateUpdated(Host.Id, Template.Id, new MonitorStatusModel(isRunning, State.SResultModel, State.LastTimeExecuted, State.NextTimeToExecute));
        }
        /// <summary>
        /// Returns true only when a new scope was created, and false when the existing scope is
        /// reused.
        /// </summary>
        protected bool ConnectToManagementScope()
        {
            
            // Under Mono there is no WMI to connect to: the scope only names the host, and the
            // helpers read this machine from it.
            if (ManagementScope == null || (WmiUtil.IsAvailable && !ManagementScope.IsConnected))
            {
                // On a failed connect the scope is cleared before rethrowing, so the next call
                // builds a fresh one.
                ManagementScope = WmiHelper.GetManagementScope(Host);
                try
                {
                    if (WmiUtil.IsAvailable) ManagementScope.Connect();
                    return true;
                }
                catch (Exception)
                {
                    ManagementScope = null;
                    throw;
                }
            }
            return false;
        }
        /// <summary>
        /// Clearing the scope makes the next ConnectToManagementScope build and connect a new one.
        /// An access error always clears it. Other errors clear it only when the CheckConnection
        /// extension reports false.
        /// </summary>
        protected void CheckManagementScope(Exception ex)
        {
            if(ex is UnauthorizedAccessException)
            {
                ManagementScope = null;
                return;
            }
            if(!ex.CheckConnection())
            {
                ManagementScope = null;
            }
        }
        /// <summary>
        /// Each factory pairs an ExecutableState with the model and, apart from this one, the
        /// result. Subclasses can override them to attach their own data.
        /// </summary>
        protected virtual MonitorActionData CreateStartActionData()
        {
            return new MonitorActionData(ExecutableState.Started, Model);
        }
        protected virtual MonitorActionData CreateCompleteActionData(SResultModel result)
        {
            return new MonitorActionData(ExecutableState.Completed, Model, result);
        }
        protected virtual MonitorActionData CreateErrorActionData(SResultModel result)
        {
            return new MonitorActionData(ExecutableState.Errored, Model, result);
        }
        protected virtual MonitorActionData CreateTriggerActionData(SResultModel result)
        {
            return new MonitorActionData(ExecutableState.Triggered, Model, result);
        }
        protected virtual MonitorActionData CreateCriticalActionData(SResultModel result)
        {
            return new MonitorActionData(ExecutableState.CriticalTriggered, Model, result);
        }
        protected virtual MonitorActionData CreateRecoveredActionData(SResultModel result)
        {
            return new MonitorActionData(ExecutableState.Recovered, Model, result);
        }
        protected virtual MonitorActionData CreateIdleActionData(SResultModel result)
        {
            return new MonitorActionData(ExecutableState.Idle, Model, result);
        }

        /// <summary>
        /// Logs the outer exception in debug mode, then unwraps to the innermost exception and
        /// records that one as an Errored result. The state is saved whether or not actions fire.
        /// The result is always returned, never null, in this base version.
        /// </summary>
        protected virtual async Task<SResultModel> HandleExceptionAsync(Exception ex)
        {
            if (Logger.Instance.LogDebug)
            {
                Log(Level.Fatal, string.Format("{0}\r\nStacktrace:\r\n{1}", ex.Message, ex.StackTrace));
            }
            while (ex.InnerException != null)
            {
                ex = ex.InnerException;
            }
            if (Logger.Instance.LogDebug)
            {
                Log(Level.Fatal, string.Format("Inner Exception: {0}\r\nStacktrace:\r\n{1}", ex.Message, ex.StackTrace));
            }
            else
            {
                Log(Level.Fatal, ex.Message);
            }
            var result = new SResultModel { State = ResultState.Errored, Exception = ex };
            // FirstTriggeredResultModel is set before ShouldTrigger is consulted below.
            State.FirstTriggeredResultModel = result;
            bool shouldFireAction = false;
            // Actions fire when duplicate suppression is off, or when ShouldTrigger allows this
            // result.
            if(!Template.ActionRulesModel.SuppressDuplicateTriggers || State.ShouldTrigger(result))
            {
                shouldFireAction = true;
            }
            
            SaveState(result, false);            
            if(shouldFireAction)
            {
                LogToHistory(ResultState.Fired, string.Format("{0}, {1}={2}", Resources.ACTIONS_FIRING, Resources.STATE, result.State), false);
                await FireActions(Template.OnErrorActionIdsModel, CreateErrorActionData(result));
            }
            else
            {
                LogToHistory(ResultState.Fired, string.Format("{0}, {1}={2}", Resources.ACTION_SUPRESSING_DUPLICATE, Resources.STATE, result.State), false);
            }
            
           
            return result;
        }
        protected async Task FireTriggerActions(SResultModel resultModel)
        {
            await FireActions(Template.OnTriggerActionIdsModel, CreateTriggerActionData(resultModel));
        }
        public async Task FireRecoveredActions(SResultModel resultModel)
        {
            await FireActions(Template.OnRecoverActionIdsModel, CreateRecoveredActionData(resultModel));
        }
        public async Task FireTriggerRecoveredActions(SResultModel resultModel)
        {
            await FireActions(Template.OnTriggerRecoverActionIdsModel, CreateRecoveredActionData(resultModel));
        }
        /// <summary>
        /// Without inventory data, the last connection is shown as never.
        /// </summary>
        public async Task FireIdleActions(HostInventoryModel hostInventoryModel)
        {          
            string lastTime;
            if (hostInventoryModel != null)
            {
                lastTime = hostInventoryModel.LastConnection.Value.ToString();
            }
            else
            {
                lastTime = Resources.NEVER;
            }                

            var message = Resources.ERROR_PUSH_IDLE + "  " + Resources.HOST_INVENTORY_LAST_CONNECTED + ": " + lastTime;
            var result = new SResultModel { State = ResultState.Idle, StartTime = StartTime, EndTime = StartTime, TriggerMessage = message };
            // A suppressed duplicate returns before any state is saved or actions fire. It leaves
            // only a history entry.
            if (Template.ActionRulesModel.SuppressDuplicateTriggers && !State.ShouldTrigger(result))
            {
                LogToHistory(ResultState.Fired, string.Format("{0}, {1}={2}", Resources.ACTION_SUPRESSING_DUPLICATE, Resources.STATE, ResultState.Idle), false);
                return;
            }
            State.FirstTriggeredResultModel = result;
            SaveState(result, false);
            await FireActions(Template.OnIdleActionIdsModel, CreateIdleActionData(result));
            MonitorsObject.Instance.OnRunningStateUpdated(Host.Id, Template.Id, new MonitorStatusModel(false, State.SResultModel, State.LastTimeExecuted, State.NextTimeToExecute));
        }
        /// <summary>
        /// Clears the first triggered result so later alerts count as new. It then saves an Ok
        /// result and fires the recover actions.
        /// </summary>
        public async Task FireIdleRecoveredActions()
        {
            string message = Resources.PUSH_IDLE_RECOVERED;
            var result = new SResultModel { Message = message, State = ResultState.Ok, StartTime = StartTime, EndTime = StartTime };
            State.FirstTriggeredResultModel = null;             
            SaveState(result, false);
            await FireRecoveredActions(result);
            MonitorsObject.Instance.OnRunningStateUpdated(Host.Id, Template.Id, new MonitorStatusModel(false, State.SResultModel, State.LastTimeExecuted, State.NextTimeToExecute));
        }
        /// <summary>
        /// Allowed when there is no hierarchy or no parent groups. Otherwise it is allowed if any
        /// single parent permits trigger actions, and refused only when none does.
        /// </summary>
        public bool QueryFireErrorActionsHierarchyRules()
        {
            var monitorHierarchyModel = MonitorHierarchysObject.Instance.Get(Model);
            if (monitorHierarchyModel == null) { return true; }
            if (monitorHierarchyModel.GroupAssignmentsModel.Ids.Count == 0) { return true; }
            foreach (var parentId in monitorHierarchyModel.GroupAssignmentsModel.Ids)
            {
                if (MonitorHierarchysObject.Instance.QueryFireTriggerActions(parentId)) { return true; }
            }
            return false;
        }
        /// <summary>
        /// True only for an Errored state with OnlyFireWhenSiblingsAreOK set, and only when the
        /// host's overall status is also Errored.
        /// </summary>
        public bool TriggerSiblingErrorActions(ResultState state)
        {
            if (state != ResultState.Errored) { return false; }
            if (!Template.ActionRulesModel.OnlyFireWhenSiblingsAreOK) { return false; }
            return HostsObject.Instance.GetHostStatus(Host.Id).State == ResultState.Errored;
        }
        /// <summary>
        /// Records the audit row and its file of metadata and data tables. Any failure is logged
        /// rather than rethrown, so auditing never interrupts state saving.
        /// </summary>
        protected void Audit(SResultModel srm)
        {
            try
            {
                var auditTable = AuditTableFactory.Create(DataProvidersObject.Instance.dat.PrimaryModel, this, cts.Token);
                // A command sender's session user is used when present. Otherwise the process user
                // is used.
                var user = Sender != null ? Sender.Session.UserName : Environment.UserName;
                
                // An item with an assignee starts as Pending. Without one it is recorded as
                // already Resolved.
                var state = string.IsNullOrEmpty(Template.AssignedTo) ? AuditStateTypes.Resolved : AuditStateTypes.Pending;
                DateTime? dateDue = null;
                if(Template.IsDueDaysEnabled)
                {
                    var now = DateTime.Now;
                    // The due date counts from midnight today. A run at 14:30 with DueDays 3 is
                    // due at midnight three days later.
                    var date = new DateTime(now.Year, now.Month, now.Day); 
                    dateDue = date.AddDays(Template.DueDays);
                }
                var item = new AuditItemModel
                {
                    ObjectType = AuditExecutableTypes.Monitor,
                    ExecutableId = Template.Id,
                    HostId = Host.Id,
                    Name = Model.Name,                    
                    ExecutedBy = user,
                    CreatedBy = user,
                    UpdatedBy = user,
                    ResultState = srm.State,
                    Message = srm.DisplayMessage,
                    StartTime = srm.StartTime,
                    EndTime = srm.EndTime,
                    AuditState = state,                    
                    AssignedTo = Template.AssignedTo,
                    DateDue = dateDue
                };
                auditTable.Create(item);
                var actionData = CreateCompleteActionData(srm);
                var dictionary = actionData.MetaData;
                actionData.GetDataTables(false);
                var fileModel = new AuditFileModel();
                foreach(KeyValuePair<string, object> m in dictionary)
                {
                    // Each metadata entry is stored as a string column holding the original value.
                    if (fileModel.MetaData == null) { fileModel.MetaData = new List<Data.DataColumnValue>(); }
                    fileModel.MetaData.Add(new Data.DataColumnValue(m.Key, Data.DataTableDataTypes.String) { Value = m.Value });                   
                }
                foreach (var dt in actionData.GetAuditDataTables(false))
                {
                    if (fileModel.DataTables == null) { fileModel.DataTables = new List<Data.DataTableEx>(); }
                    fileModel.DataTables.Add(dt);                    
                }
                AuditsObject.Instance.SeriializeOut(item, fileModel);
            }
            catch (Exception ex)
            {
                Log(ex);
            }
        }
        /// <summary>
        /// The base log always receives the message. Empty messages stop there, and others are also
        /// sent to any command sender as progress and to the server log event.
        /// </summary>
        public override void Log(Level level, string message)
        {
            base.Log(level, message);
            if (string.IsNullOrEmpty(message)) { return; }            
            if (Sender != null)
            {
                MonitorsObject.Instance.FireCommandProgress(Sender, level, message, 0);
            }
            MonitorsObject.Instance.OnServerLogAppended(Host.Id, Template.Id, (byte)level, message);
        }        
        /// <summary>
        /// Shows the host and template joined by a slash.
        /// </summary>
        public override string ToString()
        {
            return string.Format("{0}/{1}", Host, Template);
        }
    }
}
