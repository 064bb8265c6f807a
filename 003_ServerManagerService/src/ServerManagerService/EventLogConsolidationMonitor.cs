/*
 * Downloads Windows event log entries from a host into a log repository, one configured log at a
 * time, and builds a per-log and combined result for each run. A run either covers every
 * configured log (ExecuteFunctionEx) or one log set from outside (ExecuteFunctionItemEx); both go
 * through DownloadLog, which reads entries through Download and may then back up and clear the
 * source log and evaluate filter rules. The state object cast in the constructor is shared by all
 * entry points: it holds the lock each public path takes and releases in a finally, the stored
 * per-log results whose LastEntries are used to skip entries already saved, and the filter
 * implementations. OnTimerCallbackAsync evaluates less-than rules on a timer without downloading,
 * and SaveEntries writes entries pushed in by a caller rather than read from the host.
 */
extern alias eventing;
using ServerManagerLibrary;
using ServerManagerWindowsLibrary;
using ServerManagerWindowsLibrary.LogRepository;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using eventing::System.Diagnostics.Eventing.Reader;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Threading.Tasks;

namespace ServerManagerService
{
    /// <summary>
    /// Initialize must run before any execute path, because typeModel is only assigned there and
    /// every run reads its item list or settings.
    /// </summary>
    public class EventLogConsolidationMonitor : BaseEventLogDownloadMonitor
    {
        /// <summary>
        /// Null until Initialize assigns it; it supplies the item list, IgnoreNotFoundErrors and
        /// the GetLog lookup used by SaveEntries.
        /// </summary>
        private EventLogConsolidationModel typeModel;
        /// <summary>
        /// Only ever set to true, in ExecuteFunctionItemEx. While true, the clear step in
        /// DownloadLog does not look for an active backup template and clears directly.
        /// </summary>
        private bool calledItemModelExternally;

        /// <summary>
        /// The same object as the base State, held with its concrete type so the lock, Refresh, Get
        /// and filter lookups can be called without casting each time.
        /// </summary>
        private readonly EventLogConsolidationStateDat typeState;

        /// <summary>
        /// Called from Download just before a commit with the host, log name, IsApplicationLog
        /// flag, the buffered entries and PushLogCallbackUserData. Download blocks on the returned
        /// Task, so a callback that throws prevents that commit.
        /// </summary>
        public Func<string, string, bool, List<CBEventLogEntry>, object, Task> PushLogCallback;
        /// <summary>
        /// Passed unchanged as the last argument of PushLogCallback.
        /// </summary>
        public object PushLogCallbackUserData;

        /// <summary>
        /// Created lazily on the first entry written while PushLogCallback is set, holds only
        /// entries that passed deduplication and filters, and is set back to null after the
        /// callback runs.
        /// </summary>
        private List<CBEventLogEntry> pushLogEntries;

        #region initialization

        /// <summary>
        /// The cast of State throws InvalidCastException if the base constructor created a state of
        /// another type.
        /// </summary>
        public EventLogConsolidationMonitor(HostModel hostModel, TemplateModel template, DateTime startDateTime, XPlatformShared.ISenderLogger observer)
            : base(hostModel, template, startDateTime, observer)
        {
            typeState = (EventLogConsolidationStateDat)State;
        }

        /// <summary>
        /// The template's TypeModel is unwrapped twice: first as the log collection model, then as
        /// the consolidation model it contains.
        /// </summary>
        protected override void Initialize(bool controlThread)
        {
            base.Initialize(controlThread);
            typeModel = (EventLogConsolidationModel)((BaseTemplateLogCollectionModel)Template.TypeModel).TypeModel;
        }

        #endregion initialization

        /// <summary>
        /// Used wherever an empty collection result for this monitor is created.
        /// </summary>
        public override ResultTypes ResultType => ResultTypes.EVENT_LOG_CONSOLIDATE_RESULT;

        #region run

        /// <summary>
        /// A null collectionItem means a full run over all configured logs. Otherwise only the
        /// given item is downloaded and merged into the stored result.
        /// </summary>
        public override async Task<SResultModel> ExecuteWithResult(Object sender)
        {
            if (collectionItem == null)
            {
                return await ExecuteFunctionEx();
            }
            return await ExecuteFunctionItemEx();
        }

        /// <summary>
        /// Runs DownloadLog for each configured log in order and adds each item result to one
        /// collection result. A log whose download raises EventLogNotFoundException is skipped with
        /// no entry in the result. That exception only reaches this loop when IgnoreNotFoundErrors
        /// is set; otherwise DownloadLog stores it in the item result.
        /// </summary>
        private async Task<SResultModel> ExecuteFunctionEx()
        {
            SResultModel srm = new SResultModel(ResultType);
            BaseCollectionResultModel rm = (BaseCollectionResultModel)srm.ResultModel;

            // The throw comes before the try, so UnLock in the finally only runs when the lock was
            // actually taken.
            if (!await typeState.LockAsync())
            {
                throw new Exception(Resources.ALREADY_RUNNING);
            }

            try
            {
                typeState.Refresh(this);

                foreach (EventLogConsolidationItemModel itemModel in typeModel.ItemModels)
                {
                    // Once cancelled, every remaining item gets its own CANCELED entry. The loop
                    // keeps going instead of breaking, so the result lists all items.
                    if (CheckCanceled(rm, itemModel))
                    {
                        continue;
                    }

                    // isSecurityLog is instance state rather than a parameter, so it has to be set
                    // for each item before DownloadLog runs.
                    isSecurityLog = itemModel.Name == I18NResources.EVENT_LOG_SECURITY;
                    EventLogConsolidationItemResultModel itemRM;

                    try
                    {
                        itemRM = await DownloadLog(itemModel);
                    }
                    catch (EventLogNotFoundException)
                    {
                        continue;
                    }

                    // A cancel that arrives during the download replaces that item's result with a
                    // CANCELED entry. Entries already committed to the repository stay written.
                    if (CheckCanceled(rm, itemModel))
                    {
                        continue;
                    }

                    rm.Set(new SResultModel(itemRM));
                }

                // Runs once, after every item result has been set.
                rm.SetState();
                Log(XPlatformShared.Level.DEBUG, srm.Message);
            }
            finally
            {
                typeState.UnLock();
            }

            return srm;
        }

        /// <summary>
        /// Returns true and records an Undefined result with the CANCELED message under the item's
        /// name when the monitor is cancelled. Otherwise it changes nothing.
        /// </summary>
        private bool CheckCanceled(BaseCollectionResultModel typeResultModel, EventLogConsolidationItemModel itemModel)
        {
            if (Canceled)
            {
                SResultModel srm = new SResultModel(new EventLogConsolidationItemResultModel(itemModel.Name, ResultState.Undefined, Resources.CANCELED));
                typeResultModel.Set(srm);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Downloads the single item in collectionItem under the lock and sets its result on the
        /// stored collection result. If no collection result is stored yet, it starts from a new
        /// empty one. Unlike the full run, an EventLogNotFoundException rethrown by DownloadLog is
        /// not caught here and reaches the caller.
        /// </summary>
        private async Task<SResultModel> ExecuteFunctionItemEx()
        {
            if (!await typeState.LockAsync())
            {
                throw new Exception(Resources.ALREADY_RUNNING);
            }

            try
            {
                calledItemModelExternally = true;
                EventLogConsolidationItemModel itemModel = (EventLogConsolidationItemModel)collectionItem;
                isSecurityLog = itemModel.Name == I18NResources.EVENT_LOG_SECURITY;
                EventLogConsolidationItemResultModel itemRM = await DownloadLog(itemModel);

                // Also covers a stored result whose model is null or of another type, because the
                // pattern test fails in those cases.
                if (!(typeState.SResultModel.ResultModel is BaseCollectionResultModel typeResultModel))
                {
                    SResultModel srm = new SResultModel(ResultType);
                    typeResultModel = (BaseCollectionResultModel)srm.ResultModel;
                }

                typeResultModel.Set(new SResultModel(itemRM));
                typeResultModel.Message = null;
                typeResultModel.SetState();

                return new SResultModel(typeResultModel);
            }
            finally
            {
                typeState.UnLock();
            }
        }

        #endregion run

        /// <summary>
        /// Handles one log: builds the filter, gets the last saved entries (from the stored state
        /// first, then from the repository), computes the start time, chooses sorted or unsorted
        /// reading, runs Download once or in time batches, then may back up and clear the source
        /// and evaluate filter rules. Most exceptions are caught and stored in the item result
        /// instead of thrown. The only one rethrown is EventLogNotFoundException, and only when
        /// IgnoreNotFoundErrors is set.
        /// </summary>
        private async Task<EventLogConsolidationItemResultModel> DownloadLog(EventLogConsolidationItemModel itemModel)
        {
            EventLogConsolidationItemResultModel itemRM = new EventLogConsolidationItemResultModel(itemModel.Name);
            // Reset for each log because Download reads sortedCount as the entry total when
            // entries are read sorted.
            sortedCount = 0;
            IRepositoryEventLog logRep = null;

            try
            {
                FilterModel fm = null;
                FilterExecuter<CBEventLogEntry> fe = null;

                // A null or zero FilterId means no filter, so fe stays null and every entry passes
                // the filter step in Download.
                if (itemModel.FilterId != null && itemModel.FilterId > 0)
                {
                    fm = FiltersObject.Instance.dat.GetItem(itemModel.FilterId);
                    fe = new FilterExecuter<CBEventLogEntry>(fm);
                }

                if (fm != null)
                {
                    Log(itemModel, XPlatformShared.Level.DEBUG, Resources.DOWNLOADING + "  " + Resources.FILTER + ": " + fm.Name);
                }
                else
                {
                    Log(itemModel, XPlatformShared.Level.DEBUG, Resources.DOWNLOADING);
                }

                List<CBEventLogEntry> lastEntries = null;
                // The previous run's result for the same log name supplies LastEntries. This
                // avoids asking the repository again.
                EventLogConsolidationItemResultModel irm = typeState.Get<EventLogConsolidationItemResultModel>(itemModel.Name);

                if (irm != null)
                {
                    lastEntries = irm.LastEntries;
                }

                // One repository per item, opened with the monitor's cancellation token. The
                // finally below closes and disposes it whether the download succeeds or fails.
                logRep = EventLogRepositoryFactory.Create(Host.Name, itemModel.Name, this, cts.Token);
                logRep.ColumnModels = itemModel.ColumnsModel.Columns;

                // When the stored state has no last entries, the repository is asked instead. A
                // failure is reduced to its innermost exception message and rethrown as a
                // LAST_ENTRY_ERROR.
                if (lastEntries == null)
                {
                    try
                    {
                        lastEntries = logRep.GetLastEntries();
                    }
                    catch (Exception ex)
                    {
                        while (ex.InnerException != null)
                        {
                            ex = ex.InnerException;
                        }

                        throw ExceptionExtensions.Create(Resources.EVENT_LOG_MONITOR_LAST_ENTRY_ERROR, Resources.ERROR, ex.Message);
                    }
                }

                if (lastEntries != null)
                {
                    // ToList gives the item result its own list, so the list it stores is separate
                    // from the one read from state or the repository.
                    itemRM.LastEntries = lastEntries.ToList();
                }

                CBEventLogEntry lastEntry = null;

                // Element 0 is the reference entry. Its time becomes the start time, and in sorted
                // mode a first entry equal to it means nothing new exists.
                if (lastEntries != null && lastEntries.Count > 0)
                {
                    lastEntry = lastEntries[0];
                }

                DateTime startDT = GetStartDT(itemModel, lastEntry);
                itemRM.DownloadFromDT = startDT;

                var fimds = typeState.GetItemModelFilterImpls(itemModel);
                ListSortDirection? sortDirection = null;

                // Descending order is used for file-system repositories or when the item has a
                // less-than filter action. In that mode Download takes the count from sortedCount,
                // does not track record numbers, and checks the first entry against lastEntry.
                if (logRep is FileSystemEventLogRepository || (fimds != null && fimds.ItemModel.ContainsLessThanFilterActionModel))
                {
                    sortDirection = ListSortDirection.Descending;
                }

                ILogMonitorFilterImpl<CBEventLogEntry>[] filterImpls = null;

                if (fimds != null)
                {
                    filterImpls = fimds.FilterImpls;
                }

                Exception exFromBatch = null;

                // Batch mode needs both Batch and a BatchHours value. Otherwise the whole range is
                // read in one Download call.
                if (itemModel.Batch && itemModel.BatchHours != null)
                {
                    TimeSpan ts = TimeSpan.FromHours(itemModel.BatchHours.Value);

                    // Windows continue while the start is not after the item result's StartTime.
                    // Each Download returns the end of its window as the next start, or null to
                    // stop, for example when it finds nothing new.
                    while (startDT <= itemRM.StartTime)
                    {
                        cts.Token.ThrowIfCancellationRequested();

                        try
                        {
                            DateTime? endDT = Download(itemModel, itemRM, startDT, fe, filterImpls, lastEntry, lastEntries, sortDirection, logRep, ts);

                            if (endDT == null)
                            {
                                break;
                            }

                            startDT = endDT.Value;
                        }
                        catch (Exception ex)
                        {
                            // A failing batch stops the loop but is not thrown yet. Committed
                            // earlier batches still go through filter evaluation below, the clear
                            // step is skipped, and the exception is rethrown further down.
                            exFromBatch = ex;
                            break;
                        }
                    }
                }
                else
                {
                    // Passing a null batch span reads everything from startDT in one pass, and the
                    // returned end time is not used. An exception here skips straight to the outer
                    // catch, so the log is not cleared.
                    Download(itemModel, itemRM, startDT, fe, filterImpls, lastEntry, lastEntries, sortDirection, logRep, null);
                }

                if (exFromBatch == null)
                {
                    if (itemModel.Clear)
                    {
                        try
                        {
                            bool clear = true;

                            // Only for full runs: if the host has an active backup item for this
                            // log, the backup runs first. clear then stays true only when the
                            // backup result is Skipped. When the backup did run, this method does
                            // not clear the log.
                            if (!calledItemModelExternally)
                            {
                                TemplateModel backupTemplateModel = HostsObject.Instance.GetActiveEventLogTemplateModel<EventLogBackupItemModel>(Host, TemplateTypes.EventLogBackupItem, itemModel.Name, itemModel.IsApplicationLog, out EventLogBackupItemModel backupItemModel);

                                if (backupItemModel != null)
                                {
                                    Log(itemModel, XPlatformShared.Level.DEBUG, Resources.EVENT_LOG_MONITOR_BACKUP);

                                    try
                                    {
                                        clear = !await Backup(backupTemplateModel, backupItemModel);
                                    }
                                    catch (Exception ex)
                                    {
                                        // A backup failure is wrapped here and then caught by the
                                        // handler below, so it is only logged and does not change
                                        // the item result.
                                        throw ExceptionExtensions.Create(Resources.EVENT_LOG_MONITOR_BACKUP_ERROR, Resources.ERROR, ex.Message);
                                    }
                                }
                            }

                            if (clear)
                            {
                                Log(itemModel, XPlatformShared.Level.INFO, Resources.EVENT_LOG_MONITOR_CLEARING);
                                RemoteEventLogManager.Clear(ManagementScope, Host, itemModel, null, logger);
                                Log(itemModel, XPlatformShared.Level.DEBUG, Resources.CLEARED);
                            }
                        }
                        catch (Exception ex)
                        {
                            // Clear and backup errors are logged at ERROR level but are not stored
                            // on itemRM, so the item can still report success.
                            Log(itemModel, XPlatformShared.Level.ERROR, Resources.EVENT_LOG_MONITOR_CLEAR_ERROR, Resources.ERROR, ex.Message);
                        }
                    }
                }

                // Filter rules are evaluated only when this item wrote at least one entry and
                // filter implementations exist for it. Each implementation runs once with the
                // Completed state.
                if (itemRM.NumberOfEntriesWritten > 0 && fimds != null)
                {
                    LogMonitorStatus status = null;

                    if (filterImpls != null)
                    {
                        foreach (ILogMonitorFilterImpl<CBEventLogEntry> filterImpl in filterImpls)
                        {
                            LogMonitorStatus status2 = await ((EventLogMonitorFilterImpl)filterImpl).ExecuteAsync(ExecutableState.Completed, this);

                            if (status2 != null)
                            {
                                // The kept status is replaced only when the next one's State
                                // compares greater, so on ties the first status returned wins.
                                if (status == null || status2.State > status.State)
                                {
                                    status = status2;
                                }
                            }
                        }
                    }

                    if (status != null)
                    {
                        itemRM.SetDownloadMessage();

                        // Trigger levels map directly to result states. Any other level, including
                        // Normal, becomes Warning.
                        switch (status.State)
                        {
                            case TriggerLevelTypes.Warning:
                                itemRM.State = ResultState.Warning;
                                break;
                            case TriggerLevelTypes.Critical:
                                itemRM.State = ResultState.Critical;
                                break;
                            case TriggerLevelTypes.Triggered:
                                itemRM.State = ResultState.Triggered;
                                break;
                            default:
                                itemRM.State = ResultState.Warning;
                                break;
                        }

                        itemRM.TriggerMessage = status.Message;
                        itemRM.EndTime = DateTime.Now;
                        // This return comes before the batch-error rethrow below, so when a status
                        // is produced the stored batch exception is not raised.
                        return itemRM;
                    }

                    status = null;
                }

                if (exFromBatch != null)
                {
                    itemRM.Message = null;
                    // ExceptionDispatchInfo rethrows with the original stack trace. The catch
                    // below then records it on itemRM after Message has been cleared.
                    ExceptionDispatchInfo.Capture(exFromBatch).Throw();
                }

                itemRM.SetDownloadMessage();
                Log(itemModel, XPlatformShared.Level.DEBUG, itemRM.Message);
                fimds = null;
                filterImpls = null;
                exFromBatch = null;
            }
            catch (Exception ex)
            {
                // Rethrowing lets ExecuteFunctionEx skip this log without a result entry. Without
                // IgnoreNotFoundErrors, a missing log becomes an item error instead.
                if (ex is EventLogNotFoundException && typeModel.IgnoreNotFoundErrors)
                {
                    throw;
                }

                // Only one level is unwrapped: the direct InnerException if there is one,
                // otherwise the exception itself.
                itemRM.Exception = ex.InnerException ?? ex;

                // The stack trace is added only when debug logging is on. The log level follows
                // the item's current result state.
                if (XPlatformShared.Logger.Instance.LogDebug)
                {
                    Log(itemModel, MonitorStatesHelper.MapToLevel(itemRM.State), itemRM.Exception.Message + "\r\n" + ex.StackTrace);
                }
                else
                {
                    Log(itemModel, MonitorStatesHelper.MapToLevel(itemRM.State), itemRM.Exception.Message);
                }
            }
            finally
            {
                // Clears the instance's iteration fields so no reader or enumerator from this log
                // is left for the next item.
                reader = null;
                mgmtObjEnumerator = null;
                drsEnumerator = null;

                if (logRep != null)
                {
                    logRep.CloseSession();
                    logRep.Close();
                    logRep.Dispose();
                }
            }

            return itemRM;
        }

        /// <summary>
        /// Reads entries one at a time through GetNextEntry, drops old, duplicate and filtered
        /// ones, writes the rest in one repository session and commits at the end. It returns the
        /// window end from InitializeEntryIteration, or null when the first sorted entry equals
        /// lastEntry. The finally always closes the session, even after a commit or an exception.
        /// </summary>
        private DateTime? Download(EventLogConsolidationItemModel itemModel, EventLogConsolidationItemResultModel itemRM, DateTime startDT, FilterExecuter<CBEventLogEntry> fe, ILogMonitorFilterImpl<CBEventLogEntry>[] filterImpls, CBEventLogEntry lastEntry, List<CBEventLogEntry> lastEntries, ListSortDirection? sortDirection, IRepositoryEventLog logRep, TimeSpan? batchTimeSpan)
        {
            try
            {
                // Sets up the entry iteration for this window. The value it returns is what the
                // batch loop uses as its next start.
                DateTime? endDT = InitializeEntryIteration(itemModel, sortDirection, startDT, batchTimeSpan);

                cts.Token.ThrowIfCancellationRequested();

                // In sorted mode the total is known before reading, so the downloaded count is set
                // once from sortedCount instead of being incremented per entry.
                if (sortDirection != null)
                {
                    itemRM.NumberOfEntriesDownloaded = (uint)sortedCount;
                    Log(itemModel, XPlatformShared.Level.INFO, "Synchronizing entries and applying filters...");
                }

                CBEventLogEntry entry;
                int c = 0;
                bool transactionStarted = false;
                bool firstEntryFound = false;
                int w = 0;
                int written = 0;
                // Only unsorted reading tracks record numbers, so an entry that appears twice in
                // one pass is written once.
                HashSet<uint> duplicateRecords = sortDirection == null ? (new HashSet<uint>()) : null;

                while ((entry = GetNextEntry(itemModel)) != null)
                {
                    if (Canceled)
                    {
                        throw new OperationCanceledException(Resources.CANCELED);
                    }

                    if (sortDirection == null)
                    {
                        itemRM.NumberOfEntriesDownloaded++;
                    }

                    // Entries strictly older than the start time count as duplicates. An entry at
                    // exactly the start tick passes, for example startDT 10:00:00 keeps an entry
                    // at 10:00:00 and drops one at 09:59:59.
                    if (entry.DateTime.Ticks < startDT.Ticks)
                    {
                        itemRM.NumberOfDuplicateEntriesDownloaded++;
                        continue;
                    }

                    if (sortDirection == null)
                    {
                        if (duplicateRecords.Contains(entry.RecordNumber))
                        {
                            itemRM.NumberOfDuplicateEntriesDownloaded++;
                            continue;
                        }

                        duplicateRecords.Add(entry.RecordNumber);
                    }

                    // c counts toward the next progress message and resets to zero. w is the
                    // running total of accepted entries.
                    c++;
                    w++;

                    // With MESSAGE_OUTPUT_FREQ entries between messages, progress is logged after
                    // that many accepted entries and every multiple after it, and only in unsorted
                    // mode.
                    if (c == MESSAGE_OUTPUT_FREQ)
                    {
                        if (sortDirection == null)
                        {
                            Log(itemModel, XPlatformShared.Level.DEBUG, Resources.EVENT_LOG_MONITOR_DOWNLOADED, Resources.COUNT, w);
                        }

                        c = 0;
                    }

                    if (sortDirection == null)
                    {
                        // Unsorted mode opens the session lazily on the first accepted entry, so a
                        // pass with no new entries never starts one.
                        if (!transactionStarted)
                        {
                            transactionStarted = true;
                            logRep.StartSession();
                        }
                    }
                    else if (!firstEntryFound)
                    {
                        if (lastEntry != null)
                        {
                            if (lastEntry.DateTime.Ticks > entry.DateTime.Ticks)
                            {
                                // The error carries the saved reference entry and the received
                                // entry's time, so both show up in the message.
                                throw ExceptionExtensions.Create(Resources.EVENT_LOG_MONITOR_CLOCK_ERROR, new Dictionary<string, object>
                                {
                                    {
                                        Resources.EVENT_LOG_MONITOR_SAVED_TIME,
                                        lastEntry
                                    },
                                    {
                                        Resources.EVENT_LOG_MONITOR_RECEIVED_TIME,
                                        entry.DateTime
                                    }
                                });
                            }

                            if (entry.Equals(lastEntry))
                            {
                                // Every sorted entry counts as a duplicate. The history entry is
                                // logged and null ends the batch loop with nothing written. The
                                // finally still closes the session.
                                itemRM.NumberOfDuplicateEntriesDownloaded = (uint)sortedCount;
                                itemRM.Message = Resources.EVENT_LOG_MONITOR_ENTRIES_ALREADY_DOWNLOADED;
                                LogToHistory(new SResultModel(itemRM));
                                return null;
                            }
                        }

                        transactionStarted = true;
                        logRep.StartSession();
                        firstEntryFound = true;
                    }

                    // Entries with the same time as the reference entry pass the tick check. Those
                    // already among the last saved entries are dropped here by equality. For
                    // example, with lastEntry at 10:00:00, a 10:00:00 entry already saved is
                    // skipped while a new one at that time is kept.
                    if (lastEntries != null && lastEntries.Contains(entry))
                    {
                        itemRM.NumberOfDuplicateEntriesDownloaded++;
                        continue;
                    }

                    // Entries rejected by the filter are counted as filtered and are neither
                    // buffered nor written.
                    if (fe != null)
                    {
                        if (!fe.IsMatch(entry))
                        {
                            itemRM.NumberOfEntriesFiltered++;
                            continue;
                        }
                    }

                    // Filter implementations see only entries that are about to be written, which
                    // are the ones their later ExecuteAsync evaluation is based on.
                    if (filterImpls != null)
                    {
                        foreach (EventLogMonitorFilterImpl filterImpl in filterImpls)
                        {
                            filterImpl.HandleEntry(entry);
                        }
                    }

                    if (PushLogCallback != null)
                    {
                        if (pushLogEntries == null)
                        {
                            pushLogEntries = new List<CBEventLogEntry>();
                        }

                        pushLogEntries.Add(entry);
                    }

                    // Written in the open session. Nothing becomes permanent until CommitSession
                    // after the loop.
                    logRep.WriteToSession(entry);
                    itemRM.NumberOfEntriesWritten++;
                    written++;
                    itemRM.AddToLatestEntryList(entry);
                }

                // The commit checks itemRM's cumulative written count, which adds up across
                // batches, while the message uses written, this window's count.
                if (transactionStarted)
                {
                    if (itemRM.NumberOfEntriesWritten > 0)
                    {
                        Log(itemModel, XPlatformShared.Level.DEBUG, $"Committing {written} entries...");
                        // The push callback is awaited synchronously before the commit. If it
                        // throws, the commit is skipped and the session is only closed.
                        PushLogCallback?.Invoke(logRep.Host, logRep.LogName, itemModel.IsApplicationLog, pushLogEntries, PushLogCallbackUserData).GetAwaiter().GetResult();
                        pushLogEntries = null;
                        logRep.CommitSession();
                        Dictionary<string, object> logDict = new Dictionary<string, object>();
                        logDict.Add(Resources.COUNT, written);

                        // A window end gives a from-to range in the message. Without one the
                        // message shows only the start time.
                        if (endDT != null)
                        {
                            logDict.Add(Resources.TIME_RANGE, string.Format("{0} - {1}", startDT, endDT.Value));
                        }
                        else
                        {
                            logDict.Add(Resources.SINCE, startDT);
                        }

                        itemRM.Message = Resources.EVENT_LOG_MONITOR_COMMIT + "  " + logDict.ToLine();
                        LogToHistory(new SResultModel(itemRM));
                        // Notifies the log repository for this host and log under the primary data
                        // provider after each commit.
                        LogRepositoryObject.Instance.ItemCreated(new LogRepositoryLogModel(DataProvidersObject.Instance.dat.PrimaryModel.Id, LogTypes.EventLog, Host.Name, itemModel.Name));
                    }
                }

                return endDT;
            }
            finally
            {
                logRep.CloseSession();
            }
        }

        /// <summary>
        /// The last saved entry's time wins. If there is no saved entry, the retention-limited day
        /// count decides: 0 means the last hour only, and any other value goes to GetMinimumTicks.
        /// new DateTime(ticks) yields an Unspecified Kind whatever Kind the entry's time had.
        /// </summary>
        private DateTime GetStartDT(EventLogConsolidationItemModel itemModel, CBEventLogEntry lastEntry)
        {
            DateTime startDT;

            if (lastEntry != null)
            {
                startDT = new DateTime(lastEntry.DateTime.Ticks);
            }
            else
            {
                ushort maxDays = GetMaxDays(itemModel);

                if (maxDays == 0)
                {
                    startDT = DateTime.Now.AddHours(-1);
                }
                else
                {
                    startDT = DateTimeExtensionsEx.GetMinimumTicks(maxDays);
                }
            }

            Log(XPlatformShared.Level.DEBUG, $"{Resources.DOWNLOADING}  {Resources.SINCE}: {startDT}");
            return startDT;
        }

        /// <summary>
        /// Goes through the retention ids in order. The first retention template whose truncate
        /// option is Days or ArchiveSizeExceedsDays decides the result; other options and missing
        /// templates move on to the next id. For example, InitialDownloadDays 30 with MaxDays 7
        /// gives 7, and an archive option with archiving disabled returns 30 without looking
        /// further.
        /// </summary>
        private ushort GetMaxDays(EventLogConsolidationItemModel itemModel)
        {
            foreach (uint retentionId in itemModel.RetentionIds.Ids)
            {
                TemplateModel tm = TemplatesObject.Instance.dat.GetItem(retentionId);

                if (tm != null)
                {
                    if (tm.TypeModel is LogRetentionModel rm)
                    {
                        switch (rm.TruncateOption)
                        {
                            case TruncateOptionTypes.Days:
                                return Math.Min(itemModel.InitialDownloadDays, rm.MaxDays);
                            case TruncateOptionTypes.ArchiveSizeExceedsDays:
                                if (rm.TruncateArchiveEnabled)
                                {
                                    return Math.Min(itemModel.InitialDownloadDays, rm.MaxArchiveDays);
                                }
                                return itemModel.InitialDownloadDays;
                        }
                    }
                }
            }

            return itemModel.InitialDownloadDays;
        }

        /// <summary>
        /// Runs a backup monitor for the item with this monitor's host and logger, registered as a
        /// dependent monitor. It returns false only when the backup result is Skipped.
        /// </summary>
        private async Task<bool> Backup(TemplateModel backupTemplateModel, EventLogBackupItemModel backupItemModel)
        {
            BaseFunctionMonitor monitor = new EventLogBackupMonitor(Host, backupTemplateModel, DateTime.Now, logger);
            ManagerObject.Instance.AddDependentMonitor(monitor);
            await monitor.ExecuteAsync(backupItemModel);

            if (monitor.GetLastResultModel().State == ResultState.Skipped)
            {
                return false;
            }

            return true;
        }

        #region LessThan

        /// <summary>
        /// Timer-driven check of less-than rules at time dt without downloading. If the lock is not
        /// taken within the given wait, this tick is dropped and a message is logged only when
        /// debug logging is on. It does nothing unless the host and template are enabled and the
        /// host is assigned to the template. Exceptions are logged and not thrown.
        /// </summary>
        public async Task OnTimerCallbackAsync(DateTime dt)
        {
            if (!await typeState.LockAsync(15000))
            {
                if (XPlatformShared.Logger.Instance.LogDebug)
                {
                    Log(XPlatformShared.Level.INFO, Resources.TEMPLATE_LESS_THAN_ERROR_LOCKED);
                }

                return;
            }

            try
            {
                // State is refreshed under the lock before the enabled checks, so the early
                // returns below still run after the refresh.
                typeState.Refresh(this);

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

                List<SResultModel> srms = null;
                bool isTriggered = false;

                // Each filter-implementation set may return a status. A set that returns null adds
                // no item result.
                foreach (EventLogItemModelFilterImpls filterImpls in typeState.FilterImpls)
                {
                    LogMonitorStatus status = await filterImpls.ExecuteLessThanRulesAsync(dt, this);

                    if (status != null)
                    {
                        EventLogConsolidationItemResultModel itemRM = null;

                        // A Normal status becomes a plain message. Any other level becomes a
                        // trigger message and marks the run as triggered.
                        if (status.State == TriggerLevelTypes.Normal)
                        {
                            itemRM = new EventLogConsolidationItemResultModel(status.Log)
                            {
                                Message = status.Message,
                                State = MonitorStatesHelper.Map(status.State)
                            };

                            itemRM.EndTime = DateTime.Now;
                        }
                        else
                        {
                            itemRM = new EventLogConsolidationItemResultModel(status.Log)
                            {
                                State = MonitorStatesHelper.Map(status.State),
                                TriggerMessage = status.Message
                            };

                            itemRM.EndTime = DateTime.Now;
                            isTriggered = true;
                        }

                        if (srms == null)
                        {
                            srms = new List<SResultModel>();
                        }

                        srms.Add(new SResultModel(itemRM));
                    }
                }

                if (srms != null)
                {
                    // A new collection model is built from the stored one, or a fresh one when
                    // none is stored, and the new item results are set on it.
                    BaseCollectionResultModel typeResultModel = State.SResultModel.ResultModel as BaseCollectionResultModel;

                    if (typeResultModel == null)
                    {
                        typeResultModel = new BaseCollectionResultModel();
                    }
                    else
                    {
                        typeResultModel = new BaseCollectionResultModel(typeResultModel);
                    }

                    foreach (SResultModel srm in srms)
                    {
                        EventLogConsolidationItemResultModel resultModel = (EventLogConsolidationItemResultModel)srm.ResultModel;

                        // The stored result for the same log supplies the download counts, start
                        // time and last entries, so a rule-only result does not reset the figures
                        // of the last download.
                        EventLogConsolidationItemResultModel irm = typeState.Get<EventLogConsolidationItemResultModel>(resultModel.Key);

                        if (irm != null)
                        {
                            resultModel.NumberOfEntriesDownloaded = irm.NumberOfEntriesDownloaded;
                            resultModel.NumberOfDuplicateEntriesDownloaded = irm.NumberOfDuplicateEntriesDownloaded;
                            resultModel.NumberOfEntriesWritten = irm.NumberOfEntriesWritten;
                            resultModel.NumberOfEntriesFiltered = irm.NumberOfEntriesFiltered;
                            resultModel.DownloadFromDT = irm.DownloadFromDT;
                            resultModel.LastEntries = irm.LastEntries;
                        }

                        typeResultModel.Set(srm);
                    }

                    typeResultModel.EndTime = DateTime.Now;
                    typeResultModel.SetState();
                    SResultModel typeSRM = new SResultModel(typeResultModel);

                    // Triggers are set only when at least one status was above Normal.
                    if (isTriggered)
                    {
                        State.SetTriggers(typeSRM);
                    }

                    SaveState(typeSRM, false);
                    // Listeners are told about the updated state for this host and template pair
                    // after it has been saved.
                    MonitorsObject.Instance.OnStateUpdated(new uint[]{ Host.Id, Template.Id }, new MonitorStatusModel(false, State.SResultModel));
                }
            }
            catch (Exception ex)
            {
                Log(XPlatformShared.Level.ERROR, ex.Message);
            }
            finally
            {
                typeState.UnLock();
            }
        }

        /// <summary>
        /// Writes entries that a caller pushes for a named log, instead of reading them from the
        /// host, using the same deduplication, filters and filter rules as a download. Unlike
        /// Download, it does not compare entry times with a start time and does not track record
        /// numbers. An empty array writes nothing, still logs history and processes a result saying
        /// the entries were already downloaded.
        /// </summary>
        public async Task SaveEntries(string log, CBEventLogEntry[] entries)
        {
            // The monitor is registered before the lock is attempted, and the outer finally always
            // calls Complete. This keeps the two paired even when the lock fails or an error is
            // thrown.
            ManagerObject.Instance.AddMonitor(this);

            try
            {
                if (!await typeState.LockAsync())
                {
                    throw new Exception(Resources.ALREADY_RUNNING);
                }

                try
                {
                    SResultModel srm = typeState.SResultModel;

                    // A stored collection result is wrapped in a new SResultModel. Otherwise an
                    // empty one is created. Either way resultModel is read back from srm on the
                    // next step.
                    if (!(srm.ResultModel is BaseCollectionResultModel resultModel))
                    {
                        srm = new SResultModel(ResultType);
                    }
                    else
                    {
                        srm = new SResultModel(srm);
                    }

                    resultModel = (BaseCollectionResultModel)srm.ResultModel;
                    resultModel.StartTime = DateTime.Now;
                    EventLogConsolidationItemModel itemModel = typeModel.GetLog(log);

                    // An unknown log name throws before any repository is opened.
                    if (itemModel == null)
                    {
                        throw new KeyNotFoundException();
                    }

                    EventLogConsolidationItemResultModel irm = new EventLogConsolidationItemResultModel(itemModel.Name);
                    List<CBEventLogEntry> lastEntries = null;
                    EventLogConsolidationItemResultModel st = typeState.Get<EventLogConsolidationItemResultModel>(log);

                    if (st != null)
                    {
                        lastEntries = st.LastEntries;
                    }

                    IRepositoryEventLog logRep = null;

                    // A repository is opened only to read the last saved entries, and only when
                    // the state has none and there is something to write. It is closed and
                    // disposed at once, and a second one is opened for writing.
                    if (lastEntries == null && entries.Length > 0)
                    {
                        logRep = EventLogRepositoryFactory.Create(Host.Name, log, this, cts.Token);
                        logRep.ColumnModels = itemModel.ColumnsModel.Columns;

                        try
                        {
                            lastEntries = logRep.GetLastEntries();
                        }
                        catch (Exception ex)
                        {
                            while (ex.InnerException != null)
                            {
                                ex = ex.InnerException;
                            }

                            throw ExceptionExtensions.Create(Resources.EVENT_LOG_MONITOR_LAST_ENTRY_ERROR, Resources.ERROR, ex.Message);
                        }
                        finally
                        {
                            logRep.Close();
                            logRep.Dispose();
                        }
                    }

                    if (lastEntries != null)
                    {
                        irm.LastEntries = lastEntries.ToList();
                    }

                    CBEventLogEntry lastEntry = null;

                    if (lastEntries != null && lastEntries.Count > 0)
                    {
                        lastEntry = lastEntries[0];
                    }

                    FilterModel fm = null;
                    FilterExecuter<CBEventLogEntry> fe = null;

                    if (itemModel.FilterId != null && itemModel.FilterId > 0)
                    {
                        fm = FiltersObject.Instance.dat.GetItem(itemModel.FilterId);
                        fe = new FilterExecuter<CBEventLogEntry>(fm);
                    }

                    if (fm != null)
                    {
                        Log(itemModel, XPlatformShared.Level.INFO, Resources.EVENT_LOG_MONITOR_RECEIVED_ENTRIES + " " + Resources.FILTER + ": " + fm.Name);
                    }
                    else
                    {
                        Log(itemModel, XPlatformShared.Level.INFO, Resources.EVENT_LOG_MONITOR_RECEIVED_ENTRIES);
                    }

                    isSecurityLog = itemModel.Name == I18NResources.EVENT_LOG_SECURITY;
                    var fimds = typeState.GetItemModelFilterImpls(itemModel);
                    ILogMonitorFilterImpl<CBEventLogEntry>[] filterImpls = null;

                    if (fimds != null)
                    {
                        filterImpls = fimds.FilterImpls;
                    }

                    logRep = EventLogRepositoryFactory.Create(Host.Name, log, this, cts.Token);
                    logRep.ColumnModels = itemModel.ColumnsModel.Columns;
                    irm.NumberOfEntriesDownloaded = (uint)entries.Length;

                    try
                    {
                        bool transactionStarted = false;

                        foreach (CBEventLogEntry entry in entries)
                        {
                            if (cts.IsCancellationRequested)
                            {
                                throw new OperationCanceledException();
                            }

                            // Each entry is stamped with the requested log name before it is
                            // compared or written.
                            entry.Log = log;

                            // Only the first entry is checked against the reference entry. If they
                            // are equal, the whole batch counts as duplicates and the loop ends
                            // before a session is opened.
                            if (!transactionStarted)
                            {
                                if (lastEntry != null)
                                {
                                    if (entry.Equals(lastEntry))
                                    {
                                        irm.NumberOfDuplicateEntriesDownloaded = (uint)entries.Length;
                                        irm.Message = Resources.EVENT_LOG_MONITOR_ENTRIES_ALREADY_DOWNLOADED;
                                        break;
                                    }
                                }

                                logRep.StartSession();
                                transactionStarted = true;
                            }

                            // After the first entry, duplicates are found only by equality with
                            // the last saved entries.
                            if (lastEntries != null)
                            {
                                if (lastEntries.Contains(entry))
                                {
                                    irm.NumberOfDuplicateEntriesDownloaded++;
                                    continue;
                                }
                            }

                            if (fe != null)
                            {
                                if (!fe.IsMatch(entry))
                                {
                                    irm.NumberOfEntriesFiltered++;
                                    continue;
                                }
                            }

                            if (filterImpls != null)
                            {
                                foreach (EventLogMonitorFilterImpl filterImpl in filterImpls)
                                {
                                    filterImpl.HandleEntry(entry);
                                }
                            }

                            logRep.WriteToSession(entry);
                            irm.NumberOfEntriesWritten++;
                            irm.AddToLatestEntryList(entry);
                        }

                        // With nothing written, which includes an empty array and the
                        // already-downloaded case, no commit happens and the message says the
                        // entries were already downloaded.
                        if (irm.NumberOfEntriesWritten > 0)
                        {
                            Log(itemModel, XPlatformShared.Level.INFO, $"Committing {irm.NumberOfEntriesWritten} entries...");
                            logRep.CommitSession();
                            Dictionary<string, object> logDict = new Dictionary<string, object>();
                            logDict.Add(Resources.COUNT, irm.NumberOfEntriesWritten);

                            if (lastEntry != null)
                            {
                                logDict.Add(Resources.SINCE, lastEntry.DateTime);
                            }

                            irm.Message = Resources.EVENT_LOG_MONITOR_COMMIT + "  " + logDict.ToLine();
                        }
                        else
                        {
                            irm.Message = Resources.EVENT_LOG_MONITOR_ENTRIES_ALREADY_DOWNLOADED;
                        }

                        // History is logged and the repository notified whether or not anything
                        // was committed.
                        LogToHistory(new SResultModel(irm), true);
                        LogRepositoryObject.Instance.ItemCreated(new LogRepositoryLogModel(DataProvidersObject.Instance.dat.PrimaryModel.Id, LogTypes.EventLog, Host.Name, itemModel.Name));
                        bool triggerFilterActions = false;

                        // Same rule evaluation as in DownloadLog: the greatest status State wins
                        // and maps to the item state. Here it only sets a flag, so the result is
                        // still merged and processed below.
                        if (irm.NumberOfEntriesWritten > 0 && fimds != null)
                        {
                            LogMonitorStatus status = null;

                            if (filterImpls != null)
                            {
                                foreach (ILogMonitorFilterImpl<CBEventLogEntry> filterImpl in filterImpls)
                                {
                                    LogMonitorStatus status2 = await ((EventLogMonitorFilterImpl)filterImpl).ExecuteAsync(ExecutableState.Completed, this);

                                    if (status2 != null)
                                    {
                                        if (status == null || status2.State > status.State)
                                        {
                                            status = status2;
                                        }
                                    }
                                }
                            }

                            if (status != null)
                            {
                                irm.SetDownloadMessage();

                                switch (status.State)
                                {
                                    case TriggerLevelTypes.Warning:
                                        irm.State = ResultState.Warning;
                                        break;
                                    case TriggerLevelTypes.Critical:
                                        irm.State = ResultState.Critical;
                                        break;
                                    case TriggerLevelTypes.Triggered:
                                        irm.State = ResultState.Triggered;
                                        break;
                                    default:
                                        irm.State = ResultState.Warning;
                                        break;
                                }

                                triggerFilterActions = true;
                                irm.TriggerMessage = status.Message;
                                irm.EndTime = DateTime.Now;
                            }

                            status = null;
                        }

                        // SetDownloadMessage is called here only when no filter status was
                        // produced. That case already called it in the branch above.
                        if (!triggerFilterActions)
                        {
                            irm.SetDownloadMessage();
                        }

                        SResultModel itemSRM = new SResultModel(irm);
                        resultModel.Set(itemSRM);
                        resultModel.Message = null;
                        resultModel.SetState();
                        srm = new SResultModel(resultModel);
                        // The combined result is processed together with this log's item result.
                        await ProcessResultAsync(srm, true, itemSRM);
                    }
                    catch (Exception ex)
                    {
                        Log(XPlatformShared.Level.ERROR, ex.Message);
                        throw;
                    }
                    finally
                    {
                        logRep.CloseSession();
                        logRep.Close();
                    }

                    resultModel = null;
                    irm = null;
                    logRep = null;
                }
                finally
                {
                    typeState.UnLock();
                }
            }
            finally
            {
                // Runs on every path, including a failed lock or an unknown log: listeners get the
                // running state and next run time, and the manager is told the monitor is done.
                MonitorsObject.Instance.OnRunningStateUpdated(Host.Id, Template.Id, new MonitorStatusModel(false, State.SResultModel, State.LastTimeExecuted, State.NextTimeToExecute));
                ManagerObject.Instance.Complete(this);
            }
        }

        #endregion
    }
}
