extern alias eventing;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.DirectoryServices;
using eventing::System.Diagnostics.Eventing.Reader;
using System.Linq;
using System.Management;
using System.Threading.Tasks;
using ServerManagerLibrary;
using ServerManagerWindowsLibrary;
using XPlatformShared;

namespace ServerManagerService {
  /// <summary>
  ///   Monitors one or more Event Logs on a remote host.
  ///   Modes of operation:
  ///   - Scheduled: monitor is executed at a regular interval
  ///   - Real-time: monitor is perpetual and processes entries as the arrive from the remote host
  /// </summary>
  public class EventLogMonitor : BaseEventLogDownloadMonitor {
    private ServerManagerLibrary.EventLogMonitorModel typeModel;

    private readonly EventLogMonitorStateDat typeState;

    /// <summary>
    ///   Time the monitor was started; used as the first download start for a log
    /// </summary>
    private readonly DateTime monitorStartDateTime;

    #region real-time

    /// <summary>
    ///   Watches the remote host for new events in the selected Event Logs
    /// </summary>
    private ManagementEventWatcher watcher;

    /// <summary>
    ///   The query passed to the watcher.
    ///   Cached so we can compare if it changes between refreshes of our model
    /// </summary>
    private string wmiCmd;

    /// <summary>
    ///   Indicates if the subscription has started
    /// </summary>
    private bool initialized;

    /// <summary>
    ///   Number of seconds to wait for an event.
    ///   Controls how often stop requests are checked for.
    /// </summary>
    private const int TIMEOUT = 10;

    #endregion

    /// <summary>
    ///   Cache of valid AD users
    ///   Users may not be found in the domain anymore, this will help prevent repeating the telephone pole of log messages
    /// </summary>
    private readonly Dictionary<string, bool> userHash = new Dictionary<string, bool>();

    public EventLogMonitor(HostModel hostModel, TemplateModel template, DateTime startDateTime, ISenderLogger observer)
      : base(hostModel, template, startDateTime, observer) {
      this.typeState = (EventLogMonitorStateDat) this.State;
      this.monitorStartDateTime = startDateTime;
    }

    protected override void Initialize(bool controlThread) {
      base.Initialize(controlThread);
      this.LogMonitorModel = (LogMonitorModel) this.Template.TypeModel;
      this.typeModel = (EventLogMonitorModel) this.LogMonitorModel.TypeModel;
    }

    public override ResultTypes ResultType => ResultTypes.EventLogMonitor;

    #region Refresh

    /// <inheritdoc />
    public override void Refresh(DateTime now) {
      LogMonitorModel oldTypeModel = this.LogMonitorModel;

      base.Refresh(now);

      // Type was noified
      this.LogMonitorModel = (LogMonitorModel) this.Template.TypeModel;
      this.typeModel = (EventLogMonitorModel) this.LogMonitorModel.TypeModel;

      if (this.Canceled)
        return;

      // Check for changes that would affect the subscription
      if (oldTypeModel != null) {
        // A change to the user filters stops the monitor. The cached Include/ExcludeUsers lists
        // are built only once, so they would otherwise stay stale.
        if (!oldTypeModel.UserFiltersModel.Equals(this.LogMonitorModel?.UserFiltersModel)) {
          this.Log(Level.Info, "User filters changed.  Shutting down...");
          this.SignalStop();
          return;
        }
      }

      if (this.wmiCmd != null) {
        // A differing query is only detected once a subscription has cached wmiCmd. SignalStop
        // clears it, so a stopped monitor does not loop on this check.
        if (this.WmiCmd != this.wmiCmd) {
          this.Log(Level.Info, Resources.EVENT_LOG_MONITOR_RT_RESUBSCRIBE);
          this.SignalStop();
          return;
        }
      }

    }

    #endregion

    #region RealTime

    /// <inheritdoc />
    protected override async Task InitializeSubscriptionThread() {
      this.wmiCmd = this.WmiCmd;
      await this.EventSubscriptionThread();
    }

    public override void SignalStop(object sender = null) {
      base.SignalStop(sender);
      // Clearing the cached query prevents the next Refresh from seeing a mismatch while the
      // subscription is already stopping.
      this.wmiCmd = null;
    }

    private async Task OnRealTimeMonitorStarted() {
      await this.typeState.LockAsync(this.cts.Token);
      try {
        // Set each log to started
        var rm = new BaseCollectionResultModel();
        var srm = new SResultModel(rm);
        rm = (BaseCollectionResultModel) srm.ResultModel;
        foreach (EventLogMonitorItemModel itemModel in this.typeModel.ItemModels) {
          rm.Set(new EventLogMonitorItemResultModel(itemModel.Name, ResultState.Warning, Resources.STARTED));
        }

        this.OnSubscriptionThreadStarted(rm);
      }
      finally {
        this.typeState.UnLock();
      }
    }

    private async Task OnRealTimeMonitorStopped() {
      // Waits at most 3 seconds for the state lock and throws rather than blocking shutdown
      // indefinitely.
      if (!await this.typeState.LockAsync(3000))
        throw new TimeoutException();
      try {
        // Grab the last results and convert them to Unknown
        var rm = this.typeState.SResultModel.ResultModel as BaseCollectionResultModel;
        if (rm == null)
          rm = new BaseCollectionResultModel();
        var srm = new SResultModel(rm);
        rm = (BaseCollectionResultModel) srm.ResultModel;

        if (rm != null) {
          // Every per-log result is replaced with Unknown/STOPPED under the same key, so no stale
          // Warning or Error state survives once real-time monitoring stops.
          foreach (SResultModel srmm in rm.ResultItems) {
            var erm = srmm.ResultModel as EventLogMonitorItemResultModel;
            if (erm != null) {
              rm.Set(new EventLogMonitorItemResultModel(erm.Key, ResultState.Unknown, Resources.STOPPED));
            }
          }
        }

        await this.OnSubscriptionThreadStopped(rm);
      }
      finally {
        this.typeState.UnLock();
      }
    }

    /// <summary>
    ///   Respond to EventLog changes on the remote host using the WMI class.   Any log we've been asked to monitor that
    ///   changes is checked to see if trigger criteria is matched
    /// </summary>
    private async Task EventSubscriptionThread() {
      try {
        try {
          this.CreateWatcher();
          // The first pass through the loop, even one that times out, marks the subscription
          // started, so every configured log shows Warning/STARTED before any entry arrives.
          while (!this.Canceled) {
            CBEventLogEntry e = this.WaitForNextEvent();

            if (!this.initialized) {
              this.initialized = true;
              await this.OnRealTimeMonitorStarted();
            }

            // A null entry means the wait timed out; nothing is processed, only the cancel check
            // runs again.
            if (e == null)
              continue;

            // Entries from logs no longer in the configuration are ignored.
            var lcfg = this.GetLogCfg(e);
            if (lcfg == null)
              continue;

            this.ParseEntry(lcfg, e);

            // User filtering happens after parsing, because ParseEntry fills the ColumnValueModels
            // that FilterUser reads.
            if (this.FilterUser(e))
              continue;

            await this.typeState.LockAsync(this.cts.Token);
            try {
              EventLogItemModelFilterImpls fis = this.typeState.GetItemModelFilterImpls(lcfg);
              // The continue runs inside the try, so the finally still releases the state lock.
              if (fis == null)
                continue;

              // Handle and filter this entry
              LogMonitorStatus finalStatus = null;
              foreach (ILogMonitorFilterImpl<CBEventLogEntry> fi in fis.FilterImpls) {
                fi.HandleEntry(e);
                LogMonitorStatus lmStatus = await fi.ExecuteAsync(ExecutableState.Completed, this);
                if (lmStatus == null)
                  continue;
                // The most severe status across all filters wins. On a tie the first filter to
                // report it is kept.
                if (finalStatus == null || lmStatus.State > finalStatus.State)
                  finalStatus = lmStatus;
              }

              // Trigger on entry and save
              if (finalStatus != null)
                this.SetTrigger(lcfg, MonitorStatesHelper.Map(finalStatus.State), finalStatus.Message);
            }
            finally {
              this.typeState.UnLock();
            }

          }

          // Reached only on a normal cancel. A failure goes to OnSubscriptionThreadStopped(e)
          // instead, and the results are not converted to Unknown.
          await this.OnRealTimeMonitorStopped();
        }
        catch (Exception e) {
          await this.OnSubscriptionThreadStopped(e);
        }
      }
      catch (Exception e) {
        this.Log(Level.Error, e.Message);
      }
      finally {
        // IsRunning is cleared on every exit path, including when the stop handlers themselves
        // throw.
        ManagementEventWatcher oldWatcher = this.watcher;
        this.watcher = null;
        if (oldWatcher != null) {
          try {
            oldWatcher.Stop();
            oldWatcher.Dispose();
          }
          catch (Exception e) {
            this.Log(Level.Error, e.Message);
          }
        }
        this.IsRunning = false;
      }
    }

    private bool FilterUser(CBEventLogEntry e) {
      if (e.ColumnValueModels != null && e.ColumnValueModels.Count > 0) {
        // ACCOUNT_NAME takes precedence. TARGET_ACCOUNT_NAME is consulted only when ACCOUNT_NAME
        // is absent, not when it is present but null.
        if (e.ColumnValueModels.ContainsKey("ACCOUNT_NAME")) {
          var accountName = e.ColumnValueModels["ACCOUNT_NAME"]?.Value as string;
          if (accountName != null && !this.IncludeUser(this.userHash, accountName))
            return true;
        }
        else if (e.ColumnValueModels.ContainsKey("TARGET_ACCOUNT_NAME")) {
          var targetAccountName = e.ColumnValueModels["TARGET_ACCOUNT_NAME"]?.Value as string;
          if (targetAccountName != null && !this.IncludeUser(this.userHash, targetAccountName))
            return true;
        }
      }
      // Entries without user columns are never filtered out.
      return false;
    }

    protected override async Task<SResultModel> HandleExceptionAsync(Exception ex) {
      // AccessViolationExceptions occur during removal of a target host from the agent
      // before the scope is shut down.  As a result, we can ignore them here.
      // Just complete this monitor and allow it to restart as needed.
      if (this.CheckIsShuttingDown(this.State.SResultModel))
        return null;

      if (this.CheckIsTargetShuttingDown(ex, this.State.SResultModel))
        return null;

      this.CheckManagementScope(ex);

      if (this.Canceled)
        return null;

      return await base.HandleExceptionAsync(ex);
    }

    private void SetTrigger(EventLogMonitorBaseItemModel itemModel, ResultState monitorState, string message) {
      // The previous collection is copied through a new SResultModel, so the saved state receives
      // a fresh object rather than one mutated in place.
      var rm = this.State.SResultModel.ResultModel as BaseCollectionResultModel;
      if (rm == null)
        rm = new BaseCollectionResultModel();
      var srm = new SResultModel(rm);
      rm = (BaseCollectionResultModel) srm.ResultModel;

      var erm = new EventLogMonitorItemResultModel(itemModel.Name);
      // We don't have values for the rest of this result
      erm.Exception = null;
      erm.Message = null;
      erm.State = monitorState;
      erm.TriggerMessage = message;
      erm.EndTime = erm.StartTime = DateTime.Now;
      var nsrm = new SResultModel(erm);
      rm.Set(nsrm);

      // Trigger on entry by resetting the results msg and change the state to error.
      rm.Message = null;
      // The collection state is recomputed after the per-log result is replaced, so an entry
      // trigger can raise the overall state.
      rm.SetState();
      rm.EndTime = rm.StartTime = DateTime.Now;
      this.SaveToHistory(nsrm);
      this.State.SetTriggers(srm);
      this.State.Save(DateTime.Now, null, srm);

      // Clients and the running-state observers are notified only after history, triggers and
      // state have been saved.
      this.NotifyClients(nsrm);

      MonitorsObject.Instance.OnRunningStateUpdated(this.Host.Id, this.Template.Id,
                                                    new MonitorStatusModel(false, nsrm, null, null));
    }

    private EventLogMonitorBaseItemModel GetLogCfg(CBEventLogEntry e) {
      return this.typeModel.ItemModels.Cast<EventLogMonitorBaseItemModel>().FirstOrDefault(i => i.Name == e.Log);
    }

    /// <summary>
    /// Returns null on the watcher's TIMEOUT so the loop can recheck Canceled at least every 10
    /// seconds. An access violation is swallowed only while canceled, otherwise it propagates.
    /// </summary>
    private CBEventLogEntry WaitForNextEvent() {
      try {
        // The WMI object is disposed after conversion, so CBEventLogEntryEx must copy whatever it
        // needs in its constructor.
        using (ManagementBaseObject e = this.watcher.WaitForNextEvent()) {
          return new CBEventLogEntryEx(e);
        }
      }
      catch (ManagementException e) {
        if (e.ErrorCode == ManagementStatus.Timedout)
          return null;
        throw;
      }
      catch (AccessViolationException) {
        /* Occurs during a recycle */
        if (this.Canceled)
          return null;
        throw;
      }
    }

    private void CreateWatcher() {
      // Real-time monitoring needs at least one log that is not an application log. The error
      // names the first configured log.
      if (this.ValidItemModels.Count == 0) {
        throw new Exception(Resources.TEMPLATE_LOG_MONITOR_RT_EVENT_LOG_MSAPP_ERROR.AppendKvp(Resources.LOG, this.typeModel.ItemModels[0].Name));
      }
      foreach (EventLogMonitorItemModel itemModel in this.typeModel.ItemModels) {
        if (itemModel.IsApplicationLog) {
          this.Log(itemModel, Level.Warning, Resources.TEMPLATE_LOG_MONITOR_RT_EVENT_LOG_MSAPP_ERROR.AppendKvp(Resources.LOG, itemModel.Name));
        }
      }
      this.ConnectToManagementScope();
      this.wmiCmd = this.WmiCmd;
      this.watcher = new ManagementEventWatcher(this.ManagementScope, new EventQuery(this.wmiCmd));
      // This timeout bounds WaitForNextEvent and therefore how quickly cancellation is noticed.
      this.watcher.Options.Timeout = new TimeSpan(0, 0, TIMEOUT);
    }

    private List<EventLogMonitorItemModel> ValidItemModels {
      get {
        var validItemModels = new List<EventLogMonitorItemModel>();
        foreach (EventLogMonitorItemModel itemModel in this.typeModel.ItemModels) {
          if (!itemModel.IsApplicationLog)
            validItemModels.Add(itemModel);
        }
        return validItemModels;
      }
    }

    private string WmiCmd {
      get {
        // WQL event query: poll for new Win32_NTLogEvent instances every 1 second, limited to the
        // configured logs. Refresh compares this text against the cached wmiCmd, so any change in
        // the log list or their names forces a resubscribe.
        var strCmd = "Select * from __InstanceCreationEvent within 1 Where TargetInstance ISA 'Win32_NTLogEvent' and ";

        // With one log the clause is a bare equality. With N logs it becomes "(A or B or ...)", so
        // the leading "and" applies to the whole disjunction rather than only the first term.
        if (this.typeModel.ItemModels.Length == 1) {
          strCmd += string.Format("TargetInstance.LogFile = '{0}'", EscapeWql(this.typeModel.ItemModels[0]));
        }
        else {
          strCmd += "(";
          for (int i = 0; i < this.typeModel.ItemModels.Length; i++) {
            if (i == 0) {
              strCmd += string.Format("TargetInstance.LogFile = '{0}'", EscapeWql(this.typeModel.ItemModels[i]));
            }
            else {
              strCmd += string.Format(" or TargetInstance.LogFile = '{0}'", EscapeWql(this.typeModel.ItemModels[i]));
            }
          }
          strCmd += ")";
        }
        return strCmd;
      }
    }

    /// <summary>
    ///   Escapes a value for use inside a quoted WQL string literal
    /// </summary>
    private static string EscapeWql(object value) {
      // Backslashes are escaped before quotes. Reversing the order would double the backslash
      // added in front of each quote. Example: O'Brien\x becomes O\'Brien\\x.
      return Convert.ToString(value).Replace("\\", "\\\\").Replace("'", "\\'");
    }

    #endregion

    /// <summary>
    ///   Executes the type's logic
    /// </summary>
    /// <param name="sender"></param>
    /// <returns></returns>
    public override async Task<SResultModel> ExecuteWithResult(object sender) {
      // Only one download, timer or pushed-entry pass may hold the state lock. A second concurrent
      // run fails with ALREADY_RUNNING.
      if (!await this.typeState.LockAsync())
        throw new Exception(Resources.ALREADY_RUNNING);
      try {
        this.typeState.Refresh(this);
        // Reuse existing result objects if available 
        // while still replacing this.SResultModel for memory issues (dereference the node's data packet)
        SResultModel srm = this.typeState.SResultModel;
        BaseResultModel resultModel = srm.ResultModel;
        var rm = resultModel as BaseCollectionResultModel;
        if (rm == null) {
          srm = new SResultModel(this.ResultType);
        }
        else {
          // A new wrapper is created from the old result, so the cached state is released while
          // existing per-log results are reused.
          srm = new SResultModel(srm);
        }
        rm = (BaseCollectionResultModel) srm.ResultModel;
        rm.StartTime = DateTime.Now;
        // Download each event log
        foreach (EventLogMonitorItemModel itemModel in this.typeModel.ItemModels) {
          if (this.Canceled)
            break;
          isSecurityLog = itemModel.Name == I18NResources.EVENT_LOG_SECURITY;
          EventLogMonitorItemResultModel erm;
          try {
            erm = await this.DownloadLog(itemModel);
          }
          catch (EventLogNotFoundException) {
            // Reached only when DownloadLog rethrows a not-found error, which happens when
            // IgnoreNotFoundErrors is set. The log is then left out of this result.
            continue;
          }
          rm.Set(new SResultModel(erm));
        }
        rm.SetState();
        this.Log(Level.Trace, rm.Message);
        return srm;
      }
      finally {
        this.typeState.UnLock();
      }
    }

    private async Task<EventLogMonitorItemResultModel> DownloadLog(EventLogMonitorBaseItemModel itemModel) {
      var erm = new EventLogMonitorItemResultModel(itemModel.Name);
      // sortedCount is shared instance state filled by InitializeEntryIteration. It is reset per
      // log so counts from one log do not leak into another.
      this.sortedCount = 0;
      try {
        try {
          this.Log(itemModel, Level.Trace, Resources.DOWNLOADING);

          // Last downloaded entries if they exist
          List<CBEventLogEntry> lastEntries = null;
          EventLogMonitorItemResultModel lastRm = this.typeState.Get<EventLogMonitorItemResultModel>(itemModel.Name);
          if (lastRm != null)
            lastEntries = lastRm.LastEntries;

          // Keep our last result around until we know it's been processed
          // This ensures we can persist the data across restarts of the agent
          if (lastEntries != null) {
            // Last run's entries are carried forward until new ones replace them, so duplicate
            // detection survives an agent restart.
            erm.LastEntries = lastEntries.ToList();
          }

          // Used events to compare - grab first event
          CBEventLogEntry firstEntry = null;
          if (lastEntries != null && lastEntries.Count > 0) {
            firstEntry = lastEntries[0];
          }
          // The download starts from the first saved entry's time, not the last. The overlap is
          // then removed by the duplicate check against lastEntries.
          DateTime startDT = this.GetStartDT(firstEntry);
          erm.DownloadFromDT = startDT;

          EventLogItemModelFilterImpls fis = this.typeState.GetItemModelFilterImpls(itemModel);
          ILogMonitorFilterImpl<CBEventLogEntry>[] filters = null;
          if (fis != null)
            filters = fis.FilterImpls;

          // Download entries and filter before counting because we intentionally overdownload entries
          // by 30 seconds each read
          this.InitializeEntryIteration(itemModel, ListSortDirection.Ascending, startDT);
          this.ThrowIfCancellationRequested();

          erm.NumberOfEntriesDownloaded = (uint) this.sortedCount;
          this.Log(Level.Debug, "Synchronizing entries and applying filters...");

          // Parse and filter all of the entries
          CBEventLogEntry e = null;
          int msgInc = 0;
          bool firstEntryReceived = false;
          while ((e = this.GetNextEntry(itemModel)) != null) {
            this.ThrowIfCancellationRequested();
            // Entries older than the requested start are counted as filtered, not written.
            if (e.DateTime.Ticks < startDT.Ticks) {
              // This shouldn't happen, but just in case...
              this.Log(Level.Debug, string.Format("The remote computer sent an entry outside the requested date/time range.  Time Generated: {0} {1}  Minimum Requested Time: {2} {3}", 
              e.DateTime.ToShortDateString(), 
              e.DateTime.ToString("hh:mm:ss.fff tt"), 
              startDT.ToShortDateString(), 
              startDT.ToString("hh:mm:ss.fff tt")));
              erm.NumberOfEntriesFiltered++;
              continue;
            }

            msgInc++;
            if (msgInc == MESSAGE_OUTPUT_FREQ) {
              msgInc = 0;
            }

            /*
             * Check for the AD Server being restored within seconds of us downloading an older log.
             * If that's the case, we might pick up older logs than the last ones we sent, resulting in useless DEBUG emails.
             */
            if (!firstEntryReceived) {
              if (firstEntry != null) {
                if (firstEntry.DateTime.Ticks > e.DateTime.Ticks) {
                  throw ExceptionExtensions.Create(Resources.EVENT_LOG_MONITOR_CLOCK_ERROR, new Dictionary<string, object>() {
                    {Resources.EVENT_LOG_MONITOR_SAVED_TIME, firstEntry},
                    {Resources.EVENT_LOG_MONITOR_RECEIVED_TIME, e.DateTime}
                  });
                }
              }
              firstEntryReceived = true;
            }
            // Duplicate detection depends on CBEventLogEntry equality, and with Contains on a list
            // it costs O(n) per entry.
            if (lastEntries != null && lastEntries.Contains(e)) {
              erm.NumberOfDuplicateEntriesDownloaded++;
              continue;
            }

            // Filter
            if (this.FilterUser(e))
              continue;
            if (filters != null) {
              // Filters only accumulate entries here. They are executed after the loop, so later
              // entries can still affect thresholds.
              foreach (EventLogMonitorFilterImpl filter in filters) {
                if (filter.HandleEntry(e))
                  erm.NumberOfEntriesFiltered++;
              }
            }
            erm.NumberOfEntriesWritten++;
            erm.AddToLatestEntryList(e);
          }

          // Executing against any remaining entries in the filter
          // We had to wait until we parsed and evaluted all of the received entries
          // to make sure we didn't bypass trigger criteria raised by later entries.
          // eg: Invalid logon followed by success.  If success was hit first, we'd miss the threshold of the invalid logons.
          if (erm.NumberOfEntriesWritten > 0) {
            this.Log(Level.Debug, string.Format("Processing {0} entries...", erm.NumberOfEntriesWritten, itemModel));
            if (fis != null) {
              LogMonitorStatus finalStatus = null;
              if (filters != null) {
                foreach (EventLogMonitorFilterImpl filter in filters) {
                  LogMonitorStatus lmStatus = await filter.ExecuteAsync(ExecutableState.Completed, this);
                  if (lmStatus == null)
                    continue;
                  if (finalStatus == null || lmStatus.State > finalStatus.State)
                    finalStatus = lmStatus;
                }
              }
              // The switch maps Info→Warning, Major→Error, Critical→Critical. This path returns
              // early and skips the trailing SetDownloadMessage and trace log.
              if (finalStatus != null) {
                erm.SetDownloadMessage();
                switch (finalStatus.State) {
                  case TriggerLevelTypes.Info:
                    erm.State = ResultState.Warning;
                    break;
                  case TriggerLevelTypes.Major:
                    erm.State = ResultState.Error;
                    break;
                  case TriggerLevelTypes.Critical:
                    erm.State = ResultState.Critical;
                    break;
                  default:
                    erm.State = ResultState.Warning; // Should not happen
                    break;
                }
                erm.TriggerMessage = finalStatus.Message;
                erm.EndTime = DateTime.Now;
                return erm;
              }
            }
          }
          else {
            // Start the next thread with the lastentry.DateTime so we don't end up sending
            // an infinite batch of clocksync entries
            e = new CBEventLogEntry();
            e.SetDateTime(startDT);
            erm.AddToLatestEntryList(e);
          }
          erm.SetDownloadMessage();

          // Log
          this.Log(Level.Trace, erm.Message);
        }
        catch (Exception e) {
          // A missing log is rethrown only when IgnoreNotFoundErrors is set, so the caller skips
          // it. Otherwise it is recorded on the result like any other error.
          if (e is EventLogNotFoundException && this.typeModel.IgnoreNotFoundErrors)
            throw;
          erm.Exception = e.InnerException ?? e;
          this.Log(itemModel, MonitorStatesHelper.MapToLevel(erm.State), erm.Exception.Message);
        }
      }
      finally {
        // Cleanup enumerator or eventlogreader
        this.mgmtObjEnumerator = null;
        // Enumerators are dropped on every exit path so the next log starts a fresh iteration.
        this.drsEnumerator = null;
      }
      return erm;
    }

    /// <summary>
    ///   First time we attempt to download an eventlog, we use the startedDT.
    ///   After that, we use the last datetime recorded for the download, none, or failing both, startedDT.
    /// </summary>
    /// <returns></returns>
    private DateTime GetStartDT(CBEventLogEntry lastEntry) {
      DateTime sinceDT;
      // Grab entry from last download for this log (if it exist)
      // Sanity check against the state time for an upgrade scenario
      if (lastEntry != null) {
        // Creating a new DateTime from Ticks yields Kind Unspecified.
        sinceDT = new DateTime(lastEntry.DateTime.Ticks);
      }
      else if (!this.typeState.LastTimeExecuted.HasValue || this.typeState.LastTimeExecuted.Value.Ticks == 0) {
        sinceDT = this.monitorStartDateTime;
      }
      else {
        sinceDT = this.typeState.LastTimeExecuted.Value;
      }

      this.Log(Level.Trace, string.Format("{0}  {1}: {2}", Resources.DOWNLOADING, Resources.SINCE, sinceDT));

      return sinceDT;
    }

    public async Task OnTimerCallbackAsync(DateTime dt) {
      // Waits up to 15 seconds for the state lock. If it is busy, this tick is skipped rather than
      // queued.
      if (!await this.typeState.LockAsync(15000)) {
        if (Logger.Instance.LogDebug)
          this.Log(Level.Debug, Resources.TEMPLATE_LESS_THAN_ERROR_LOCKED);
        return;
      }
      try {
        this.typeState.Refresh(this);
        if (!this.Host.ExecutionEnabledModel.Enabled)
          return;
        if (!this.Template.ExecutionEnabledModel.Enabled)
          return;
        if (!HostsObject.Instance.IsAssignedToTemplate(this.Host, this.Template))
          return;

        // Perform time based monitoring
        List<SResultModel> srms = null;
        bool isTriggered = false;
        foreach (EventLogItemModelFilterImpls fis in this.typeState.FilterImpls) {
          LogMonitorStatus logMonitorStatus = await fis.ExecuteLessThanRulesAsync(dt, this);
          if (logMonitorStatus != null) {
            EventLogMonitorItemResultModel rm = null;
            // Info results carry a plain message. Higher levels carry a TriggerMessage and mark
            // the pass as triggered.
            if (logMonitorStatus.State == TriggerLevelTypes.Info) {
              rm = new EventLogMonitorItemResultModel(logMonitorStatus.Log) {
                Message = logMonitorStatus.Message,
                State = MonitorStatesHelper.Map(logMonitorStatus.State)
              };
              rm.EndTime = DateTime.Now;
            }
            else {
              rm = new EventLogMonitorItemResultModel(logMonitorStatus.Log) {
                State = MonitorStatesHelper.Map(logMonitorStatus.State),
                TriggerMessage = logMonitorStatus.Message
              };
              rm.EndTime = DateTime.Now;
              isTriggered = true;
            }
            if (srms == null)
              srms = new List<SResultModel>();
            srms.Add(new SResultModel(rm));
          }
        }

        // Make sure the number of processed entries is added to the latest results since we won't call log action
        // Do not notify, only update the state here
        if (srms != null) {
          var lastRm = this.State.SResultModel.ResultModel as BaseCollectionResultModel;
          if (lastRm == null)
            lastRm = new BaseCollectionResultModel();
          else
            lastRm = new BaseCollectionResultModel(lastRm);

          // Set new results and reset
          foreach (SResultModel srm in srms) {
            var erm = (EventLogMonitorItemResultModel) srm.ResultModel;
            EventLogMonitorItemResultModel lastErm = this.typeState.Get<EventLogMonitorItemResultModel>(erm.Key);
            // Download counters and LastEntries are copied from the last result so timer-only
            // results keep the statistics and duplicate-detection baseline.
            if (lastErm != null) {
              erm.NumberOfEntriesDownloaded = lastErm.NumberOfEntriesDownloaded;
              erm.NumberOfDuplicateEntriesDownloaded = lastErm.NumberOfDuplicateEntriesDownloaded;
              erm.NumberOfEntriesWritten = lastErm.NumberOfEntriesWritten;
              erm.NumberOfEntriesFiltered = lastErm.NumberOfEntriesFiltered;
              erm.DownloadFromDT = lastErm.DownloadFromDT;
              erm.LastEntries = lastErm.LastEntries;
            }
            lastRm.Set(srm);
          }

          lastRm.SetState();
          var nsrm = new SResultModel(lastRm);

          // Save and trigger if applicable
          if (isTriggered)
            this.State.SetTriggers(nsrm);
          // The state is saved without notifying. Cross-monitor updates come last, because those
          // handlers can delay or destabilize this thread.
          this.SaveState(nsrm, false);

          // Notify monitors last, these are cross refs an can destabilize our main thread
          // or hold it up from doing work
          MonitorsObject.Instance.OnStateUpdated(new uint[] {this.Host.Id, this.Template.Id},
                                                 new MonitorStatusModel(false, this.State.SResultModel, null, null));
        }
      }
      catch (Exception e) {
        this.Log(e);
      }
      finally {
        this.typeState.UnLock();
      }
    }

    /// <summary>
    ///   Breakout of the event log iteration while allowing us to use entries obtained outside
    ///   the event log itself for source entries
    /// </summary>
    /// <param name="log"></param>
    /// <param name="sinceDT"></param>
    /// <param name="count"></param>
    /// <param name="entries"></param>
    /// <returns></returns>
    public async Task MonitorEntriesAsync(string log, DateTime sinceDT, uint count, CBEventLogEntry[] entries) {
      ManagerObject.Instance.AddMonitor(this);
      try {
        if (!await this.typeState.LockAsync())
          throw new Exception(Resources.ALREADY_RUNNING);

        try {
          SResultModel srm = this.typeState.SResultModel;
          BaseResultModel resultModel = srm.ResultModel;
          var rm = (resultModel as BaseCollectionResultModel);
          if (rm == null) {
            srm = new SResultModel(this.ResultType);
          }
          else {
            srm = new SResultModel(srm);
          }

          rm = (BaseCollectionResultModel) srm.ResultModel;
          rm.StartTime = DateTime.Now;

          EventLogMonitorItemModel itemModel = this.typeModel.GetLog(log);
          if (itemModel == null) {
            throw new KeyNotFoundException();
          }
          this.Log(itemModel, Level.Debug, Resources.EVENT_LOG_MONITOR_RECEIVED_ENTRIES);
          EventLogMonitorItemResultModel erm = new EventLogMonitorItemResultModel(itemModel.Name);
          erm.DownloadFromDT = sinceDT;
          erm.NumberOfEntriesDownloaded = count;
          erm.NumberOfEntriesWritten = (uint) entries.Length;
          // This is unsigned arithmetic. If entries.Length exceeds count, the subtraction wraps to
          // a very large value. Example: count 5 with 7 entries gives 4294967294.
          erm.NumberOfEntriesFiltered = (uint) (count - entries.Length);
          EventLogMonitorItemResultModel lastRm = this.typeState.Get<EventLogMonitorItemResultModel>(log);

          try {
            // Get our last results if there are any.
            EventLogItemModelFilterImpls fis = this.typeState.GetItemModelFilterImpls(itemModel);
            ILogMonitorFilterImpl<CBEventLogEntry>[] filters = null;
            if (fis != null)
              filters = fis.FilterImpls;

            // Add items to the results
            if (entries.Length == 0) {
              CBEventLogEntry e = new CBEventLogEntry();
              e.SetDateTime(sinceDT);
              erm.AddToLatestEntryList(e);
            }
            else {
              foreach (CBEventLogEntry entry in entries) {
                erm.AddToLatestEntryList(entry);
              }
            }

            bool triggerSet = false;
            if (filters != null) {
              foreach (CBEventLogEntry entry in entries) {
                // The log name is set before the duplicate check, so equality against saved
                // entries sees the same log.
                entry.SetLog(log);

                if (lastRm != null && lastRm.LastEntries != null && lastRm.LastEntries.Contains(entry)) {
                  erm.NumberOfDuplicateEntriesDownloaded++;
                  continue;
                }

                // Parse
                this.ParseEntry(itemModel, entry);

                // Filter
                foreach (ILogMonitorFilterImpl<CBEventLogEntry> filter in filters) {
                  filter.HandleEntry(entry);
                }
              }
            }

            // Excute
            if (fis != null) {
              LogMonitorStatus finalSatus = null;
              if (filters != null) {
                foreach (EventLogMonitorFilterImpl filter in filters) {
                  LogMonitorStatus lmStatus = await filter.ExecuteAsync(ExecutableState.Completed, this);
                  if (lmStatus == null)
                    continue;
                  if (finalSatus == null || lmStatus.State > finalSatus.State)
                    finalSatus = lmStatus;
                }
              }
              if (finalSatus != null) {
                erm.SetDownloadMessage();
                switch (finalSatus.State) {
                  case TriggerLevelTypes.Info:
                    erm.State = ResultState.Warning;
                    break;
                  case TriggerLevelTypes.Major:
                    erm.State = ResultState.Error;
                    break;
                  case TriggerLevelTypes.Critical:
                    erm.State = ResultState.Critical;
                    break;
                  default:
                    erm.State = ResultState.Warning; // Should not happen
                    break;
                }
                erm.TriggerMessage = finalSatus.Message;
                erm.EndTime = DateTime.Now;
                triggerSet = true;
              }
            }

            if (!triggerSet)
              erm.SetDownloadMessage();
            this.Log(Level.Trace, erm.Message);
            var resultItem = new SResultModel(erm);
            rm.Set(resultItem);
            rm.Message = null;
            rm.SetState();
            var omniResult = new SResultModel(rm);
            await this.ProcessResultAsync(omniResult, true, resultItem);
          }
          catch (Exception e) {
            this.Log(e);
          }
        }
        finally {
          this.typeState.UnLock();
        }
      }
      finally {
        // Observers are updated and the monitor is completed even if taking the lock or processing
        // failed.
        MonitorsObject.Instance.OnRunningStateUpdated(this.Host.Id, this.Template.Id,
                                                      new MonitorStatusModel(false, this.State.SResultModel,
                                                                             this.State.LastTimeExecuted,
                                                                             this.State.NextTimeToExecute));
        ManagerObject.Instance.Complete(this);
      }
    }

    #region User Filters

    /// <summary>
    ///   Cached lower case include/excluded users
    /// </summary>
    private List<string> IncludeUsers, ExcludeUsers;

    private LogMonitorModel LogMonitorModel;

    /// <summary>
    /// Builds the lowercase include/exclude lists once. With ValidateADUsers, each entry is
    /// expanded through the directory, and entries that return null contribute nothing.
    /// </summary>
    private void Initialize() {
      LogMonitorModel typeModel = this.LogMonitorModel;
      if (typeModel == null)
        return;
      this.ThrowIfCancellationRequested();

      List<string> includeUsers = new List<string>();
      List<string> excludeUsers = new List<string>();

      // Expand usernames
      if (typeModel.UserFiltersModel.ValidateADUsers) {
        foreach (string user in typeModel.UserFiltersModel.IncludeUsers.Items) {
          this.ThrowIfCancellationRequested();
          List<string> users = DirectoryServicesHelper.GetUserList(null, user, (level, message) => {
            this.Log(level, message);
          });
          if (users != null)
            includeUsers.AddRange(users);
        }
        foreach (string user in typeModel.UserFiltersModel.ExcludeUsers.Items) {
          this.ThrowIfCancellationRequested();
          List<string> users = DirectoryServicesHelper.GetUserList(null, user, (level, message) => {
            this.Log(level, message);
          });
          if (users != null)
            excludeUsers.AddRange(users);
        }
      }
      else {
        includeUsers.AddRange(typeModel.UserFiltersModel.IncludeUsers.Items);
        excludeUsers.AddRange(typeModel.UserFiltersModel.ExcludeUsers.Items);
      }
      this.IncludeUsers = includeUsers.ConvertAll(i => i.ToLower());
      this.ExcludeUsers = excludeUsers.ConvertAll(i => i.ToLower());
    }

    private bool IncludeUser(Dictionary<string, bool> userHash, string user) {
      if (this.IncludeUsers == null || this.ExcludeUsers == null)
        this.Initialize();

      LogMonitorModel typeModel = this.LogMonitorModel;
      if (typeModel == null)
        return false;

      // Empty or null user names are always allowed.
      if (string.IsNullOrEmpty(user))
        return true;

      user = user.ToLower();

      // Validate username exists in AD
      if (typeModel.UserFiltersModel.ValidateADUsers) {
        // The cache avoids repeating directory lookups and log messages for users that no longer
        // exist. Invalid users are excluded regardless of the lists.
        if (!DirectoryServicesHelper.IsADUserValid(userHash, user)) {
          if (Logger.Instance.LogDebug)
            this.Log(Level.Debug, Resources.USER_FILTER_EXCLUDING, Resources.USER, user);
          return false;
        }
      }

      // Allow if included
      if (this.IncludeUsers != null && this.IncludeUsers.Count > 0) {
        bool includedUser = this.IncludeUsers.Contains(user);
        if (includedUser && this.ExcludeUsers != null && this.ExcludeUsers.Count > 0) {
          includedUser = !this.ExcludeUsers.Contains(user);
        }
        if (includedUser && Logger.Instance.LogDebug)
          this.Log(Level.Debug, Resources.USER_FILTER_INCLUDING, Resources.USER, user);
        return includedUser;
      }

      // Otherwise exclude
      if (this.ExcludeUsers != null && this.ExcludeUsers.Count > 0) {
        bool excludedUser = this.ExcludeUsers.Contains(user);
        if (excludedUser && Logger.Instance.LogDebug)
          this.Log(Level.Debug, Resources.USER_FILTER_EXCLUDING, Resources.USER, user);
        return !excludedUser;
      }

      return true;
    }

    #endregion
  }
}
