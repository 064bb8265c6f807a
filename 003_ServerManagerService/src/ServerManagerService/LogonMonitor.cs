/*
 * Watches the Windows Security event log for logon, logoff and Kerberos events and turns matching
 * ones into monitor results and triggered actions. It runs in one of two modes. In real-time mode,
 * InitializeSubscriptionThread builds the user lists and then loops on a WMI event watcher,
 * passing each new Security log record to ProcessEntry. In polling mode, ExecuteWithResult
 * downloads entries newer than the last saved ones and feeds each new one to the same ProcessEntry
 * path. ProcessEntry dispatches on event ID, then applies the logon-type, user include/exclude and
 * configured filter checks before building a result keyed by domain and user. The result then
 * fires actions and is saved to the shared typeState, whose lock guards the user lists and saved
 * results.
 */
using ServerManagerLibrary;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Management;
using System.Threading.Tasks;
using XPlatformServer;
using XPlatformShared;

namespace ServerManagerService
{
    public class LogonMonitor : BaseEventLogDownloadMonitor
    {
        /// <summary>
        /// Configuration for this monitor; it is reloaded from Template.TypeModel by both
        /// Initialize overloads.
        /// </summary>
        private ServerManagerLibrary.LogonMonitorModel typeModel;
        /// <summary>
        /// State object shared by both modes; its lock serializes downloads, list rebuilds and
        /// result saving.
        /// </summary>
        private readonly LogonMonitorStateDat typeState;
        /// <summary>
        /// Shared across every user check for the monitor's lifetime and handed to
        /// DirectoryServicesHelper.IsADUserValid each time.
        /// </summary>
        private readonly Dictionary<string, bool> userHash = new Dictionary<string, bool>();
        private ManagementEventWatcher watcher;
        /// <summary>
        /// Set on the first loop pass of the subscription thread, so the start notification is sent
        /// only once.
        /// </summary>
        private bool initialized;
        /// <summary>
        /// Lowercased user names; IncludeUser lowercases the incoming name before comparing against
        /// these.
        /// </summary>
        private List<string> IncludeUsers;
        private List<string> ExcludeUsers;
        /// <summary>
        /// Filter executers built from typeModel.FilterIds; IsMatch treats null or empty as "no
        /// filtering".
        /// </summary>
        private List<FilterExecuter<CBEventLogEntry>> fes;
        /// <summary>
        /// Set only when the real-time subscription starts. It decides whether IncludeUser and
        /// ProcessLogonEvent take the state lock themselves, because on the polling path
        /// ExecuteWithResult already holds it for the whole download.
        /// </summary>
        private bool isRealTime;
        /// <summary>
        /// Polling builds the user lists and filters once, on the first ExecuteWithResult call.
        /// </summary>
        private bool isPollingInitialized;

        public LogonMonitor(ServerManagerLibrary.HostModel hostModel, ServerManagerLibrary.TemplateModel template, DateTime startDateTime, ISenderLogger observer)
            : base(hostModel, template, startDateTime, observer)
        {
            // The base class supplies State; the cast assumes it was created as a
            // LogonMonitorStateDat.
            typeState = (LogonMonitorStateDat)State;
            // This overload only loads typeModel; the user lists and filter executers are built
            // later by the parameterless Initialize.
            Initialize(false);
        }

        ~LogonMonitor() { }

        protected override void Initialize(bool controlThread)
        {
            typeModel = (ServerManagerLibrary.LogonMonitorModel)Template.TypeModel;
        }

        public override bool RequiresManagementScope => true;

        public override ResultTypes ResultType => ResultTypes.Logon;

        /// <summary>
        /// Only a Resolved state counts as recovered; every other state returns false.
        /// </summary>
        protected override bool ProcessRecovery(ResultState state)
        {
            if (state == ResultState.Resolved) return true;
            return false;
        }

        public override void Refresh(DateTime now)
        {
            // Captured before base.Refresh so a change of template made by the refresh can be
            // detected.
            var existing = Model.Template;
            base.Refresh(now);
            if (cts.IsCancellationRequested) return;
            // A changed template rebuilds the user lists and filters in the background. The call
            // is not awaited, so Refresh returns before the rebuild finishes.
            if (!Model.Template.Equals(existing)) RefreshAsync().FireAndForget();
        }

        protected async override Task InitializeSubscriptionThread()
        {
            // Must be set before RefreshAsync and the loop start, so that event processing from
            // here on locks typeState itself.
            isRealTime = true;
            await RefreshAsync();
            await EventSubscriptionThread();
        }

        private async Task OnRealTimeMonitorStarted()
        {
            // Waits on the state lock with the cancellation token, so stopping the monitor ends
            // the wait with an exception instead of blocking.
            await typeState.LockAsync(cts.Token);
            try
            {
                var curentState = typeState.MonitorState;
                var rm = new BaseKeyResultModel();
                var srm = new SResultModel(rm);
                // If the saved state was Resolved when real-time monitoring starts, a recovered
                // result is saved and the recovery actions are fired before the start is reported.
                if (curentState == ResultState.Resolved) // Recovered
                {
                    rm.Message = Resources.MONITOR_RECOVERED;
                    rm.EndTime = rm.StartTime = DateTime.Now;
                    SaveState(srm, false);
                    await FireActions(Template.OnRecoverActionIdsModel, CreateRecoveredActionData(srm));
                }
                OnSubscriptionThreadStarted(rm);
            }
            finally { typeState.UnLock(); }
        }

        private async Task OnRealTimeMonitorStopped()
        {
            // Waits for the lock with a 3000 limit and throws TimeoutException if it is not
            // granted, so the stop report cannot wait on the lock forever.
            if (!await typeState.LockAsync(3000))
                throw new TimeoutException();
            try
            {
                BaseKeyResultModel kr = new BaseKeyResultModel();
                await OnSubscriptionThreadStopped(kr);
            }
            finally
            {
                typeState.UnLock();
            }
        }

        /// <summary>
        /// Runs until Canceled. The inner catch logs the error (unless the loop is cancelling) and
        /// reports the stop along with the exception. The outer catch covers a failure of that
        /// report itself. The finally block always tears down the watcher and clears IsRunning.
        /// </summary>
        private async Task EventSubscriptionThread()
        {
            try
            {
                try
                {
                    CreateWatcher();
                    while (!Canceled)
                    {
                        // Returns null when the watcher's 10 second timeout passes with no event,
                        // so Canceled is rechecked at least that often.
                        var entry = WaitForNextEvent();
                        // Because a timeout also reaches here, the start notification is sent
                        // after the first event or the first timeout, whichever comes first.
                        if (!initialized)
                        {
                            initialized = true;
                            await OnRealTimeMonitorStarted();
                        }
                        if (entry != null)
                            await ProcessEntry(entry);
                    }
                    // Reached only on a normal, cancelled exit from the loop; exceptions take the
                    // catch path instead.
                    await OnRealTimeMonitorStopped();
                }
                catch (Exception e)
                {
                    if (!Canceled)
                        Log(e);
                    await OnSubscriptionThreadStopped(e);
                }
            }
            catch (Exception ex)
            {
                if (!Canceled)
                    Log(ex);
            }
            finally
            {
                // The field is cleared before Stop and Dispose, so nothing later in this class
                // reuses a watcher that is being shut down. A failure while stopping is logged and
                // does not stop IsRunning from being cleared.
                var oldWatcher = watcher;
                watcher = null;
                if (oldWatcher != null)
                {
                    try
                    {
                        oldWatcher.Stop();
                        oldWatcher.Dispose();
                    }
                    catch (Exception e)
                    {
                        Log(e);
                    }
                }
                IsRunning = false;
            }
        }

        private void CreateWatcher()
        {
            ConnectToManagementScope();

            // WQL subscription for new Win32_NTLogEvent instances in the Security log. "within 1"
            // sets a one-second polling interval for the creation events.
            var query = $"Select * from __InstanceCreationEvent within 1 Where TargetInstance ISA 'Win32_NTLogEvent' and TargetInstance.LogFile = '{I18NResources.EVENT_LOG_SECURITY}'";

            watcher = new ManagementEventWatcher(ManagementScope, new EventQuery(query));
            // A finite timeout makes WaitForNextEvent return periodically instead of blocking
            // indefinitely; see the Timedout handling in WaitForNextEvent.
            watcher.Options.Timeout = new TimeSpan(0, 0, 10);
        }

        public async override Task<SResultModel> ExecuteWithResult(object sender)
        {
            var result = new SResultModel(ResultTypes.LogonDownload) { StartTime = startTime };
            var typeResult = (LogonDownloadMonitorResultModel)result.ResultModel;
            typeResult.Key = I18NResources.EVENT_LOG_SECURITY;
            // A lock that is not granted is treated as another run already in progress and fails
            // this execution. The lock stays held for the whole download, including every
            // ProcessLogonEvent call made from it.
            if (!await typeState.LockAsync())
                throw new Exception(Resources.ALREADY_RUNNING);
            try
            {
                if (!isPollingInitialized)
                {
                    Initialize();
                    isPollingInitialized = true;
                }
                // DownloadLog records its own failures on typeResult.Exception, so the result is
                // returned even when the download failed.
                await DownloadLog(typeResult);
                Log(Level.INFO, result.Message);
            }
            finally { typeState.UnLock(); }
            return result;
        }

        /// <summary>
        /// Resumes from the newest saved entry and walks the log newest-first. It stops early when
        /// the first entry in range is the saved newest one, skips any entry already in the saved
        /// list, and sends the rest through ProcessEntry. Errors and cancellation are stored on
        /// itemRM rather than thrown.
        /// </summary>
        private async Task DownloadLog(LogonDownloadMonitorResultModel itemRM)
        {
            // Reset here and read back after InitializeEntryIteration as the number of entries
            // downloaded.
            sortedCount = 0;
            try
            {
                Log(Level.INFO, Resources.DOWNLOADING);
                List<CBEventLogEntry> lastEntries = null;
                if (typeState.SResultModel.ResultModel is LogonDownloadMonitorResultModel srm)
                    lastEntries = srm.LastEntries;
                // A copy is kept on the new result so its latest-entry list continues from the
                // saved one.
                if (lastEntries != null)
                    itemRM.LastEntries = lastEntries.ToList();
                CBEventLogEntry lastEntry = null;
                if (lastEntries != null && lastEntries.Count > 0)
                    lastEntry = lastEntries[0];
                DateTime startDT = GetStartDT(lastEntry);
                itemRM.DownloadFromDT = startDT;
                var itemModel = new EventLogMonitorItemModel(I18NResources.EVENT_LOG_SECURITY);
                InitializeEntryIteration(itemModel, ListSortDirection.Descending, startDT);
                if (Canceled)
                    throw new OperationCanceledException(Resources.CANCELED);
                itemRM.NumberOfEntriesDownloaded = (uint)sortedCount;
                Log(Level.DEBUG, "Synchronizing entries and applying filters...");
                var msgInc = 0;
                var bNewEntriesAvailable = false;
                for (var e = GetNextEntry(itemModel); e != null; e = GetNextEntry(itemModel))
                {
                    if (Canceled)
                        throw new OperationCanceledException(Resources.CANCELED);
                    // Entries older than the resume time are counted as filtered and not
                    // processed.
                    if (e.DateTime.Ticks < startDT.Ticks)
                    {
                        itemRM.NumberOfEntriesFiltered++;
                        continue;
                    }
                    msgInc++;
                    if (msgInc == MESSAGE_OUTPUT_FREQ)
                    {
                        msgInc = 0;
                    }
                    // Only the first entry at or after the resume time gets these checks; after
                    // that, bNewEntriesAvailable skips them.
                    if (!bNewEntriesAvailable)
                    {
                        if (lastEntry != null)
                        {
                            if (lastEntry.DateTime.Ticks > e.DateTime.Ticks)
                            {
                                // Clock error
                                throw ExceptionExtensions.Create(Resources.EVENT_LOG_MONITOR_CLOCK_ERROR,
                                    new Dictionary<string, object>
                                    {
                                        { Resources.EVENT_LOG_MONITOR_SAVED_TIME, lastEntry },
                                        { Resources.EVENT_LOG_MONITOR_RECEIVED_TIME, e.DateTime }
                                    });
                            }
                            // If the newest entry in range is the one saved last time, nothing new
                            // was logged. Every downloaded entry is counted as a duplicate and the
                            // method returns without processing any. Example: saved newest entry
                            // at time T, startDT = T, and the first entry read is that same entry,
                            // so the method returns at once.
                            if (e.Equals(lastEntry))
                            {
                                itemRM.NumberOfDuplicateEntriesDownloaded = (uint)sortedCount;
                                itemRM.Message = Resources.EVENT_LOG_MONITOR_ENTRIES_ALREADY_DOWNLOADED;
                                return;
                            }
                        }
                        bNewEntriesAvailable = true;
                    }
                    // Entries sharing the resume timestamp may already have been handled in the
                    // previous run; membership in the saved list identifies them.
                    if ((lastEntries != null) && lastEntries.Contains(e))
                    {
                        itemRM.NumberOfDuplicateEntriesDownloaded++;
                        continue;
                    }
                    await ProcessEntry(e);
                    itemRM.AddToLatestEntryList(e);
                }
                itemRM.SetDownloadMessage();
                Log(Level.INFO, itemRM.Message);
            }
            catch (Exception ex)
            {
                // An inner exception, when present, is recorded in place of its wrapper. An
                // OperationCanceledException thrown above also ends up here.
                itemRM.Exception = ex.InnerException ?? ex;
                Log(itemRM.Exception);
            }
            finally
            {
                // The base iteration enumerators are cleared on every exit, so the next download
                // starts a fresh iteration.
                mgmtObjEnumerator = null;
                drsEnumerator = null;
            }
        }

        /// <summary>
        /// Picks the start time in this order: the newest saved entry's time, else a nonzero
        /// LastTimeExecuted, else the current time. The last case means a first run with no history
        /// processes nothing older than now.
        /// </summary>
        private DateTime GetStartDT(CBEventLogEntry lastEntry)
        {
            DateTime startDT;
            if (lastEntry != null)
            {
                // If found resume search from last entry
                startDT = new DateTime(lastEntry.DateTime.Ticks);
            }
            // If not found use the saved last execution date/time when it is set
            //  Else start looking from now onwards
            else if (typeState.LastTimeExecuted != null && typeState.LastTimeExecuted.Value.Ticks != 0)
            {
                startDT = typeState.LastTimeExecuted.Value;
            }
            else
            {
                startDT = DateTime.Now;
            }

            Log(Level.INFO, $"{Resources.DOWNLOADING}  {Resources.SINCE}: {startDT}");

            return startDT;
        }

        private void CreateFilterExecuter()
        {
            fes = new List<FilterExecuter<CBEventLogEntry>>();
            // Filter IDs that the filter store cannot resolve are skipped silently, so fes may
            // hold fewer items than FilterIds.
            foreach (var id in typeModel.FilterIds.Ids)
            {
                var filterModel = FiltersObject.Instance.dat.GetItem(id);
                if (filterModel != null)
                    fes.Add(new FilterExecuter<CBEventLogEntry>(filterModel));
            }
        }

        private CBEventLogEntry WaitForNextEvent()
        {
            try
            {
                // The WMI event object is disposed when this method returns; the wrapper is built
                // from it before that.
                using var e = watcher.WaitForNextEvent();
                return new ServerManagerWindowsLibrary.CBEventLogEntryEx(e);
            }
            catch (ManagementException me)
            {
                // A WMI timeout is the normal idle case and maps to null; any other management
                // error propagates to the subscription loop.
                if (me.ErrorCode == ManagementStatus.Timedout)
                    return null;
                throw;
            }
            catch (AccessViolationException)
            {
                // An access violation raised while the monitor is cancelling is treated as the end
                // of waiting; otherwise it is rethrown.
                if (Canceled)
                    return null;
                throw;
            }
        }

        private async Task RefreshAsync()
        {
            // The lock keeps IncludeUser from reading the user lists while they are being
            // replaced.
            await typeState.LockAsync(cts.Token);
            try { Initialize(); }
            finally { typeState.UnLock(); }
        }

        /// <summary>
        /// Rebuilds the include/exclude lists and the filter executers from the current template.
        /// If the monitor is cancelled, it returns after reloading typeModel, so the lists and
        /// filters from the previous build stay in place.
        /// </summary>
        private void Initialize()
        {
            typeModel = (ServerManagerLibrary.LogonMonitorModel)Template.TypeModel;
            if (Canceled)
                return;
            var includeUsers = new List<string>();
            var excludeUsers = new List<string>();
            // With directory validation on, each configured entry is expanded through a directory
            // lookup into a list of user names. A null lookup result adds nothing.
            if (typeModel.UserFiltersModel.ValidateADUsers)
            {
                foreach (var user in typeModel.UserFiltersModel.IncludeUsers.Items)
                {
                    // Throws OperationCanceledException between lookups, so a cancelled monitor
                    // does not finish slow directory queries.
                    cts.Token.ThrowIfCancellationRequested();
                    var users = DirectoryServicesHelper.GetUserList(null, user, (level, message) => Log(level, message));
                    if (users != null)
                        includeUsers.AddRange(users);
                }
                foreach (var user in typeModel.UserFiltersModel.ExcludeUsers.Items)
                {
                    cts.Token.ThrowIfCancellationRequested();
                    var users = DirectoryServicesHelper.GetUserList(null, user, (level, message) => Log(level, message));
                    if (users != null)
                        excludeUsers.AddRange(users);
                }
            }
            else
            {
                includeUsers.AddRange(typeModel.UserFiltersModel.IncludeUsers.Items);
                excludeUsers.AddRange(typeModel.UserFiltersModel.ExcludeUsers.Items);
            }
            // Both lists are replaced in full, and only after every lookup has succeeded.
            IncludeUsers = includeUsers.ConvertAll(i => i.ToLower());
            ExcludeUsers = excludeUsers.ConvertAll(i => i.ToLower());
            CreateFilterExecuter();
        }

        // for Logon monitor black list is using exclude users
        private async Task<bool> IncludeUser(Dictionary<string, bool> userHash, string user)
        {
            // An entry with no account name is never filtered out by user.
            if (string.IsNullOrEmpty(user))
                return true;
            user = user.ToLower();
            if (isRealTime)
                await typeState.LockAsync(cts.Token);
            try
            {
                // With validation on, a name the directory check rejects is dropped before the
                // lists are consulted.
                if (typeModel.UserFiltersModel.ValidateADUsers)
                {
                    if (!DirectoryServicesHelper.IsADUserValid(userHash, user))
                    {
                        if (Logger.Instance.LogDebug)
                            Log(Level.DEBUG, Resources.USER_FILTER_EXCLUDING, Resources.USER, user);
                        return false; // ignore user if it is not valid
                    }
                }
                // A non-empty include list makes it an allow list, and the exclude list can still
                // remove names from it. Example: include [alice, bob] and exclude [bob] gives
                // "Bob" → "bob" → false and "alice" → true.
                if (IncludeUsers != null && IncludeUsers.Count > 0)
                {
                    var result = IncludeUsers.Contains(user);
                    if (result && ExcludeUsers != null && ExcludeUsers.Count > 0)
                        result = !ExcludeUsers.Contains(user);
                    if (result && Logger.Instance.LogDebug)
                        Log(Level.DEBUG, Resources.USER_FILTER_INCLUDING, Resources.USER, user);
                    return result;
                }
                // Only an exclude list is set, so it acts as a block list and every name not on it
                // passes.
                if (ExcludeUsers != null && ExcludeUsers.Count > 0)
                {
                    var result = ExcludeUsers.Contains(user);
                    if (result && Logger.Instance.LogDebug)
                        Log(Level.DEBUG, Resources.USER_FILTER_EXCLUDING, Resources.USER, user);
                    return !result;
                }
                return true;
            }
            finally
            {
                if (isRealTime)
                    typeState.UnLock();
            }
        }

        /// <summary>
        /// Every exception is logged here and not rethrown, so one bad entry stops neither the
        /// subscription loop nor the download loop.
        /// </summary>
        private async Task ProcessEntry(CBEventLogEntry e)
        {
            try
            {
                // 4634 An account was logged off
                // 4624 An account was logged on
                // 4625 An account failed to log on.
                // 4647 User initiated logoff
                // 4768 A Kerberos authentication ticket (TGT) was requested
                // 4771 Kerberos pre-authentication failed
                // 4776 An account failed to log on

                if (typeModel.EventIdsModel is SuccessLogonMonitorModel slm)
                    await ProcessLogonEvent(slm, e);
                else if (typeModel.EventIdsModel is FailedLogonMonitorModel flm)
                    await ProcessLogonEvent(flm, e);
                else
                    throw new NotSupportedException();
            }
            catch (Exception ex)
            {
                Log(ex);
            }
        }

        private async Task ProcessLogonEvent(SuccessLogonMonitorModel model, CBEventLogEntry entry)
        {
            string message, user, domain, description;
            // The entry's event ID is cast to uint and compared with the int values of
            // LogonEventIds. Each case runs only when its flag in the model is on; otherwise the
            // entry is ignored.
            switch ((uint)entry.EventId)
            {
                case (int)LogonEventIds.An_account_was_logged_on_4624:
                    if (model.Logon4624.Value)
                    {
                        var secEntry = new SecurityEntry4624(entry);
                        // The logon-type check applies only to the event classes that expose
                        // LogonType: 4624 and 4634 here, and 4625 in the failure handler.
                        if (!typeModel.LogonTypesModel.IsLogonTypeMatch(secEntry.LogonType))
                            return;
                        if (!await IncludeUser(userHash, secEntry.AccountName))
                            return;
                        message = secEntry.Description;
                        user = secEntry.AccountName;
                        domain = secEntry.AccountDomain;
                        description = secEntry.Description;
                        break;
                    }
                    else
                        return;
                case (int)LogonEventIds.An_account_was_logged_off_4634:
                    if (model.Logon4634.Value)
                    {
                        var secEntry = new SecurityEntry4634(entry);
                        if (!typeModel.LogonTypesModel.IsLogonTypeMatch(secEntry.LogonType))
                            return;
                        if (!await IncludeUser(userHash, secEntry.AccountName))
                            return;
                        message = secEntry.Description;
                        user = secEntry.AccountName;
                        domain = secEntry.AccountDomain;
                        description = secEntry.Description;
                        break;
                    }
                    else
                        return;
                case (int)LogonEventIds.User_initiated_logoff_4647:
                    if (model.Logon4647.Value)
                    {
                        var secEntry = new SecurityEntry4647(entry);
                        if (!await IncludeUser(userHash, secEntry.AccountName))
                            return;
                        message = secEntry.Description;
                        user = secEntry.AccountName;
                        domain = secEntry.AccountDomain;
                        description = secEntry.Description;
                        break;
                    }
                    else
                        return;
                case (int)LogonEventIds.A_Kerberos_authentication_ticket_TGT_was_requested_4768:
                    if (model.Logon4768.Value)
                    {
                        var secEntry = new SecurityEntry4768(entry);
                        if (!await IncludeUser(userHash, secEntry.AccountName))
                            return;
                        message = secEntry.Description;
                        user = secEntry.AccountName;
                        // No domain is taken for this event, so the result key becomes the bare
                        // account name.
                        domain = null;
                        description = secEntry.Description;
                        break;
                    }
                    else
                        return;
                default:
                    return;
            }
            // Success events are recorded as StateChanged results.
            await ProcessLogonEvent(entry, message, user, domain, description, ResultState.StateChanged);
        }

        /// <summary>
        /// Handles failure-related event IDs the same way as the success handler and records
        /// matches as AlertTriggered. 4768 is handled by both handlers, so it is processed
        /// whichever model is configured.
        /// </summary>
        private async Task ProcessLogonEvent(FailedLogonMonitorModel model, CBEventLogEntry entry)
        {
            string message, user, domain, description;
            switch ((uint)entry.EventId)
            {
                case (int)LogonEventIds.An_account_failed_to_log_on_4625:
                    if (model.Logon4625.Value)
                    {
                        var secEntry = new SecurityEntry4625(entry);
                        if (!typeModel.LogonTypesModel.IsLogonTypeMatch(secEntry.LogonType))
                            return;
                        if (!await IncludeUser(userHash, secEntry.AccountName))
                            return;
                        message = secEntry.Description;
                        user = secEntry.AccountName;
                        domain = secEntry.AccountDomain;
                        description = secEntry.Description;
                        break;
                    }
                    else
                        return;
                case (int)LogonEventIds.A_Kerberos_authentication_ticket_TGT_was_requested_4768:
                    if (model.Logon4768.Value)
                    {
                        var secEntry = new SecurityEntry4768(entry);
                        if (!await IncludeUser(userHash, secEntry.AccountName))
                            return;
                        message = secEntry.Description;
                        user = secEntry.AccountName;
                        domain = null;
                        description = secEntry.Description;
                        break;
                    }
                    else
                        return;
                case (int)LogonEventIds.Kerberos_preauthentication_failed_4771:
                    if (model.Logon4771.Value)
                    {
                        var secEntry = new SecurityEntry4771(entry);
                        if (!await IncludeUser(userHash, secEntry.AccountName))
                            return;
                        message = secEntry.Description;
                        user = secEntry.AccountName;
                        domain = null;
                        description = secEntry.Description;
                        break;
                    }
                    else
                        return;
                case (int)LogonEventIds.An_account_failed_to_log_on_4776:
                    if (model.Logon4776.Value)
                    {
                        var secEntry = new SecurityEntry4776(entry);
                        // Event 4776 identifies the user by LogonAccount rather than AccountName.
                        if (!await IncludeUser(userHash, secEntry.LogonAccount))
                            return;
                        message = secEntry.Description;
                        user = secEntry.LogonAccount;
                        domain = null;
                        description = secEntry.Description;
                        break;
                    }
                    else
                        return;
                default:
                    return;
            }
            await ProcessLogonEvent(entry, message, user, domain, description, ResultState.AlertTriggered);
        }

        /// <summary>
        /// Checks the configured filters last, after the event and user checks. It then builds a
        /// result whose key is "domain/user" (or just the user when the domain is empty). Example:
        /// domain "CORP" and user "alice" give key "CORP/alice".
        /// </summary>
        private async Task ProcessLogonEvent(CBEventLogEntry entry, string message, string user, string domain, string description, ResultState resultState)
        {
            if (!IsMatch(entry))
                return;
            string fqun = domain;
            // When the created model is not a key model, fqun is left as the domain, which may be
            // null, and is passed on that way to the actions.
            var rm = (BaseItemResultModel)ResultFactory.Create(ResultType);
            if (rm is BaseKeyResultModel kr)
            {
                if (string.IsNullOrEmpty(fqun))
                    fqun = user;
                else
                    fqun = $"{fqun}/{user}";
                kr.Key = fqun;
            }
            rm.State = resultState;
            rm.TriggerMessage = message;
            rm.EndTime = rm.StartTime = DateTime.Now;
            var srm = new SResultModel(rm);
            if (isRealTime)
                await typeState.LockAsync(cts.Token);
            try
            {
                // Actions fire before SaveState, so SuppressAction compares the new result with
                // the state's result as it stands before this event is saved.
                await FireAsync(ExecutableState.Triggered, srm, entry, fqun, description);
                State.SetTriggers(srm);
                SaveState(srm, false);
                // In real-time mode, the running status is pushed after each saved event.
                if (isRealTime)
                    MonitorsObject.Instance.OnRunningStateUpdated(Host.Id, Template.Id, new MonitorStatusModel(false, State.SResultModel, State.LastTimeExecuted, State.NextTimeToExecute));
            }
            finally
            {
                if (isRealTime)
                    typeState.UnLock();
            }
        }

        /// <summary>
        /// No filters means every entry matches. EXCLUDE requires every filter to match; INCLUDE
        /// requires at least one; INVERT requires none. Any other option matches everything.
        /// </summary>
        private bool IsMatch(CBEventLogEntry entry)
        {
            if (fes == null || fes.Count == 0)
                return true;
            switch (typeModel.FilterOption)
            {
                case FilterOptionTypes.EXCLUDE:
                    foreach (var fe in fes)
                        if (!fe.IsMatch(entry))
                            return false;
                    return true;
                case FilterOptionTypes.INCLUDE:
                    foreach (var fe in fes)
                        if (fe.IsMatch(entry))
                            return true;
                    return false;
                case FilterOptionTypes.INVERT:
                    foreach (var fe in fes)
                        if (fe.IsMatch(entry))
                            return false;
                    return true;
                default:
                    return true;
            }
        }

        /// <summary>
        /// Runs each trigger action of the template in order with a single action-data object,
        /// whose ActionId is updated before each call. Unknown action IDs are skipped. A failing
        /// action is written to the history and does not stop the rest.
        /// </summary>
        private async Task FireAsync(ExecutableState state, SResultModel srm, CBEventLogEntry entry, string fqun, string description)
        {
            if (!SuppressAction(srm))
            {
                var ad = new LogonMonitorActionData(state, this, srm, entry, fqun, description);
                foreach (var actionId in Model.Template.OnTriggerActionIdsModel.Ids)
                {
                    var action = ActionsObject.Instance.dat.GetItem(actionId);
                    if (action != null)
                    {
                        try
                        {
                            ad.ActionId = action.Id;
                            await ActionServiceFactory.Create(null, action.Type, this, this)
                                .ExecuteAsync(action, ad);
                        }
                        catch (Exception e)
                        {
                            LogToHistory(ResultState.AlertTriggered, Resources.ACTION_ERROR.AppendKvps(new object[] {
                                Resources.NAME, action.Name, Resources.TYPE, action.Type, Resources.ERROR, e.Message, }));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Suppresses only when duplicate suppression is on and the state's stored result Equals
        /// the new one; otherwise actions always fire.
        /// </summary>
        private bool SuppressAction(SResultModel srm)
        {
            if (!Model.Template.ActionRulesModel.SuppressDuplicateTriggers)
                return false;
            if (!typeState.SResultModel.Equals(srm))
                return false;
            return true;
        }
    }
}
