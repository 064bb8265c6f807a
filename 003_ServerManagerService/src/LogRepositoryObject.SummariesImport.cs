/*
 * The members here answer remote summary queries against stored event-log and syslog repositories,
 * run and track event-log file imports by command id, and read stored entries a page at a time.
 * Each query method resolves the data provider from the model, logs one verbose line, then opens a
 * repository through a factory bound to the shared cancellation token and disposes it after a
 * single call. An import registers its importer in runningEVTImporters under a lock before DoWork
 * runs. OnProgress removes the importer at 100 percent, and CancelEvtFileImport looks it up there
 * to cancel it. Paged reads share one private core that fills a caller-supplied list and response,
 * and thin wrappers turn the result into either an item list or a data table.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using System.ServiceProcess;
using System.Collections.Concurrent;

using XPlatformServer;
using XPlatformShared;
using XPlatformShared.Protocols;
using XPlatformShared.Protocols.Roap;
using XPlatformShared.Data;

using ServerManagerLibrary;
using ServerManagerWindowsLibrary;
using ServerManagerWindowsLibrary.LogRepository;
using ServerManagerService;
using EvriVio;
using XPlatformWindowsShared;

    public partial class LogRepositoryObject : ObjectImplementationBase, ILogRepositoryObject
    {

        /// <summary>
        /// get level summary for a host's log
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="model"></param>
        /// <returns></returns>
        [ObjectInterface]
        public EventLogLevelSummary GetEventLogLevelSummary(object sender, LogRepositoryLogModel model)
        {
            // The provider looked up by id is used twice: its Name goes into the verbose log line
            // and the provider itself is handed to the repository factory.
            var db = DataProvidersObject.Instance.Get(model.DataProviderId);

            Log(sender, Level.VERBOSE, 
                Resources.LOG_REPOSITORY_QUERY_LEVEL_SUMMARY + "  " + 
                    Resources.DATABASE + ": " + db.Name + "  " + 
                    Resources.HOST + ": " + model.Host + "  " + 
                    Resources.LOG + ": " + model.Log);

            // The repository is bound to the shared cancellation token, and the using block
            // disposes it as soon as the level summary has been returned.
            using (IRepositoryEventLog r = EventLogRepositoryFactory.Create(model.Host, model.Log, db, this, cts.Token))
            {
                return r.GetLevelSummary();
            }
        }

        [ObjectInterface]
        public DataTableEx GetDetailedSummary(object sender, LogRepositoryLogModel model)
        {
            var db = DataProvidersObject.Instance.Get(model.DataProviderId);

            Log(sender, Level.VERBOSE,
                Resources.LOG_REPOSITORY_QUERY_LEVEL_SUMMARY + "  " +
                    Resources.DATABASE + ": " + db.Name + "  " +
                    Resources.HOST + ": " + model.Host + "  " +
                    Resources.LOG + ": " + model.Log);

            // Only EVENT_LOG builds a table; SYSLOG and every other log type fall through to
            // default and throw NotSupportedException.
            switch (model.LogType)
            {
                case LogTypes.EVENT_LOG:

                    using (IRepositoryEventLog r = EventLogRepositoryFactory.Create(model.Host, model.Log, db, this, cts.Token))
                    {
                        // Each model carries a level, an event id and a count; its Gauge is filled
                        // in below before the model is turned into a row.
                        List<LevelEventIdCountModel> items = r.GetTopEventsGroupedByLevel();
                        DataTableEx table =
                            new DataTableEx(Resources.EVENT_LOG_SUMMARY_LEVEL_EVENT_ID);
                        table.AddColumn("LEVEL_IMAGE", null, DataTableDataTypes.IMAGE16, true);
                        table.AddColumn("LEVEL", Resources.LEVEL, DataTableDataTypes.STRING, true);
                        table.AddColumn("EVENT_ID", Resources.EVENT_ID, DataTableDataTypes.UINT32, true);
                        table.AddColumn("COUNT", Resources.COUNT, DataTableDataTypes.INT32, true);
                        table.AddColumn("GAUGE", Resources.GAUGE, DataTableDataTypes.GAUGE, true);
                        // COUNT is added as the first sort key and EVENT_ID as the second, so the
                        // rows are meant to show the busiest events first, with event id breaking
                        // ties, inside groups per level.
                        table.AddSortByColumnFromKey("COUNT", System.ComponentModel.ListSortDirection.Descending);
                        table.AddSortByColumnFromKey("EVENT_ID", System.ComponentModel.ListSortDirection.Ascending);
                        table.AddGroupByColumnFromKey("LEVEL", System.ComponentModel.ListSortDirection.Ascending);

                        // The largest count across all levels is the 100 percent mark for every
                        // gauge, so gauges compare events across the whole log and not within one
                        // level.
                        int max = 0;
                        foreach (LevelEventIdCountModel m in items)
                        {
                            max = Math.Max(m.Count, max);
                        }

                        foreach (var m in items)
                        {
                            // The double division followed by the int cast truncates the result:
                            // with a max of 40, a count of 10 gives 25, and with a max of 3, a
                            // count of 1 gives 33.33 and then 33. An empty list skips this loop,
                            // so no division takes place.
                            m.Gauge = (int)(100 * ((double)m.Count / max));
                        }

                        foreach (var m in items)
                        {
                            table.AddRow(m.ToRow());
                        }

                        // Sort runs once, after all rows are in, so the sort and group keys added
                        // above apply to the full set.
                        table.Sort();
                        return table;
                    }

                case LogTypes.SYSLOG:
                default:
                    throw new NotSupportedException();
            }
        }

        /// <summary>
        /// get top events summary for a host's log
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="model"></param>
        /// <returns></returns>
        [ObjectInterface]
        public TopEventsSummary GetEventLogTopEventsSummary(object sender, LogRepositoryLogModel model, int dateRangeId)
        {
            // The id is narrowed to a byte before the enum cast; in the default unchecked context
            // a value above 255 wraps, so 257 becomes 1.
            var dateRange = (DateRangeTypes)(byte)dateRangeId;
            
            var db = DataProvidersObject.Instance.Get(model.DataProviderId);

            Log(sender, Level.VERBOSE,
                Resources.LOG_REPOSITORY_QUERY_TOP_EVENTS_SUMMARY + "  " +
                    Resources.DATABASE + ": " + db.Name + "  " +
                    Resources.HOST + ": " + model.Host + "  " +
                    Resources.LOG + ": " + model.Log);

            using (IRepositoryEventLog r = EventLogRepositoryFactory.Create(model.Host, model.Log, db, this, cts.Token))
            {
                // The range value is turned into concrete After and Before times by UpdateTimes,
                // which is given the current local time and is called before either bound is read.
                DateCriteriaModel drm = new DateCriteriaModel { Value = dateRange };
                drm.UpdateTimes(DateTime.Now);

                // The bounds from the date criteria and a count argument of 10 are passed to
                // GetTopEvents, and the result is wrapped in the returned summary.
                return new TopEventsSummary(r.GetTopEvents(drm.After, drm.Before, 10));
            }
        }

        /// <summary>
        /// get priority summary for a host's log
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="model"></param>
        /// <returns></returns>
        [ObjectInterface]
        public SyslogPrioritySummary GetSyslogPrioritySummary(object sender, LogRepositoryLogModel model)
        {
            var db = DataProvidersObject.Instance.Get(model.DataProviderId);
            
            Log(sender, Level.VERBOSE, 
                Resources.LOG_REPOSITORY_QUERY_PRIORITY_SUMMARY + "  " + 
                    Resources.DATABASE + ": " + db.Name + "  " +
                    Resources.HOST + ": " + model.Host + "  " + 
                    Resources.LOG + ": " + model.Log);

            // The syslog repository is created from the host and provider only; model.Log appears
            // in the log line above but plays no part in the query.
            using (IRepositorySyslog r = SyslogRepositoryFactory.Create(model.Host, db, this, cts.Token))
            {
                return r.GetPrioritySummary();
            }
        }

        /// <summary>
        /// Get facility summary for a host's log
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="model"></param>
        /// <returns></returns>
        [ObjectInterface]
        public SyslogFacilitySummary GetSyslogFacilitySummary(object sender, LogRepositoryLogModel model)
        {
            var db = DataProvidersObject.Instance.Get(model.DataProviderId);
            
            Log(sender, Level.VERBOSE, 
                Resources.LOG_REPOSITORY_QUERY_FACILITY_SUMMARY + "  " + 
                    Resources.DATABASE + ": " + db.Name + "  " + 
                    Resources.HOST + ": " + model.Host + "  " + 
                    Resources.LOG + ": " + model.Log);

            using (IRepositorySyslog r = SyslogRepositoryFactory.Create(model.Host, db, this, cts.Token))
            {
                return r.GetFacilitySummary();
            }
        }

        /// <summary>
        /// item created event
        /// </summary>
        [ObjectInterface]
        public event LogRepositoryItemCreatedEventDelegate ItemCreatedEvent;

        /// <summary>
        /// broadcast the item created to subscriber objects and original caller
        /// </summary>
        /// <param name="model"></param>
        public void ItemCreated(LogRepositoryLogModel model)
        {
            //local subscribers
            ItemCreatedEvent?.Invoke(model);

            //subscribers from the same communicator instance
            FireEventSubscriptions("ItemCreatedEvent", new object[] { model }, null, false);
        }

        /// <summary>
        /// item deleted event
        /// </summary>
        [ObjectInterface]
        public event LogRepositoryItemDeletedEventDelegate ItemDeletedEvent;

        /// <summary>
        /// broadcast the item deleted to subscriber objects and original caller
        /// </summary>
        /// <param name="model"></param>
        public void ItemDeleted(LogRepositoryLogModel model)
        {
            //local subscribers
            ItemDeletedEvent?.Invoke(model);

            //subscribers from the same communicator instance
            FireEventSubscriptions("ItemDeletedEvent", new object[] { model }, null, false);
        }

        /// <summary>
        /// Request to import an event log file
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="fileNames"></param>
        /// <param name="clear"></param>
        /// <param name="overrideHost"></param>
        /// <param name="host"></param>
        /// <param name="logType"></param>
        /// <param name="filterId"></param>
        [ObjectInterface]
        public void ImportEvtFile(object sender, string[] fileNames, bool clear, bool overrideHost, string host, string logType, uint filterId)
        {
            // The sender must be a Sender, or the cast throws; its CommandId is the key under
            // which the importer is tracked and later found again.
            Sender s = (Sender)sender;

            string message = string.Format("{0}  {1}: {2}", Resources.LOG_REPOSITORY_IMPORTING, Resources.COUNT, fileNames.Length);
            Log(sender, Level.VERBOSE, message);
            FireCommandProgress(s, Level.VERBOSE, message);

            // The filter looked up by filterId is passed to the importer unchanged.
            FilterModel importFilter = FiltersObject.Instance.dat.GetItem(filterId);

            // These two callbacks let the importer report progress and per-log completion back
            // into this object, where they drive cleanup and the ItemCreated broadcast.
            OnProgressDelegate p = new OnProgressDelegate(this.OnProgress);
            OnProgressLogCompleteDelegate m = new OnProgressLogCompleteDelegate(OnProgressLogComplete);

            EventLogImporter importer;
            // Registration happens before DoWork, so progress and cancel calls for this command id
            // can already find the importer while it runs.
            lock (runningEVTImporters)
            {
               importer = new EventLogImporter(sender, fileNames, overrideHost, host, logType, clear, importFilter, p, m);
               //keep track of this event log importer
                runningEVTImporters.Add((int)s.CommandId, importer);
            }
            // DoWork is called after the lock is released, so OnProgress and CancelEvtFileImport,
            // which take the same lock, are not held up for the length of the import.
            importer.DoWork();
        }

        private void OnProgress(object sender, Level level, string message, int progress)
        {
            Sender s = (Sender)sender;

            FireCommandProgress(s, level, message, progress);

            // Only a report of 100 ends tracking; the ContainsKey check means a repeated 100 for
            // the same command removes nothing and logs success only once.
            if (progress == 100)
            {
                lock (runningEVTImporters)
                {
                    if (runningEVTImporters.ContainsKey((int)s.CommandId))
                    {
                        runningEVTImporters.Remove((int)s.CommandId);

                        Log(sender, Level.VERBOSE, Resources.LOG_REPOSITORY_IMPORT_SUCCESS);
                    }
                }
            }
        }

        private void OnProgressLogComplete(object sender, LogRepositoryLogModel model)
        {
            Log(sender, Level.VERBOSE, Resources.LOG_REPOSITORY_IMPORT_SUCCESS + "  " + Resources.HOST + ": " + model.Host + "  " + Resources.LOG + ": " + model.Log);
            // Every log the importer completes is broadcast as a created item, so subscribers
            // learn of each new repository log as it finishes and not only at the end.
            ItemCreated(model);
        }

        [ObjectInterface]
        public void CancelEvtFileImport(object sender, int commandId)
        {
            lock (runningEVTImporters)
            {
                // An unknown or already finished command id is ignored without error, and Cancel
                // is called while the lock is still held.
                if (runningEVTImporters.ContainsKey(commandId))
                {
                    EventLogImporter importer = runningEVTImporters[commandId];

                    Log(sender, Level.VERBOSE, Resources.LOG_REPOSITORY_IMPORT_CANCEL);

                    importer.Cancel();
                }
            }
        }

        /// <summary>
        /// Returns a 1-based page index from the number of whole days between the initial date and
        /// today, with pageSize days on each page. A default date (zero ticks), or one that is
        /// today or later, gives page 1. For example, 10 days back with pageSize 7 gives 1 + 10 / 7
        /// = 2. A pageSize of zero makes DivRem throw.
        /// </summary>
        public static int GetInitialPage(DateTime initialDate, int pageSize)
        {
            if (initialDate.Ticks == 0)
            {
                return 1;
            }

            DateTime now = DateTime.Now;
            // Local midnight of today is used so that the current time of day does not count: a
            // date 1.4 days before midnight truncates to 1 whole day. The remainder from DivRem is
            // discarded.
            DateTime today = new DateTime(now.Year, now.Month, now.Day);

            long diff = today.Ticks - initialDate.Ticks;
            if (diff <= 0)
            {
                return 1;
            }

            TimeSpan span = new TimeSpan(diff);
            return 1 + Math.DivRem((int)span.TotalDays, pageSize, out int remainder);
        }

        /// <summary>
        /// This wrapper returns the raw entries without a table and makes only one read pass, with
        /// no auto-advance.
        /// </summary>
        private EventLogRepositoryReadResponse ReadEventLogEntriesPerPage(Sender s, DataProviderModel dataProvider, HostModel host, string log, EventLogMonitorBaseItemModel itemModel, EventLogReaderParams d, bool verbose)
        {
            EventLogRepositoryReadResponse response = new EventLogRepositoryReadResponse();

            var itemsToAdd = new List<CBEventLogEntry>();

            ReadEntriesPerPage(s, dataProvider, host, log, itemModel, d, response, verbose, itemsToAdd);

            response.Items = itemsToAdd;
            return response;
        }

        private TableReadResponse ReadEntriesPerPage(Sender s, DataProviderModel dataProvider, HostModel host, string log, EventLogMonitorBaseItemModel itemModel, EventLogReaderParams d, bool verbose)
        {
            TableReadResponse response = new TableReadResponse();

            var itemsToAdd = new List<CBEventLogEntry>();

            ReadEntriesPerPage(s, dataProvider, host, log, itemModel, d, response, verbose, itemsToAdd);

            // When filtering left fewer than XPerPage entries and AutoAdvance is set, further
            // windows are read into the same list until it is full or the position passes the
            // total count.
            if (itemsToAdd != null && itemsToAdd.Count < d.XPerPage && d.AutoAdvance)
            {
                while (itemsToAdd.Count < d.XPerPage)
                {
                    // MoveToPage is moved forward by XPerPage, so it works as an entry position.
                    // With a start of 1, 50 per page and 120 entries, the passes read from 51 and
                    // 101, and 151 stops the loop. These changes stay in the caller's params
                    // object d.
                    d.MoveToPage += d.XPerPage;
                    if (d.MoveToPage > response.TotalEntryCount)
                    {
                        break;
                    }

                    // StartDate is cleared so each further pass reads by position and not again
                    // from the date window.
                    d.StartDate = null;

                    var again = new TableReadResponse();
                    // The shared itemsToAdd list is passed in, so the core stops adding once the
                    // list from all passes together reaches XPerPage.
                    ReadEntriesPerPage(s, dataProvider, host, log, itemModel, d, again, verbose, itemsToAdd);

                    // OldestPosition and TotalEntryCount take the values from the latest pass and
                    // FilteredCount is summed, while LatestPosition keeps the first pass's start.
                    response.OldestPosition = again.OldestPosition;
                    response.FilteredCount += again.FilteredCount;
                    response.TotalEntryCount = again.TotalEntryCount;
                }
            }

            response.DataTable = CreateDataTableFromEntries(host, log, itemModel, itemsToAdd);
            return response;
        }

        private void ReadEntriesPerPage(Sender s, DataProviderModel dataProvider, HostModel host, string log, EventLogMonitorBaseItemModel itemModel, EventLogReaderParams d, BaseReadResponse response, bool verbose, List<CBEventLogEntry> itemsToAdd)
        {
            // count tracks entries read in this pass, while position is where the read window
            // starts and is replaced by the repository on a date read. clear is never changed and
            // is reported as true.
            int count = 0;
            int filteredCount = 0;
            int position = 1;
            bool clear = true;
            int totalCount = 0;
            // True when any level is selected. When no level is selected, the level test below
            // lets every entry through; a given start date is then ignored and the read starts at
            // page 0 from the newest entry, while with no start date (as on the auto-advance
            // passes, which clear it) the read starts at MoveToPage.
            bool logTypeFilter = d.ShowInfo | d.ShowWarning | d.ShowCritical | d.ShowSuccessAudit | d.ShowFailureAudit;

            if (!logTypeFilter && d.StartDate != null)
            {
                d.StartDate = new DateTime();
                d.MoveToPage = 0;
            }

            List<CBEventLogEntry> items;

            using (IRepositoryEventLog er = EventLogRepositoryFactory.Create(host.Name, log, dataProvider, this, cts.Token))
            {
                if (verbose)
                {
                    FireCommandProgress(s, Level.VERBOSE, Resources.OPENING + "  " + Resources.LOG_REPOSITORY + ": " + er.GetConnectionInformation());
                }

                if (itemModel != null)
                {
                    // Column models from the item model are set before Open, so the repository has
                    // them when it reads.
                    er.ColumnModels = itemModel.ColumnsModel.Columns;
                }
                // Open is paired with Close in the finally block, so the repository is closed even
                // when GetRange throws, before the using block disposes it.
                er.Open();
                try
                {
                    // The zero-tick date set above fails the Ticks check, so that case goes to the
                    // position branch and reads from MoveToPage.
                    if (d.StartDate != null && ((DateTime)d.StartDate).Ticks > 0)
                    {
                        // The start date is pushed to the last millisecond of the same day, so a
                        // midnight date covers that whole day; the date overload of GetRange also
                        // reports the window's start position.
                        DateTime endDateTime = ((DateTime)d.StartDate).Add(new TimeSpan(0, 23, 59, 59, 999));

                        if (verbose)
                        {
                            FireCommandProgress(s, Level.VERBOSE, string.Format("{0}  {1}: {2}", Resources.QUERYING, Resources.SINCE, d.StartDate));
                        }

                        items = er.GetRange(endDateTime, d.XPerPage, out position, out totalCount);
                    }
                    else
                    {
                        position = d.MoveToPage;
                        if (verbose)
                        {
                            FireCommandProgress(s, Level.VERBOSE, string.Format("{0}  {1}: {2} - {3}", Resources.QUERYING, Resources.RANGE, position, position + d.XPerPage - 1));
                        }

                        // In the position branch, position stays at MoveToPage, and the repository
                        // returns up to XPerPage entries together with the total count.
                        items = er.GetRange(d.MoveToPage, d.XPerPage, out totalCount);
                    }
                }
                finally
                {
                    er.Close();
                }
            }

            foreach (CBEventLogEntry item in items)
            {
                // The check is on the shared list, so on auto-advance passes the entries from
                // earlier passes count toward the page limit as well.
                if (itemsToAdd.Count >= d.XPerPage)
                {
                    break;
                }

                // IncludeLog is set on every entry read, including ones that the filters below
                // then drop.
                item.IncludeLog = true;
                bool isAdded = false;

                // An Error level entry is let through by the ShowCritical flag. When no level flag
                // is set, every entry passes on to the custom filter.
                if (logTypeFilter == false ||
                    (d.ShowCritical && item.Level == EventLogEntryType.Error ||
                    (d.ShowWarning && item.Level == EventLogEntryType.Warning ||
                    (d.ShowFailureAudit && item.Level == EventLogEntryType.FailureAudit ||
                    (d.ShowSuccessAudit && item.Level == EventLogEntryType.SuccessAudit ||
                    (d.ShowInfo && item.Level == EventLogEntryType.Information))))))
                {
                    if (d.FilterModel == null)
                    {
                        itemsToAdd.Add(item);
                        isAdded = true;
                    }
                    else if (new FilterExecuter<CBEventLogEntry>(d.FilterModel).IsMatch(item))
                    {
                        itemsToAdd.Add(item);
                        isAdded = true;
                    }
                }

                // filteredCount counts entries read but rejected by the level or custom filter,
                // and is reported as FilteredCount.
                if (isAdded == false)
                {
                    filteredCount++;
                }

                count++;

                if (verbose)
                {
                    if (count % 1000 == 0)
                    {
                        FireCommandProgress(s, Level.VERBOSE, Resources.READING + "  " + Resources.COUNT + ": " + count.ToIntegerString());
                    }
                }
            }

            // count is reduced by one so that newestPosition is the inclusive position of the last
            // entry read: a start of 51 with 50 entries read gives 100. A pass that reads nothing
            // keeps newestPosition equal to the start.
            if (count > 0)
            {
                count--;
            }

            int newestPosition = position + count;

            if (verbose)
            {
                FireCommandProgress(s, Level.VERBOSE, Resources.READ_COMPLETE + "  " + Resources.RANGE + ": " + position + " - " + newestPosition + "  " + Resources.COUNT + ": " + itemsToAdd.Count + "  " + Resources.TOTAL_COUNT + ": " + totalCount);
            }

            //mark response with attributes
            response.State = LogReaderStates.READING_COMPLETE;
            response.LatestPosition = position;
            // OldestPosition is capped at the total count, so a window that runs past the end of
            // the log reports the last real position.
            response.OldestPosition = Math.Min(newestPosition, totalCount);
            response.Clear = clear;
            response.AutoAdvance = d.AutoAdvance;
            response.TotalEntryCount = totalCount;
            response.FilteredCount = filteredCount;
        }

        /// <summary>
        /// This day-based wrapper returns the entries as a list; when the day read returns null,
        /// Items keeps the response's default.
        /// </summary>
        private EventLogRepositoryReadResponse ReadEventLogDaysPerPage(Sender s, DataProviderModel dataProvider, HostModel host, string log, EventLogMonitorBaseItemModel itemModel, EventLogReaderParams d, bool verbose)
        {
            EventLogRepositoryReadResponse response = new EventLogRepositoryReadResponse();
            List<CBEventLogEntry> items = ReadEventLogDaysPerPage(s, dataProvider, host, log, itemModel, d, response, verbose);

            if (items != null)
            {
                response.Items = items;
            }

            return response;
        }

        /// <summary>
        /// This day-based wrapper builds a data table only when entries came back; otherwise
        /// DataTable keeps the response's default.
        /// </summary>
        private TableReadResponse ReadDaysPerPage(Sender s, DataProviderModel dataProvider, HostModel host, string log, EventLogMonitorBaseItemModel itemModel, EventLogReaderParams d, bool verbose)
        {
            TableReadResponse response = new TableReadResponse();
            var items = ReadEventLogDaysPerPage(s, dataProvider, host, log, itemModel, d, response, verbose);

            if (items != null)
            {
                response.DataTable = CreateDataTableFromEntries(host, log, itemModel, items);
            }

            return response;
        }
    }
