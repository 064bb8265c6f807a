/*
 * Downloads Microsoft Graph directory audits, sign-ins and risk detections for each configured
 * item into a log repository, resuming from the last stored entry and recording counts and trigger
 * states in a collection result. A run enters through ExecuteWithResult, which runs every item or
 * just the current collection item; each path goes through ExecuteAsync, DownloadLog and Download.
 * Both run paths and the timer callback take the same lock on typeState, which also carries the
 * previous per-item results and the trigger filter instances. Initialize must run before any
 * execution because it sets typeModel, which holds the credentials and item list.
 * OnTimerCallbackAsync separately evaluates time-based "less than" trigger rules and merges their
 * outcome into the saved state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Threading.Tasks;
using Microsoft.Graph;
using Microsoft.Graph.Auth;
using Microsoft.Identity.Client;
using Logger = XPlatformShared.Logger;
using ServerManagerLibrary;
using ServerManagerWindowsLibrary;
using ServerManagerWindowsLibrary.LogRepository;
using XPlatformShared;

namespace ServerManagerService
{
    public class GraphAuditLogConsolidationMonitor : BaseGraphAuditLogDownloadMonitor
    {
        /// <summary>
        /// Assigned in Initialize rather than in the constructor, so it is null until Initialize
        /// has run.
        /// </summary>
        GraphAuditLogConsolidationModel typeModel;
        /// <summary>
        /// The base State viewed as the consolidation-specific state; it supplies the run lock, the
        /// previous item results and the filter instances.
        /// </summary>
        readonly GraphAuditLogConsolidationStateDat typeState;

        public GraphAuditLogConsolidationMonitor(HostModel hostModel, TemplateModel template, DateTime startDateTime, ISenderLogger observer) :
            base(hostModel, template, startDateTime, observer)
        {             
            // The cast throws InvalidCastException if the base class created a state of another
            // type.
            typeState = (GraphAuditLogConsolidationStateDat)State;
        }

        protected override void Initialize(bool controlThread)
        {
            base.Initialize(controlThread);

            // Two levels of unwrapping: the template's model is a LogConsolidationModel whose own
            // TypeModel holds the Graph settings; either cast throws if the template is of another
            // kind.
            typeModel = (GraphAuditLogConsolidationModel)((LogConsolidationModel)Template.TypeModel).TypeModel;
        }
        
        public override ResultTypes ResultType
        {
            get
            {
                return ResultTypes.TGACMON;
            }
        }

        /// <summary>
        /// A null collectionItem means a full run over all items; otherwise only that single item
        /// is downloaded.
        /// </summary>
        public override async Task<SResultModel> ExecuteWithResult(object sender)
        {
            if (collectionItem == null)
                return await ExecuteFunctionEx();
            else
                return await ExecuteFunctionItemEx();
        }

        async Task<SResultModel> ExecuteFunctionEx()
        {
            // The lock is taken before the try, so when it cannot be obtained the exception leaves
            // without calling UnLock on a lock this call never held.
            if (!await typeState.LockAsync())
                throw new Exception(Resources.ALREADY_RUNNING);

            try
            {
                // Refresh is called before the stored result is read below.
                typeState.Refresh(this);                

                // The new result is built from the stored one when it is a collection result, and
                // from scratch otherwise (for example on the first run).
                var srm = typeState.SResultModel;
                BaseCollectionResultModel rm= srm.ResultModel as BaseCollectionResultModel;
                if (rm == null)
                    srm = new SResultModel(ResultType);
                else
                    srm = new SResultModel(srm);

                rm = (BaseCollectionResultModel)srm.ResultModel;
                rm.StartTime = DateTime.Now;

                // App-only client-credentials authentication from the item settings; the client is
                // built per run and shared by all items.
                var credentialProvider = new ClientCredentialProvider(ConfidentialClientApplicationBuilder.Create(typeModel.ClientId)
                    .WithTenantId(typeModel.TenantId)
                    .WithClientSecret(typeModel.ClientSecret)
                    .Build(), "https://graph.microsoft.com/.default");

                var graphClient = new GraphServiceClient(credentialProvider);

                // Items are awaited one after another, so they never download concurrently against
                // the same client.
                foreach (var itemModel in typeModel.ItemModels)
                    await ExecuteAsync(graphClient, itemModel, rm);
                    
                // SetState is called only after every item result has been Set, so it sees all of
                // them.
                rm.SetState();
                Log(Level.INFO, srm.Message);

                return srm;
            }
            finally
            {
                // Released in finally so a failing item or Graph call cannot leave the state
                // locked for later runs and for the timer callback.
                typeState.UnLock();
            }
        }

        async Task ExecuteAsync(GraphServiceClient graphClient, GraphAuditLogConsolidationItemModel itemModel, BaseCollectionResultModel rm)
        {
            // Disabled items add no entry to the result at all, while cancelled ones add a
            // CANCELLED entry through CheckCanceled.
            if (!itemModel.Enabled)
                return;

            if (CheckCanceled(rm, itemModel))
                return;

            var itemRM = await DownloadLog(graphClient, itemModel);
            // DownloadLog catches its own exceptions, so a failing item is recorded here with its
            // exception instead of stopping the loop.
            rm.Set(new SResultModel(itemRM));
        }      

        async Task<SResultModel> ExecuteFunctionItemEx()
        {
            if (!await typeState.LockAsync())
                throw new Exception(Resources.ALREADY_RUNNING);

            try
            {
                // Same credential setup as the full run; this path does not call typeState.Refresh
                // first.
                var credentialProvider = new ClientCredentialProvider(ConfidentialClientApplicationBuilder.Create(typeModel.ClientId)
                    .WithTenantId(typeModel.TenantId)
                    .WithClientSecret(typeModel.ClientSecret)
                    .Build(), "https://graph.microsoft.com/.default");

                var graphClient = new GraphServiceClient(credentialProvider);

                // The cast throws if the current collection item is not a Graph consolidation
                // item.
                var itemModel = (GraphAuditLogConsolidationItemModel)collectionItem;

                // Unlike the full run, the stored collection result is used directly rather than
                // through a new SResultModel built from it, and a fresh one is built only when
                // none exists.
                var rm = typeState.SResultModel.ResultModel as BaseCollectionResultModel;
                if (rm == null) 
                {
                    var srm = new SResultModel(ResultType);
                    rm = (BaseCollectionResultModel)srm.ResultModel;
                }

                await ExecuteAsync(graphClient, itemModel, rm);
                // The message is cleared before SetState, and only this item's result has changed.
                rm.Message = null;
                rm.SetState();

                return new SResultModel(rm);
            }
            finally
            {
                typeState.UnLock();
            }
        }

        bool CheckCanceled(BaseCollectionResultModel typeResultModel, GraphAuditLogConsolidationItemModel itemModel)
        {
            // Cancellation is checked once per item before its download; cancellation during a
            // download is handled by Download throwing OperationCanceledException.
            if (Canceled)
            {                
                var fileRM = new GraphAuditLogConsolidationItemResultModel(itemModel.Name, ResultState.CANCELLED, Resources.CANCELED);
                var srm = new SResultModel(fileRM);
                typeResultModel.Set(srm);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Exceptions are caught and recorded on the result rather than thrown, and the repository
        /// opened here is always closed in the finally block.
        /// </summary>
        async Task<GraphAuditLogConsolidationItemResultModel> DownloadLog(GraphServiceClient graphClient, GraphAuditLogConsolidationItemModel itemModel)
        {
            var itemRM = new GraphAuditLogConsolidationItemResultModel(itemModel.Name);
            IRepositoryGraphAuditLog logRep = null;

            try
            {
                FilterModel fm = null;
                FilterExecuter<GraphAuditLogEntry> fe = null;
                // A FilterId of 0 means no saved filter; fe then stays null and every entry passes
                // that stage.
                if (itemModel.FilterId > 0)
                {
                    fm = FiltersObject.Instance.dat.GetItem(itemModel.FilterId);
                    fe = new FilterExecuter<GraphAuditLogEntry>(fm);
                }

                if (fm != null)
                    Log(itemModel, Level.INFO, $"{Resources.DOWNLOADING}  {Resources.FILTER}: {fm.Name}");
                else
                    Log(itemModel, Level.INFO, Resources.DOWNLOADING);

                // The resume point comes from the item result kept in state; only if there is none
                // is it read back from the repository.
                List<GraphAuditLogEntry> lastEntries = null;
                var stateItemRM = typeState.Get<GraphAuditLogConsolidationItemResultModel>(itemModel.Name);
                if (stateItemRM != null)
                    lastEntries = stateItemRM.LastEntries;

                // A new repository is opened per item download and uses the monitor's cancellation
                // token.
                logRep = GraphAuditLogRepositoryFactory.Create(typeModel.Host, itemModel.Name, this, cts.Token);
                logRep.ColumnModels = itemModel.ColumnsModel.Columns;

                if (lastEntries == null)
                {
                    try
                    {
                        lastEntries = logRep.GetLastEntries();
                    }
                    catch (Exception ex)
                    {
                        // Only the innermost exception's message is kept, wrapped in a last-entry
                        // error that the outer catch records.
                        while (ex.InnerException != null)
                            ex = ex.InnerException;

                        throw ExceptionExtensions.Create(Resources.EVENT_LOG_MONITOR_LAST_ENTRY_ERROR, Resources.ERROR, ex.Message);
                    }
                }

                if (lastEntries != null)
                    itemRM.LastEntries = lastEntries.ToList();

                // The first element is used as the resume point; an empty or null list means a
                // first download based on the configured days.
                GraphAuditLogEntry lastEntry = 
                    lastEntries != null && lastEntries.Any() ? lastEntries.First() : null;

                var startDT = GetStartDT(itemModel, lastEntry);
                itemRM.DownloadFromDT = startDT;

                // Trigger filter instances for this item come from state and may be null, in which
                // case no trigger evaluation happens.
                var itemModelFilterImpls = typeState.GetItemModelFilterImpls(itemModel);
                ILogMonitorFilterImpl<GraphAuditLogEntry>[] filterImpls = null;
                if (itemModelFilterImpls != null)
                    filterImpls = itemModelFilterImpls.FilterImpls;

                await Download(graphClient, itemModel, itemRM, startDT, fe, filterImpls, 
                    lastEntry, lastEntries, logRep);

                // Triggers are evaluated only when at least one entry was written in this run.
                if (itemRM.NumberOfEntriesWritten > 0)
                {
                    if (itemModelFilterImpls != null)
                    {
                        LogMonitorStatus highestStatus = null;
                        if (filterImpls != null)
                        {
                            foreach (var fi in filterImpls)
                            {
                                // Each filter gets a Completed call; the status with the largest
                                // TriggerLevelTypes value wins, and on a tie the earlier filter's
                                // status is kept.
                                var status = await ((GraphAuditLogMonitorFilterImpl)fi).ExecuteAsync(ExecutableState.Completed, this);
                                if (status != null)
                                {
                                    if (highestStatus == null || status.State > highestStatus.State)
                                        highestStatus = status;
                                }
                            }
                        }

                        if (highestStatus != null)
                        {
                            itemRM.SetDownloadMessage();
                            // Any level not listed here, NONE included, maps to WARNING.
                            switch (highestStatus.State)
                            {
                                case TriggerLevelTypes.GREATER_THAN_WARNING:
                                    itemRM.State = ResultState.WARNING;
                                break;

                                case TriggerLevelTypes.GREATER_THAN_ERROR:
                                    itemRM.State = ResultState.ERROR;
                                break;

                                case TriggerLevelTypes.GREATER_THAN_CRITICAL:
                                    itemRM.State = ResultState.CRITICAL;
                                break;

                                default:
                                    itemRM.State = ResultState.WARNING;
                                break;
                            }

                            itemRM.TriggerMessage = highestStatus.Message;
                            itemRM.EndTime = DateTime.Now;
                            // Returning here skips the info log at the end, but the finally block
                            // still closes the repository.
                            return itemRM;
                        }
                    }
                }

                itemRM.SetDownloadMessage();
                Log(itemModel, Level.INFO, itemRM.Message);
            }
            catch (Exception ex)
            {
                // Only one level of inner exception is unwrapped.
                itemRM.Exception = ex.InnerException ?? ex;

                if (Logger.Instance.LogDebug)
                    Log(itemModel, MonitorStatesHelper.MapToLevel(itemRM.State), itemRM.Exception.Message);
                else
                    Log(itemModel, MonitorStatesHelper.MapToLevel(itemRM.State), itemRM.Exception.Message);
            }
            finally
            {
                if (logRep != null)
                {
                    // Session, connection and object are closed in this order even when an
                    // exception ended the download before a commit.
                    logRep.CloseSession();
                    logRep.Close();
                    logRep.Dispose();
                }
            }

            return itemRM;
        }

        /// <summary>
        /// Resumes at the last entry's time when there is one, otherwise goes back the number of
        /// days from GetMaxDays.
        /// </summary>
        DateTime GetStartDT(GraphAuditLogConsolidationItemModel itemModel, GraphAuditLogEntry lastEntry)
        {
            DateTime startDT;

            if (lastEntry != null)
                startDT = new DateTime(lastEntry.DateTime.Ticks);
            else
            {
                var fileInitialDownloadDays = GetMaxDays(itemModel);

                // Zero days is raised to 1, so a first run always reaches back at least one day.
                if (fileInitialDownloadDays == 0) 
                    fileInitialDownloadDays = 1;

                startDT = fileInitialDownloadDays.GetMinimumTicks();
            }

            Log(Level.INFO, $"{Resources.DOWNLOADING}  {Resources.SINCE}: {startDT}");

            return startDT;
        }

        /// <summary>
        /// The first linked retention template that resolves to a LogRetentionModel with a MAX_DAYS
        /// or MAX_ARCHIVE_DAYS option decides the result; missing templates, other model types and
        /// other truncate options are skipped.
        /// </summary>
        ushort GetMaxDays(GraphAuditLogConsolidationItemModel itemModel)
        {
            foreach (uint retentionTemplateId in itemModel.RetentionIds.Ids)
            {
                TemplateModel retentionTemplate = TemplatesObject.Instance.dat.GetItem(retentionTemplateId);
                if (retentionTemplate == null)
                    continue;

                var retentionModel = retentionTemplate.TypeModel as LogRetentionModel;
                if (retentionModel == null)
                    continue;

                switch (retentionModel.TruncateOption)
                {
                    case TruncateOptionTypes.MAX_DAYS:
                        // Caps the initial download at the retention limit: with
                        // InitialDownloadDays 30 and MaxDays 7 this returns 7, and with MaxDays 60
                        // it returns 30.
                        return Math.Min(itemModel.InitialDownloadDays, retentionModel.MaxDays);

                    case TruncateOptionTypes.MAX_ARCHIVE_DAYS:
                        // Archive days cap the value only when archive truncation is enabled;
                        // otherwise the configured initial days are returned unchanged.
                        if (retentionModel.TruncateArchiveEnabled)
                            return Math.Min(itemModel.InitialDownloadDays, retentionModel.MaxArchiveDays);
                        else
                            return itemModel.InitialDownloadDays;
                }
            }

            return itemModel.InitialDownloadDays;
        }

        /// <summary>
        /// The three cases differ only in the Graph collection queried and the date field filtered
        /// on; any other log type throws NotSupportedException, which DownloadLog records.
        /// </summary>
        async Task Download(GraphServiceClient graphClient, GraphAuditLogConsolidationItemModel itemModel, 
            GraphAuditLogConsolidationItemResultModel itemRM, DateTime startDT,
            FilterExecuter<GraphAuditLogEntry> fe, ILogMonitorFilterImpl<GraphAuditLogEntry>[] filterImpls,
            GraphAuditLogEntry lastEntry, List<GraphAuditLogEntry> lastEntries, IRepositoryGraphAuditLog logRep)
        {
            uint entryIndex = 0;
            bool sessionStarted = false;
            var batchEntryIndex = 0;
            
            switch (itemModel.Type)
            {
                case GraphAuditLogTypes.DIRECTORY_AUDIT:
                {
                    // The query asks for entries strictly after startDT, converted to UTC and
                    // formatted to millisecond precision, oldest first.
                    var filter = string.Format("ActivityDateTime gt {0:yyyy-MM-ddTHH:mm:ss.fffZ}", startDT.ToUniversalTime());

                    IAuditLogRootDirectoryAuditsCollectionPage logs = null;
                    try
                    {
                        logs = await graphClient.AuditLogs.DirectoryAudits
                            .Request()
                            .Filter(filter)
                            .OrderBy("ActivityDateTime asc")
                            .GetAsync();
                    }
                    catch (ServiceException exception)
                    {
                        // When Graph rejects a start time as too old, the minimum allowed time is
                        // parsed from the error message and the query is retried once from there;
                        // otherwise the original exception is rethrown with its stack trace
                        // preserved.
                        var newStartDT = GetStartAtFromException("Minimum allowed time for activityDateTime is ", exception);
                        if (newStartDT == null)
                            ExceptionDispatchInfo.Capture(exception).Throw();

                        // The adjusted start also drives the tick comparison below and the Since
                        // value in the commit message.
                        startDT = (DateTime)newStartDT;

                        filter = string.Format("ActivityDateTime gt {0:yyyy-MM-ddTHH:mm:ss.fffZ}", startDT.ToUniversalTime());
                        logs = await graphClient.AuditLogs.DirectoryAudits
                            .Request()
                            .Filter(filter)
                            .OrderBy("ActivityDateTime asc")
                            .GetAsync();
                    }

                    foreach (var item in logs)
                    {
                        // Thrown inside the loop, so no commit happens for this item; DownloadLog
                        // records the exception.
                        if (Canceled)
                            throw new OperationCanceledException(Resources.CANCELED);

                        itemRM.NumberOfEntriesDownloaded++;

                        var entry = new GraphAuditLogEntryEx(item);
                        var entryDT = entry.DateTime;

                        // Entries earlier than the start count as duplicates; an entry at exactly
                        // startDT's tick passes on to the lastEntries check.
                        if (entryDT.Ticks < startDT.Ticks)
                        {
                            itemRM.NumberOfDuplicateEntriesDownloaded++;
                        } 
                        else
                        {
                            ParseEntry(itemModel, entry);

                            entryIndex++;
                            batchEntryIndex++;

                            // The session opens on the first entry at or after the start time, so
                            // a run without such entries never opens one.
                            if (!sessionStarted)
                            {
                                sessionStarted = true;
                                logRep.StartSession();
                            }

                            // Entries already present in the previous last-entries list are
                            // counted as duplicates and not written again; Contains relies on the
                            // entry type's equality.
                            if (lastEntries != null &&
                                lastEntries.Contains(entry))
                                itemRM.NumberOfDuplicateEntriesDownloaded++;
                            else
                            {                                
                                // Metadata is loaded into the column values before the saved
                                // filter is tested.
                                entry.LoadMetaDataIntoColumnValues(itemModel.Type);

                                if (fe != null && !fe.IsMatch(entry))
                                {
                                    itemRM.NumberOfEntriesFiltered++;
                                }
                                else
                                {
                                    // Trigger filters see only entries that passed the saved
                                    // filter, and see them before they are written.
                                    if (filterImpls != null)
                                    {
                                        foreach (var filterImpl in filterImpls)
                                            filterImpl.HandleEntry(entry);
                                    }

                                    logRep.WriteToSession(entry);
                                    itemRM.NumberOfEntriesWritten++;
                                    // Written entries are also added to the result's latest-entry
                                    // list.
                                    itemRM.AddToLatestEntryList(entry);
                                }
                            }
                        }
                    }

                    logs = null;
                }
                break;

                case GraphAuditLogTypes.SIGN_IN_AUDIT:
                {
                    // Same flow as the directory audit case, filtered and ordered on
                    // CreatedDateTime.
                    var filter = string.Format("CreatedDateTime gt {0:yyyy-MM-ddTHH:mm:ss.fffZ}", startDT.ToUniversalTime());

                    IAuditLogRootSignInsCollectionPage logs = null;
                    try
                    {
                        logs = await graphClient.AuditLogs.SignIns
                            .Request()
                            .Filter(filter)
                            .OrderBy("CreatedDateTime asc")
                            .GetAsync();
                    }
                    catch (ServiceException exception)
                    {
                        // The key text names createdDateTime here, matching the field of this
                        // collection.
                        var newStartDT = GetStartAtFromException("Minimum allowed time for createdDateTime is ", exception);
                        if (newStartDT == null)
                            ExceptionDispatchInfo.Capture(exception).Throw();

                        startDT = (DateTime)newStartDT;

                        filter = string.Format("CreatedDateTime gt {0:yyyy-MM-ddTHH:mm:ss.fffZ}", startDT.ToUniversalTime());
                        logs = await graphClient.AuditLogs.SignIns
                            .Request()
                            .Filter(filter)
                            .OrderBy("CreatedDateTime asc")
                            .GetAsync();
                    }

                    foreach (var item in logs)
                    {
                        if (Canceled)
                            throw new OperationCanceledException(Resources.CANCELED);

                        itemRM.NumberOfEntriesDownloaded++;

                        var entry = new GraphAuditLogEntryEx(item);
                        var entryDT = entry.DateTime;

                        if (entryDT.Ticks < startDT.Ticks)
                        {
                            itemRM.NumberOfDuplicateEntriesDownloaded++;
                        }
                        else
                        {
                            ParseEntry(itemModel, entry);
                            
                            entryIndex++;
                            batchEntryIndex++;

                            if (!sessionStarted)
                            {
                                sessionStarted = true;
                                logRep.StartSession();
                            }

                            if (lastEntries != null &&
                                lastEntries.Contains(entry))
                                itemRM.NumberOfDuplicateEntriesDownloaded++;
                            else
                            {
                                entry.LoadMetaDataIntoColumnValues(itemModel.Type);

                                if (fe != null && !fe.IsMatch(entry))
                                {
                                    itemRM.NumberOfEntriesFiltered++;
                                }
                                else
                                {
                                    if (filterImpls != null)
                                    {
                                        foreach (var filterImpl in filterImpls)
                                            filterImpl.HandleEntry(entry);
                                    }

                                    logRep.WriteToSession(entry);
                                    itemRM.NumberOfEntriesWritten++;
                                    itemRM.AddToLatestEntryList(entry);
                                }
                            }
                        }
                    }

                    logs = null;
                }
                break;

                case GraphAuditLogTypes.RISK_DETECTION_AUDIT:
                {
                    // Same flow as the directory audit case, but queried from the RiskDetections
                    // collection at the client root.
                    var filter = string.Format("ActivityDateTime gt {0:yyyy-MM-ddTHH:mm:ss.fffZ}", startDT.ToUniversalTime());

                    IGraphServiceRiskDetectionsCollectionPage logs = null;
                    try
                    {
                        logs = await graphClient.RiskDetections
                            .Request()
                            .Filter(filter)
                            .OrderBy("ActivityDateTime asc")
                            .GetAsync();
                    }
                    catch (ServiceException exception)
                    {
                        var newStartDT = GetStartAtFromException("Minimum allowed time for activityDateTime is ", exception);
                        if (newStartDT == null)
                            ExceptionDispatchInfo.Capture(exception).Throw();

                        startDT = (DateTime)newStartDT;

                        filter = string.Format("ActivityDateTime gt {0:yyyy-MM-ddTHH:mm:ss.fffZ}", startDT.ToUniversalTime());
                        logs = await graphClient.RiskDetections
                            .Request()
                            .Filter(filter)
                            .OrderBy("ActivityDateTime asc")
                            .GetAsync();
                    }

                    foreach (var item in logs)
                    {
                        if (Canceled)
                            throw new OperationCanceledException(Resources.CANCELED);

                        itemRM.NumberOfEntriesDownloaded++;

                        var entry = new GraphAuditLogEntryEx(item);
                        var entryDT = entry.DateTime;

                        if (entryDT.Ticks < startDT.Ticks)
                        {
                            itemRM.NumberOfDuplicateEntriesDownloaded++;
                        }
                        else
                        {
                            ParseEntry(itemModel, entry);

                            entryIndex++;
                            batchEntryIndex++;

                            if (!sessionStarted)
                            {
                                sessionStarted = true;
                                logRep.StartSession();
                            }

                            if (lastEntries != null &&
                                lastEntries.Contains(entry))
                                itemRM.NumberOfDuplicateEntriesDownloaded++;
                            else
                            {
                                entry.LoadMetaDataIntoColumnValues(itemModel.Type);

                                if (fe != null && !fe.IsMatch(entry))
                                {
                                    itemRM.NumberOfEntriesFiltered++;
                                }
                                else
                                {
                                    if (filterImpls != null)
                                    {
                                        foreach (var filterImpl in filterImpls)
                                            filterImpl.HandleEntry(entry);
                                    }

                                    logRep.WriteToSession(entry);
                                    itemRM.NumberOfEntriesWritten++;
                                    itemRM.AddToLatestEntryList(entry);
                                }
                            }
                        }
                    }

                    logs = null;
                }
                break;

                default:
                    throw new NotSupportedException();
            }

            // A session can be open with nothing written when every entry was a duplicate or
            // filtered; it is then not committed and is closed in DownloadLog's finally block.
            if (sessionStarted)
            {
                if (itemRM.NumberOfEntriesWritten > 0)
                {
                    Log(itemModel, Level.DEBUG, $"Committing {itemRM.NumberOfEntriesWritten} entries...");

                    // Entries become permanent only here, after the whole download loop finished
                    // without an exception.
                    logRep.CommitSession();

                    // Since holds startDT, which may be the start time adjusted from the service
                    // error.
                    var values = new Dictionary<string, object>
                    {
                        { Resources.COUNT, itemRM.NumberOfEntriesWritten },
                        { Resources.SINCE, startDT },
                    };

                    itemRM.Message = Resources.EVENT_LOG_MONITOR_COMMIT + "  " + values.ToLine();
                    LogToHistory(new SResultModel(itemRM), false);

                    // Announces the new log under the primary data provider, the Graph audit log
                    // type, the host name and the item name.
                    LogRepositoryObject.Instance.ItemCreated(new LogRepositoryLogModel(DataProvidersObject.Instance.dat.PrimaryModel.Id,
                        LogTypes.GRAPH_AUDIT_LOG, Host.Name, itemModel.Name));
                }
            }
        }

        /// <summary>
        /// Returns the date text between the key and the next single quote in the service message,
        /// or null when the key or closing quote is missing or the text does not parse.
        /// </summary>
        DateTime? GetStartAtFromException(string key, ServiceException ex)
        {
            if (!ex.Message.Contains(key))
                return null;

            var keyPosition = ex.Message.IndexOf(key);
            if (keyPosition == -1) 
                return null;

            var startPosition = keyPosition + key.Length;
            var endPosition = ex.Message.IndexOf('\'', startPosition);
            if (endPosition == -1) 
                return null;

            // TryParse uses the current culture, so a value in a format that culture cannot read
            // yields null and the original exception is rethrown.
            if (DateTime.TryParse(ex.Message.Substring(startPosition, endPosition - startPosition), out DateTime dt))
                return dt;

            return null;
        }

        public async Task OnTimerCallbackAsync(DateTime dt)
        {
            // Waits up to 15000 ms for the lock and skips this tick when a download or another
            // callback still holds it.
            if (!await typeState.LockAsync(15000))
            {
                if (Logger.Instance.LogDebug)
                    Log(Level.DEBUG, Resources.TEMPLATE_LESS_THAN_ERROR_LOCKED);

                return;
            }

            try
            {    
                // Refreshed before the enable checks; the early returns below still pass through
                // finally and release the lock.
                typeState.Refresh(this);

                if (!Host.ExecutionEnabledModel.Enabled)
                    return;

                if (!Template.ExecutionEnabledModel.Enabled)
                    return;

                // The rules run only while host and template are both enabled and the host is
                // still assigned to the template.
                if (!HostsObject.Instance.IsAssignedToTemplate(Host, Template))
                    return;


                List<SResultModel> srms = null;
                bool isTriggered = false; 

                foreach (var filterImpls in typeState.FilterImpls)
                {
                    // A null status means the rule set has nothing to report for this time.
                    var status = await filterImpls.ExecuteLessThanRulesAsync(dt, this);
                    if (status != null)
                    {
                        GraphAuditLogConsolidationItemResultModel itemRM = null;

                        // A NONE state is reported as an ordinary message; any other state goes
                        // into TriggerMessage and marks the run as triggered.
                        if (status.State == TriggerLevelTypes.NONE)
                        {
                            itemRM = new GraphAuditLogConsolidationItemResultModel(status.Log)
                            {
                                Message = status.Message,
                                State = MonitorStatesHelper.Map(status.State),
                            };

                            itemRM.EndTime = DateTime.Now; 
                        }
                        else
                        {
                            itemRM = new GraphAuditLogConsolidationItemResultModel(status.Log)
                            {
                                State = MonitorStatesHelper.Map(status.State),
                                TriggerMessage = status.Message,
                            };

                            itemRM.EndTime = DateTime.Now;

                            isTriggered = true;
                        }

                        if (srms == null)
                            srms = new List<SResultModel>();

                        srms.Add(new SResultModel(itemRM));
                    }
                }

                // State is saved and listeners notified only when at least one rule set reported a
                // status.
                if (srms != null)
                {
                    // The new collection result is built from the stored one so items without a
                    // status keep their previous results.
                    var rm = State.SResultModel.ResultModel as BaseCollectionResultModel;
                    if (rm == null)
                        rm = new BaseCollectionResultModel();
                    else
                        rm = new BaseCollectionResultModel(rm);

                    foreach (var itemSRM in srms)
                    {
                        var newItemRM = (GraphAuditLogConsolidationItemResultModel)itemSRM.ResultModel;
                        // The download counters, start time and last entries are carried over from
                        // the stored item result so a timer result does not reset them.
                        var itemRM = typeState.Get<GraphAuditLogConsolidationItemResultModel>(newItemRM.Key);
                        if (itemRM != null)
                        {
                            newItemRM.NumberOfEntriesDownloaded = itemRM.NumberOfEntriesDownloaded;
                            newItemRM.NumberOfDuplicateEntriesDownloaded = itemRM.NumberOfDuplicateEntriesDownloaded;
                            newItemRM.NumberOfEntriesWritten = itemRM.NumberOfEntriesWritten;
                            newItemRM.NumberOfEntriesFiltered = itemRM.NumberOfEntriesFiltered;
                            newItemRM.DownloadFromDT = itemRM.DownloadFromDT;
                            newItemRM.LastEntries = itemRM.LastEntries;
                        }
                        
                        rm.Set(itemSRM);
                    }

                    rm.SetState();

                    var srm = new SResultModel(rm);

                    // Triggers are set only when at least one status was above NONE.
                    if (isTriggered)
                        State.SetTriggers(srm);

                    SaveState(srm, false, null);

                    // Listeners receive the state for this host and template after it has been
                    // saved.
                    MonitorsObject.Instance.OnStateUpdated(new uint[] { Host.Id, Template.Id }, 
                        new MonitorStatusModel(false, State.SResultModel, null, null));
                }

                return;
            }
            catch (Exception ex)
            {
                // Errors are logged and not rethrown, so the timer caller never sees a failure.
                Log(Level.ERROR, ex.Message);
            }
            finally
            {
                typeState.UnLock();
            }
        }     
    }
}
