/*
 * Downloads audit records from Microsoft Graph (directory audits, sign-ins or risk detections) for
 * each configured item, feeds new records to per-item filter implementations, and stores the
 * outcome as result models in shared monitor state. ExecuteWithResult builds one app-only Graph
 * client from the template's client id, tenant and secret, then runs DownloadLog for each enabled
 * item in turn. DownloadLog picks a resume time from the entries kept by the previous run,
 * Download reads records newer than it, and the filters' completed-state statuses decide the
 * item's state. OnTimerCallbackAsync runs separately, evaluating "less than" rules and merging
 * their results into saved state while keeping each item's download counters. Both entry points
 * take typeState's lock first and release it in finally.
 */
using Microsoft.Graph;
using Microsoft.Graph.Auth;
using Microsoft.Identity.Client;
using Logger = XPlatformShared.Logger;
using ServerManagerLibrary;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Threading.Tasks;
using XPlatformServer;
using XPlatformShared;

namespace ServerManagerService
{
    /// <summary>
    /// Monitor that pulls Graph audit logs into the log-monitor filter pipeline and reports
    /// per-item results under the GRAPH_AUDIT_LOG_MONITOR result type.
    /// </summary>
    public class GraphAuditLogMonitor : BaseGraphAuditLogDownloadMonitor
    {
        /// <summary>
        /// Set in Initialize, not in the constructor, so it is null until Initialize has run;
        /// ExecuteWithResult reads credentials and items from it.
        /// </summary>
        private GraphAuditLogMonitorModel typeModel;
        /// <summary>
        /// The base State object viewed as its concrete type; it holds the lock, previous item
        /// results, filter implementations and the last execution time.
        /// </summary>
        private readonly GraphAuditLogMonitorStateDat typeState;
        public GraphAuditLogMonitor(HostModel hostModel, TemplateModel template, DateTime startDateTime, ISenderLogger observer)
            : base(hostModel, template, startDateTime, observer)
        {
            // The cast requires the base class to have created a GraphAuditLogMonitorStateDat; any
            // other state type throws InvalidCastException here.
            this.typeState = (GraphAuditLogMonitorStateDat)State;
        }
        protected override void Initialize(bool controlThread)
        {
            base.Initialize(controlThread);
            // The template's type model is unwrapped twice: first as a LogMonitorModel, then its
            // inner model as this monitor's settings.
            typeModel = (GraphAuditLogMonitorModel)((LogMonitorModel)Template.TypeModel).TypeModel;
        }
        public override ResultTypes ResultType
        {
            get { return ResultTypes.GRAPH_AUDIT_LOG_MONITOR; }
        }
        public override async Task<SResultModel> ExecuteWithResult(object sender)
        {
            // No timeout is given, and a false result throws instead of queuing, so a second
            // manual run reports ALREADY_RUNNING.
            if (!await typeState.LockAsync())
                throw new Exception(Resources.ALREADY_RUNNING);
            try
            {
                // Refresh is done under the lock before any state is read, the same order the
                // timer callback uses.
                typeState.Refresh(this);

                var srm = typeState.SResultModel;
                // When the previous result is not a collection, a fresh result of this type is
                // started. Otherwise it is copied, so earlier item results carry over and are
                // replaced item by item through Set.
                if (!(srm.ResultModel is BaseCollectionResultModel rm))
                    srm = new SResultModel(ResultType);
                else
                    srm = new SResultModel(srm);

                // rm is read again from srm because the pattern variable pointed at the previous
                // model, not at the copy.
                rm = (BaseCollectionResultModel)srm.ResultModel;
                rm.StartTime = DateTime.Now;

                ClientCredentialProvider authenticationProvider = null;
                // OAuth client-credentials flow; the ".default" scope asks for the application
                // permissions granted to the registered app.
                authenticationProvider = new ClientCredentialProvider(
                    ConfidentialClientApplicationBuilder.Create(typeModel.ClientId)
                    .WithTenantId(typeModel.TenantId)
                    .WithClientSecret(typeModel.ClientSecret)
                    .Build(), "https://graph.microsoft.com/.default");
                GraphServiceClient graphClient = new GraphServiceClient(authenticationProvider);

                // Items are awaited one after another and share the single client; a failing item
                // does not stop the loop because DownloadLog catches its own exceptions.
                foreach (GraphAuditLogMonitorItemModel itemModel in typeModel.ItemModels)
                    await ExecuteAsync(graphClient, itemModel, rm);

                // SetState runs only after every item has been set, so the collection state covers
                // the whole run.
                rm.SetState();
                Log(Level.INFO, srm.Message);
                return srm;
            }
            finally
            {
                // Releasing in finally keeps an authentication or download failure from leaving
                // the lock held, which would make later runs throw ALREADY_RUNNING and timer ticks
                // skip.
                typeState.UnLock();
            }
        }

        #region Private Sync Methods
        /// <summary>
        /// Disabled items get no new result and leave rm unchanged.
        /// </summary>
        private async Task ExecuteAsync(GraphServiceClient graphClient, GraphAuditLogMonitorItemModel itemModel, BaseCollectionResultModel rm)
        {
            if (itemModel.Enabled)
            {
                // Cancellation is checked before each item; a canceled item is recorded as
                // CANCELED and nothing is downloaded for it.
                if (!CheckCanceled(rm, itemModel))
                {
                    GraphAuditLogMonitorItemResultModel itemRM = await DownloadLog(graphClient, itemModel);
                    SResultModel srm = new SResultModel(itemRM);
                    rm.Set(srm);
                }
            }
        }
        /// <summary>
        /// Returns true after storing a CANCELED result for the item, so the caller skips the
        /// download.
        /// </summary>
        private bool CheckCanceled(BaseCollectionResultModel typeResultModel, GraphAuditLogMonitorItemModel itemModel)
        {
            if (Canceled)
            {
                SResultModel srm = new SResultModel(new GraphAuditLogMonitorItemResultModel(itemModel.Name, ResultState.CANCELED, Resources.CANCELED));
                typeResultModel.Set(srm);
                return true;
            }
            return false;
        }
        #endregion

        #region Private Async Methods
        /// <summary>
        /// Download errors don't escape this method: they are caught, stored on itemRM.Exception
        /// and logged, and the partly filled itemRM is returned.
        /// </summary>
        private async Task<GraphAuditLogMonitorItemResultModel> DownloadLog(GraphServiceClient graphClient, GraphAuditLogMonitorItemModel itemModel)
        {
            GraphAuditLogMonitorItemResultModel itemRM = new GraphAuditLogMonitorItemResultModel(itemModel.Name);
            try
            {
                Log(itemModel, Level.INFO, Resources.DOWNLOADING);

                List<GraphAuditLogEntry> lastEntries = null;
                // The previous result is looked up by item name; its LastEntries serve both as the
                // resume point and as the set used to drop duplicates.
                GraphAuditLogMonitorItemResultModel prevItemRM = typeState.Get<GraphAuditLogMonitorItemResultModel>(itemModel.Name);
                if (prevItemRM != null)
                    lastEntries = prevItemRM.LastEntries;

                if (lastEntries != null)
                    itemRM.LastEntries = lastEntries.ToList();

                GraphAuditLogEntry lastEntry = null;
                if (lastEntries != null && lastEntries.Count > 0)
                    lastEntry = lastEntries[0];

                DateTime startDT = GetStartDT(itemModel, lastEntry);
                itemRM.DownloadFromDT = startDT;

                // With no filter implementations for the item, entries are still downloaded and
                // counted but not filtered, and no trigger state is set.
                GraphAuditLogItemModelFilterImpls itemModelFilterImpls = typeState.GetItemModelFilterImpls(itemModel);
                ILogMonitorFilterImpl<GraphAuditLogEntry>[] filterImpls = null;
                if (itemModelFilterImpls != null)
                    filterImpls = itemModelFilterImpls.FilterImpls;

                await Download(graphClient, itemModel, itemRM, startDT, filterImpls, lastEntry, lastEntries);

                // Filters are asked for their completed status only when this run wrote at least
                // one entry.
                if (itemRM.NumberOfEntriesWritten > 0)
                {
                    if (itemModelFilterImpls != null)
                    {
                        LogMonitorStatus lmsHighest = null;
                        if (filterImpls != null)
                        {
                            foreach (ILogMonitorFilterImpl<GraphAuditLogEntry> filterImpl in filterImpls)
                            {
                                // Each filter in the list must be a
                                // GraphAuditLogMonitorFilterImpl; any other implementation throws
                                // InvalidCastException, which the catch below records.
                                LogMonitorStatus lms = await ((GraphAuditLogMonitorFilterImpl)filterImpl).ExecuteAsync(ExecutableState.Completed, this);
                                if (lms != null)
                                {
                                    // Keeps the status with the greatest State; on a tie the first
                                    // one stays. Example: INFO, then WARNING, then INFO gives
                                    // WARNING.
                                    if (lmsHighest == null || lms.State > lmsHighest.State)
                                        lmsHighest = lms;
                                }
                            }
                        }

                        if (lmsHighest != null)
                        {
                            itemRM.SetDownloadMessage();
                            // Levels other than INFO and WARNING map to NORMAL, including GOOD.
                            switch (lmsHighest.State)
                            {
                                case TriggerLevelTypes.GOOD:
                                    itemRM.State = ResultState.NORMAL;
                                    break;
                                case TriggerLevelTypes.INFO:
                                    itemRM.State = ResultState.TRIGGERED_INFO;
                                    break;
                                case TriggerLevelTypes.WARNING:
                                    itemRM.State = ResultState.TRIGGERED_WARNING;
                                    break;
                                default:
                                    itemRM.State = ResultState.NORMAL;
                                    break;
                            }
                            itemRM.TriggerMessage = lmsHighest.Message;
                            itemRM.EndTime = DateTime.Now;
                            // This return skips the INFO log written at the end of the try block.
                            return itemRM;
                        }
                        else
                        {
                            lmsHighest = null;
                        }
                    }
                }
                else
                {
                    // When nothing was written, a placeholder entry stamped with startDT is kept,
                    // so the next run resumes from the same time. Example: a first run with no
                    // LastTimeExecuted starts at now; if empty, the next run starts from that
                    // moment, not from LastTimeExecuted.
                    lastEntry = new GraphAuditLogEntry();
                    lastEntry.SetDateTime(startDT);
                    itemRM.AddToLatestEntryList(lastEntry);
                }

                itemRM.SetDownloadMessage();
                Log(itemModel, Level.INFO, itemRM.Message);
            }
            catch (Exception ex)
            {
                // One level of InnerException is unwrapped so the logged message names the
                // underlying error.
                itemRM.Exception = ex.InnerException ?? ex;
                if (Logger.Instance.LogDebug)
                    Log(itemModel, MonitorStatesHelper.MapToLevel(itemRM.State), itemRM.Exception.Message);
                else
                    Log(itemModel, MonitorStatesHelper.MapToLevel(itemRM.State), itemRM.Exception.Message);
            }
            return itemRM;
        }
        /// <summary>
        /// Start time precedence: the kept entry's time, then LastTimeExecuted, then now. A tick
        /// count of 0 counts as unset, and starting at now means older records are not fetched.
        /// </summary>
        private DateTime GetStartDT(GraphAuditLogMonitorItemModel itemModel, GraphAuditLogEntry lastEntry)
        {
            DateTime startDT;
            if (lastEntry != null)
                startDT = new DateTime(lastEntry.DateTime.Ticks);
            else if (!typeState.LastTimeExecuted.HasValue || typeState.LastTimeExecuted.Value.Ticks == 0)
                startDT = DateTime.Now;
            else
                startDT = typeState.LastTimeExecuted.Value;

            Log(Level.INFO, string.Format("{0}  {1}: {2}", Resources.DOWNLOADING, Resources.SINCE, startDT));
            return startDT;
        }
        /// <summary>
        /// Each log type follows the same steps: build an OData filter from startDT, query
        /// ascending by time, and pass every record that is neither old nor a duplicate to the
        /// filters and the kept entry list.
        /// </summary>
        private async Task Download(GraphServiceClient graphClient, GraphAuditLogMonitorItemModel itemModel, GraphAuditLogMonitorItemResultModel itemRM, DateTime startDT, ILogMonitorFilterImpl<GraphAuditLogEntry>[] filterImpls, GraphAuditLogEntry lastEntry, List<GraphAuditLogEntry> lastEntries)
        {
            int entryIndex = 0;
            bool commit = false;
            int commitNum = 0; // start
            switch (itemModel.Type)
            {
                case GraphAuditLogTypes.AZURE_AD:
                    {
                        // "gt" with millisecond UTC formatting; for example, 09:00:00.5 UTC
                        // becomes T09:00:00.500Z after the date.
                        string filter = string.Format("ActivityDateTime gt {0:yyyy-MM-ddTHH:mm:ss.fffZ}", startDT.ToUniversalTime());
                        IAuditLogRootDirectoryAuditsCollectionPage page = null;
                        {
                            try
                            {
                                // Only the records of this returned page are enumerated; no
                                // next-page request is made here.
                                page = await graphClient.AuditLogs.DirectoryAudits.Request().Filter(filter).OrderBy("ActivityDateTime asc").GetAsync();
                            }
                            catch (ServiceException ex)
                            {
                                // The message of a rejected start time is parsed for the minimum
                                // time the service allows, and the query is retried once from it.
                                // If no time is found, or the retry fails, the exception
                                // propagates to DownloadLog.
                                DateTime? newStartDT = GetStartAtFromException("Minimum allowed time for activityDateTime is ", ex);
                                if (newStartDT == null)
                                    throw;
                                else
                                    startDT = newStartDT.Value;

                                filter = string.Format("ActivityDateTime gt {0:yyyy-MM-ddTHH:mm:ss.fffZ}", startDT.ToUniversalTime());
                                page = await graphClient.AuditLogs.DirectoryAudits.Request().Filter(filter).OrderBy("ActivityDateTime asc").GetAsync();
                            }
                            foreach (DirectoryAudit item in page)
                            {
                                // Cancellation during enumeration throws, so the item ends with an
                                // exception instead of a partial normal result.
                                if (Canceled)
                                    throw new OperationCanceledException(Resources.CANCELED);

                                itemRM.NumberOfEntriesDownloaded++;

                                GraphAuditLogEntryEx entry = new GraphAuditLogEntryEx(item);
                                // Records earlier than startDT count as duplicates. Ticks are
                                // compared without regard to DateTimeKind.
                                if (entry.DateTime.Ticks < startDT.Ticks)
                                {
                                    itemRM.NumberOfDuplicateEntriesDownloaded++;
                                    continue;
                                }

                                ParseEntry(itemModel, entry);

                                // These counters are advanced before the duplicate check below.
                                entryIndex++;
                                commitNum++;

                                #region duplicate
                                // A record whose time equals the previous run's newest time can
                                // come back again, since the window starts at that time. Matching
                                // against the entries kept from the last run stops it from
                                // reaching the filters twice. It has already been counted in entryIndex
                                // and commitNum by this point.
                                if (lastEntries != null && lastEntries.Contains(entry))
                                {
                                    itemRM.NumberOfDuplicateEntriesDownloaded++;
                                    continue;
                                }
                                #endregion

                                // Column values are loaded only for entries that go on to the
                                // filters.
                                entry.LoadMetaDataIntoColumnValues(itemModel.Type);

                                if (filterImpls != null)
                                {
                                    foreach (ILogMonitorFilterImpl<GraphAuditLogEntry> filterImpl in filterImpls)
                                        filterImpl.HandleEntry(entry);
                                }
                                itemRM.NumberOfEntriesWritten++;
                                // Entries added here become next run's LastEntries, used both to
                                // resume and to drop repeats.
                                itemRM.AddToLatestEntryList(entry);
                            }
                        }
                        break;
                    }
                // Sign-in records use CreatedDateTime for the filter, the order and the
                // minimum-time message; otherwise the steps match the directory-audit case.
                case GraphAuditLogTypes.AD_LOGON:
                    {
                        string filter = string.Format("CreatedDateTime gt {0:yyyy-MM-ddTHH:mm:ss.fffZ}", startDT.ToUniversalTime());
                        IAuditLogRootSignInsCollectionPage page = null;
                        {
                            try
                            {
                                page = await graphClient.AuditLogs.SignIns.Request().Filter(filter).OrderBy("CreatedDateTime asc").GetAsync();
                            }
                            catch (ServiceException ex)
                            {
                                DateTime? newStartDT = GetStartAtFromException("Minimum allowed time for createdDateTime is ", ex);
                                if (newStartDT == null)
                                    throw;
                                else
                                    startDT = newStartDT.Value;

                                filter = string.Format("CreatedDateTime gt {0:yyyy-MM-ddTHH:mm:ss.fffZ}", startDT.ToUniversalTime());
                                page = await graphClient.AuditLogs.SignIns.Request().Filter(filter).OrderBy("CreatedDateTime asc").GetAsync();
                            }
                            foreach (SignIn item in page)
                            {
                                if (Canceled)
                                    throw new OperationCanceledException(Resources.CANCELED);

                                itemRM.NumberOfEntriesDownloaded++;

                                GraphAuditLogEntryEx entry = new GraphAuditLogEntryEx(item);
                                if (entry.DateTime.Ticks < startDT.Ticks)
                                {
                                    itemRM.NumberOfDuplicateEntriesDownloaded++;
                                    continue;
                                }

                                ParseEntry(itemModel, entry);

                                entryIndex++;
                                commitNum++;

                                #region duplicate
                                if (lastEntries != null && lastEntries.Contains(entry))
                                {
                                    itemRM.NumberOfDuplicateEntriesDownloaded++;
                                    continue;
                                }
                                #endregion

                                entry.LoadMetaDataIntoColumnValues(itemModel.Type);

                                if (filterImpls != null)
                                {
                                    foreach (ILogMonitorFilterImpl<GraphAuditLogEntry> filterImpl in filterImpls)
                                        filterImpl.HandleEntry(entry);
                                }
                                itemRM.NumberOfEntriesWritten++;
                                itemRM.AddToLatestEntryList(entry);
                            }
                        }
                        break;
                    }
                // Risk detections are queried from the graph root, not under AuditLogs, and are
                // keyed on ActivityDateTime like directory audits.
                case GraphAuditLogTypes.RISK_DETECTIONS:
                    {
                        string filter = string.Format("ActivityDateTime gt {0:yyyy-MM-ddTHH:mm:ss.fffZ}", startDT.ToUniversalTime());
                        IGraphServiceRiskDetectionsCollectionPage page = null;
                        {
                            try
                            {
                                page = await graphClient.RiskDetections.Request().Filter(filter).OrderBy("ActivityDateTime asc").GetAsync();
                            }
                            catch (ServiceException ex)
                            {
                                DateTime? newStartDT = GetStartAtFromException("Minimum allowed time for activityDateTime is ", ex);
                                if (newStartDT == null)
                                    throw;
                                else
                                    startDT = newStartDT.Value;

                                filter = string.Format("ActivityDateTime gt {0:yyyy-MM-ddTHH:mm:ss.fffZ}", startDT.ToUniversalTime());
                                page = await graphClient.RiskDetections.Request().Filter(filter).OrderBy("ActivityDateTime asc").GetAsync();
                            }
                            foreach (RiskDetection item in page)
                            {
                                if (Canceled)
                                    throw new OperationCanceledException(Resources.CANCELED);

                                itemRM.NumberOfEntriesDownloaded++;

                                GraphAuditLogEntryEx entry = new GraphAuditLogEntryEx(item);
                                if (entry.DateTime.Ticks < startDT.Ticks)
                                {
                                    itemRM.NumberOfDuplicateEntriesDownloaded++;
                                    continue;
                                }

                                ParseEntry(itemModel, entry);

                                entryIndex++;
                                commitNum++;

                                #region duplicate
                                if (lastEntries != null && lastEntries.Contains(entry))
                                {
                                    itemRM.NumberOfDuplicateEntriesDownloaded++;
                                    continue;
                                }
                                #endregion

                                entry.LoadMetaDataIntoColumnValues(itemModel.Type);

                                if (filterImpls != null)
                                {
                                    foreach (ILogMonitorFilterImpl<GraphAuditLogEntry> filterImpl in filterImpls)
                                        filterImpl.HandleEntry(entry);
                                }
                                itemRM.NumberOfEntriesWritten++;
                                itemRM.AddToLatestEntryList(entry);
                            }
                        }
                        break;
                    }

                default:
                    // An unhandled item type throws here; DownloadLog records it as the item's
                    // exception.
                    throw new NotImplementedException();
            }
            if (commit && itemRM.NumberOfEntriesWritten > 0)
            {
                Log(itemModel, Level.DEBUG, string.Format("Committing {0} entries...", itemRM.NumberOfEntriesWritten));
                // Count and start time go into a dictionary that ToLine turns into the history
                // message text.
                Dictionary<string, object> dict = new Dictionary<string, object>{
            { Resources.COUNT, itemRM.NumberOfEntriesWritten },
            { Resources.SINCE, startDT },
        };
                itemRM.Message = $"{Resources.EVENT_LOG_MONITOR_COMMIT}  {dict.ToLine()}";
                LogToHistory(new SResultModel(itemRM), false);
            }
        }
        /// <summary>
        /// Takes the text between the end of key and the next apostrophe and parses it with
        /// DateTime.TryParse using the current culture. A missing key or closing apostrophe, or
        /// text that doesn't parse, returns null, and the caller then rethrows.
        /// </summary>
        private DateTime? GetStartAtFromException(string key, ServiceException ex)
        {
            if (!ex.Message.Contains(key))
                return null;

            int index = ex.Message.IndexOf(key);
            if (index == -1)
                return null;

            int fromIndex = index + key.Length;
            int toIndex = ex.Message.IndexOf('\'', fromIndex);
            if (toIndex == -1)
                return null;
            if (DateTime.TryParse(ex.Message.Substring(fromIndex, toIndex - fromIndex), out DateTime startDT))
                return startDT;
            return null;
        }
        #endregion

        #region Timer CallBack
        /// <summary>
        /// Waits up to 15000 ms for the lock; if it's still held, for example by a running
        /// download, this tick is skipped and only a debug message is logged.
        /// </summary>
        public async Task OnTimerCallbackAsync(DateTime dt)
        {
            if (!await typeState.LockAsync(15000))
            {
                if (Logger.Instance.LogDebug)
                    Log(Level.DEBUG, Resources.TEMPLATE_LESS_THAN_ERROR_LOCKED);
                return;
            }
            try
            {
                typeState.Refresh(this);

                // Nothing is evaluated while the host or template is disabled or the host is no
                // longer assigned to the template; finally still releases the lock.
                if (!Host.ExecutionEnabledModel.Enabled || !Template.ExecutionEnabledModel.Enabled || !HostsObject.Instance.IsAssignedToTemplate(Host, Template))
                    return;

                List<SResultModel> srms = null;
                bool isTriggered = false;
                // Every item's filter set evaluates its less-than rules at dt; a null status means
                // the set has nothing to report.
                foreach (GraphAuditLogItemModelFilterImpls filterImpls in typeState.FilterImpls)
                {
                    LogMonitorStatus lms = await filterImpls.ExecuteLessThanRulesAsync(dt, this);
                    if (lms != null)
                    {
                        GraphAuditLogMonitorItemResultModel newItemRM = null;
                        // GOOD results carry their text as Message; any other level goes into
                        // TriggerMessage and marks the batch as triggered.
                        if (lms.State == TriggerLevelTypes.GOOD)
                        {
                            newItemRM = new GraphAuditLogMonitorItemResultModel(lms.Log)
                            {
                                Message = lms.Message,
                                State = MonitorStatesHelper.Map(lms.State),
                                EndTime = DateTime.Now
                            };
                        }
                        else
                        {
                            newItemRM = new GraphAuditLogMonitorItemResultModel(lms.Log)
                            {
                                State = MonitorStatesHelper.Map(lms.State),
                                TriggerMessage = lms.Message,
                                EndTime = DateTime.Now
                            };

                            isTriggered = true;
                        }

                        if (srms == null)
                            srms = new List<SResultModel>();

                        srms.Add(new SResultModel(newItemRM));
                    }
                }

                if (srms != null)
                {

                    #region update state and save
                    // The current collection is copied so the saved result keeps items the timer
                    // did not touch.
                    BaseCollectionResultModel rm = State.SResultModel.ResultModel as BaseCollectionResultModel;
                    if (rm == null)
                        rm = new BaseCollectionResultModel();
                    else
                        rm = new BaseCollectionResultModel(rm);
                    foreach (SResultModel srm in srms)
                    {
                        GraphAuditLogMonitorItemResultModel newItemRM = (GraphAuditLogMonitorItemResultModel)srm.ResultModel;
                        // Counters, DownloadFromDT and LastEntries are copied from the stored
                        // result with the same key. Without LastEntries the next download would
                        // lose its resume point and fall back to LastTimeExecuted or now.
                        GraphAuditLogMonitorItemResultModel itemRM = typeState.Get<GraphAuditLogMonitorItemResultModel>(newItemRM.Key);
                        if (itemRM != null)
                        {
                            newItemRM.NumberOfEntriesDownloaded = itemRM.NumberOfEntriesDownloaded;
                            newItemRM.NumberOfDuplicateEntriesDownloaded = itemRM.NumberOfDuplicateEntriesDownloaded;
                            newItemRM.NumberOfEntriesWritten = itemRM.NumberOfEntriesWritten;
                            newItemRM.NumberOfEntriesFiltered = itemRM.NumberOfEntriesFiltered;
                            newItemRM.DownloadFromDT = itemRM.DownloadFromDT;
                            newItemRM.LastEntries = itemRM.LastEntries;
                        }
                        rm.Set(srm);
                    }
                    rm.SetState();
                    SResultModel srmTemp = new SResultModel(rm);
                    // Triggers are recorded only when at least one status was above GOOD.
                    if (isTriggered)
                        State.SetTriggers(srmTemp);
                    // State is saved before listeners are notified with the host and template ids,
                    // so they see the saved result.
                    SaveState(srmTemp);
                    MonitorsObject.Instance.OnStateUpdated(new uint[] { Host.Id, Template.Id }, new MonitorStatusModel(false, State.SResultModel));
                    #endregion
                }
            }
            catch (Exception ex)
            {
                // Errors are logged and not rethrown, so one failing tick does not stop later
                // timer callbacks.
                Log(ex);
            }
            finally
            {
                typeState.UnLock();
            }
        }
        #endregion
    }
}
