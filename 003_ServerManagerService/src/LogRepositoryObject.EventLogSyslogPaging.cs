    /*
     * Reads one page of Windows event log or syslog entries from a repository, keeps the entries
     * that pass the level flags and the optional filter model, and fills a read response with
     * paging data. Event log pages are windows of whole days counted back from the end of today,
     * while syslog pages are runs of entry positions or a start date. Every read opens the
     * repository, reads its entries, and closes it in a finally block before the response is
     * filled. The wrapper methods create a response, call a shared reader, and attach either the
     * entry list or a data table from CreateDataTableFromEntries. The params object d is changed
     * in place, so its StartDate and MoveToPage reflect what was read.
     */
    using ServerManagerLibrary;
    using EvriVio;
    using ServerManagerWindowsLibrary;
    using ServerManagerWindowsLibrary.LogRepository;
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Linq;
    using XPlatformServer;
    using XPlatformShared;
    using XPlatformShared.Data;
    using XPlatformShared.Protocols.Roap;

    public partial class LogRepositoryObject : ObjectImplementationBase, ILogRepositoryObject
    {
        #region methods

        /// <summary>
        /// Returns the entries of one day window that pass the level flags and the filter, and
        /// fills response with the window bounds, page counts and entry counts. It returns null
        /// when the loop ends through its condition rather than the return inside it, for example
        /// when cancellation is requested.
        /// </summary>
        private List<CBEventLogEntry> ReadEventLogDaysPerPage(Sender s, DataProviderModel dataProvider, HostModel host, string log, EventLogMonitorBaseItemModel itemModel, EventLogReaderParams d, BaseReadResponse response, bool verbose)
        {
            // When no level flag is set, the level test below lets every entry through and paging
            // falls back to its defaults.
            bool filterOccurence = d.ShowInfo || d.ShowWarning || d.ShowCritical || d.ShowSuccessAudit || d.ShowFailureAudit;
            if (!filterOccurence)
            {
                // A default DateTime has zero ticks.
                d.StartDate = new DateTime();
                d.MoveToPage = 0;
            }
            else
            {
                if (d.StartDate.HasValue)
                {
                    // The start date decides which page is read, and it replaces any page number
                    // that was passed in.
                    d.MoveToPage = GetInitialPage(d.StartDate.Value, d.XPerPage);
                }
            }

            List<CBEventLogEntry> itemsToAdd = new List<CBEventLogEntry>();

            // Declared outside the loop, so entries rejected in every pass, including passes
            // repeated through AutoAdvance, add up in the reported filtered count.
            int filteredCount = 0;

            // The body always returns except when AutoAdvance asks for another pass, so the loop
            // repeats only through that continue.
            while (itemsToAdd.Count == 0 && !cts.IsCancellationRequested)
            {
                DateTime today = DateTime.Now;
                today = new DateTime(today.Year, today.Month, today.Day, 0, 0, 0);

                // todayTicks is the last tick of today. oldest is the first tick of the window of
                // XPerPage days that ends with today. With XPerPage 3 and today the 10th, the
                // window runs from the 8th at 00:00 to the end of the 10th.
                long todayTicks = (today.Ticks + TimeSpan.TicksPerDay) - 1;
                long oldest = (todayTicks + 1) - (d.XPerPage * TimeSpan.TicksPerDay);

                // Pages 0 and 1 both keep the newest window. Each page above 1 moves both bounds
                // back by XPerPage days, so page 3 with XPerPage 3 covers the 2nd through the end
                // of the 4th.
                for (int k = 1; k < d.MoveToPage; k++)
                {
                    oldest -= ((long)d.XPerPage * TimeSpan.TicksPerDay);
                    todayTicks -= ((long)d.XPerPage * TimeSpan.TicksPerDay);
                }

                DateTime latestDT = new DateTime(todayTicks);
                DateTime oldestDT = new DateTime(oldest);

                bool clear = true;
                int totalCount = 0;

                using (IRepositoryEventLog logRepository = ServerManagerService.EventLogRepositoryFactory.Create(host?.Name, log, dataProvider, this, cts.Token))
                {
                    if (verbose)
                    {
                        FireCommandProgress(s, Level.Verbose, ServerManagerLibrary.Resources.OPENING + "  " + ServerManagerLibrary.Resources.LOG_REPOSITORY + ": " + logRepository.GetConnectionInformation());
                    }

                    if (itemModel != null)
                    {
                        // Passes the configured columns to the repository before Open, so entries
                        // are read with those column values.
                        logRepository.ColumnModels = itemModel.ColumnsModel.Columns;
                    }

                    logRepository.Open(oldestDT, latestDT);

                    try
                    {
                        if (verbose)
                        {
                            FireCommandProgress(s, Level.Verbose, ServerManagerLibrary.Resources.QUERYING + "  " + ServerManagerLibrary.Resources.RANGE + ": " + oldestDT.ToShortDisplayString() + " - " + latestDT.ToShortDisplayString());
                        }

                        CBEventLogEntry entry = logRepository.GetNext();

                        FilterExecuter<CBEventLogEntry> executer = new FilterExecuter<CBEventLogEntry>(d.FilterModel);

                        // Reads entries one at a time until GetNext returns null. totalCount
                        // counts every entry read, whether it passes the filters or not.
                        while (entry != null)
                        {
                            entry.IncludeLog = true;

                            totalCount++;

                            if (verbose && totalCount % 1000 == 0)
                            {
                                FireCommandProgress(s, Level.Verbose, ServerManagerLibrary.Resources.READING + "  " + ServerManagerLibrary.Resources.COUNT + ": " + totalCount.ToIntegerString());
                            }

                            bool added = false;

                            // An entry passes when no flag is set or when the flag for its level
                            // is set. It is then added if there is no filter model, or if the
                            // filter model matches it.
                            if (!filterOccurence || (
                                    (d.ShowCritical && entry.Level == EventLogEntryType.Error) ||
                                    (d.ShowWarning && entry.Level == EventLogEntryType.Warning) ||
                                    (d.ShowFailureAudit && entry.Level == EventLogEntryType.FailureAudit) ||
                                    (d.ShowSuccessAudit && entry.Level == EventLogEntryType.SuccessAudit) ||
                                    (d.ShowInfo && entry.Level == EventLogEntryType.Information)))
                            {
                                if (d.FilterModel == null)
                                {
                                    itemsToAdd.Add(entry);
                                    added = true;
                                }
                                else if (executer.IsMatch(entry))
                                {
                                    itemsToAdd.Add(entry);
                                    added = true;
                                }
                            }

                            if (!added)
                            {
                                filteredCount++;
                            }

                            entry = logRepository.GetNext();
                        }
                    }
                    finally
                    {
                        // Closes the repository even when reading throws. The repository is still
                        // used below for AutoAdvance and GetOldestDateTime before it is disposed.
                        logRepository.Close();
                    }

                    // When this returns true, the day window is computed again from the current d
                    // and read in a new pass.
                    if (this.AutoAdvance(s, itemsToAdd, logRepository, d, verbose))
                    {
                        continue;
                    }

                    int totalPages = 1;
                    DateTime lastDT = logRepository.GetOldestDateTime();
                    // Zero ticks is taken to mean the repository has no oldest entry, so one page
                    // is reported.
                    if (lastDT.Ticks == 0)
                    {
                        totalPages = 1;
                    }
                    else
                    {
                        today = DateTime.Now;
                        today = new DateTime(today.Year, today.Month, today.Day, 0, 0, 0);

                        todayTicks = (today.Ticks + TimeSpan.TicksPerDay) - 1;

                        // Counts the whole days from the oldest entry to the end of today and
                        // rounds up to whole pages. Oldest entry on the 1st at 08:00, today the
                        // 10th: period.Days is 9, plus 1 is 10, and with XPerPage 3 that is 3
                        // pages with remainder 1, so 4 pages.
                        TimeSpan period = new TimeSpan(todayTicks - lastDT.Ticks);

                        int modulo;
                        int tpages = Math.DivRem(period.Days + 1, d.XPerPage, out modulo);

                        tpages += (modulo != 0) ? 1 : 0;

                        // Never reports fewer pages than the page being shown.
                        totalPages = Math.Max(d.MoveToPage, tpages);
                    }

                    if (verbose)
                    {
                        FireCommandProgress(s, Level.Verbose, string.Format("{0}  {1}: {2}  {3}: {4}  {5}: {6}",
                                                ServerManagerLibrary.Resources.READ_COMPLETE,
                                                ServerManagerLibrary.Resources.CURRENT_PAGE,
                                                d.MoveToPage,
                                                ServerManagerLibrary.Resources.COUNT,
                                                totalCount,
                                                ServerManagerLibrary.Resources.TOTAL_PAGES,
                                                totalPages));
                    }

                    response.State = LogReaderStates.Reading;
                    response.PageLatestDT = latestDT;
                    response.PageOldestDT = oldestDT;
                    // Page numbers and page counts are sent as ushort.
                    response.CurrentPage = (ushort)d.MoveToPage;
                    response.TotalPages = (ushort)totalPages;
                    // clear is always true here, so each response replaces what was shown before.
                    response.Clear = clear;
                    response.AutoAdvance = d.AutoAdvance;
                    response.TotalEntryCount = totalCount;
                    response.FilteredCount = filteredCount;

                    return itemsToAdd;
                }
            }

            return null;
        }

        /// <summary>
        /// Builds the table schema from nine fixed leading columns, then any extra columns named by
        /// the entries' column values, then FLAG and MESSAGE. The rows come from the entries
        /// themselves.
        /// </summary>
        private DataTableEx CreateDataTableFromEntries(HostModel hostModel, string log, EventLogMonitorBaseItemModel itemModel, List<CBEventLogEntry> entries)
        {
            Dictionary<string, ColumnModel> columns = new Dictionary<string, ColumnModel>();
            AddColumn(columns, "LEVEL_IMAGE", DataTableDataTypes.Bitmap); //0
            AddColumn(columns, "LEVEL", DataTableDataTypes.String); //1
            AddColumn(columns, "TIME", DataTableDataTypes.DateTime); //2
            AddColumn(columns, "HOST", DataTableDataTypes.String); //3
            AddColumn(columns, "LOG", DataTableDataTypes.String); //4
            AddColumn(columns, "SOURCE", DataTableDataTypes.String); //5
            AddColumn(columns, "EVENT", DataTableDataTypes.UInt32); //6
            AddColumn(columns, "CATEGORY", DataTableDataTypes.String); //7
            AddColumn(columns, "USER", DataTableDataTypes.String); //8

            foreach (CBEventLogEntry entry in entries)
            {
                // Each extra column key is looked up in the item model. Keys that the model does
                // not know are skipped, and a key already present is added only once.
                if (entry.ColumnValueModels != null && entry.ColumnValueModels.Count > 0)
                {
                    foreach (KeyValuePair<string, ColumnValueModel> pair in entry.ColumnValueModels)
                    {
                        if (!columns.ContainsKey(pair.Key))
                        {
                            ColumnModel columnModel = itemModel.ColumnsModel.GetFromKey(pair.Key);
                            if (columnModel != null)
                            {
                                columns.Add(columnModel.Key, columnModel);
                            }
                        }
                    }
                }
            }

            AddColumn(columns, "FLAG", DataTableDataTypes.Color);
            AddColumn(columns, "MESSAGE", DataTableDataTypes.String);

            // The table name is the host model's string form, a slash, and the log name.
            return ServerManagerService.DataTableExtensions.CreateTableFromRows(string.Format("{0}/{1}", hostModel, log), columns.Values.ToList(), entries);
        }

        /// <summary>
        /// Returns the raw syslog entries of one position-based page with the paging data filled by
        /// the shared reader.
        /// </summary>
        private SyslogRepositoryReadResponse ReadSyslogEntriesPerPage(Sender s, DataProviderModel dataProvider, HostModel host, SyslogConsolidationModel itemModel, ReaderParams d, bool verbose)
        {
            SyslogRepositoryReadResponse readResponse = new SyslogRepositoryReadResponse();

            List<SyslogEntry> itemsToAdd = new List<SyslogEntry>();
            ReadEntriesPerPage(s, dataProvider, host, itemModel, d, readResponse, verbose, itemsToAdd);

            readResponse.Items = itemsToAdd;

            return readResponse;
        }

        /// <summary>
        /// Returns one position-based syslog page as a table. With AutoAdvance and at least one
        /// level flag set, it keeps reading further ranges until the page is full or the positions
        /// pass the total count.
        /// </summary>
        private TableReadResponse ReadEntriesPerPage(Sender s, DataProviderModel dataProvider, HostModel host, SyslogConsolidationModel itemModel, ReaderParams d, bool verbose)
        {
            TableReadResponse readResponse = new TableReadResponse();

            List<SyslogEntry> itemsToAdd = new List<SyslogEntry>();
            ReadEntriesPerPage(s, dataProvider, host, itemModel, d, readResponse, verbose, itemsToAdd);

            if (itemsToAdd != null && itemsToAdd.Count < d.XPerPage && d.AutoAdvance && (d.ShowInfo || d.ShowWarning || d.ShowCritical))
            {
                while (itemsToAdd.Count < d.XPerPage)
                {
                    // Here MoveToPage is an entry position, not a page number. With XPerPage 50
                    // and a first read at position 1 that kept 20 entries, the next read starts at
                    // 51 and fills the same list up to 50.
                    d.MoveToPage += d.XPerPage;

                    if (d.MoveToPage > readResponse.TotalEntryCount)
                    {
                        break;
                    }

                    // Clearing the start date makes the next read use the position branch instead
                    // of the date branch.
                    d.StartDate = null;

                    TableReadResponse auxTableReadResponse = new TableReadResponse();
                    ReadEntriesPerPage(s, dataProvider, host, itemModel, d, auxTableReadResponse, verbose, itemsToAdd);

                    // The oldest position and the total count come from the latest read, while the
                    // filtered counts are summed over all reads.
                    readResponse.OldestPosition = auxTableReadResponse.OldestPosition;
                    readResponse.FilteredCount += auxTableReadResponse.FilteredCount;
                    readResponse.TotalEntryCount = auxTableReadResponse.TotalEntryCount;
                }
            }

            readResponse.DataTable = CreateDataTableFromEntries(host, "Syslog", itemModel, itemsToAdd);

            return readResponse;
        }

        /// <summary>
        /// Reads up to XPerPage entries by start date or by position, appends the matching ones to
        /// itemsToAdd, and fills response with the position range and counts. itemsToAdd may
        /// already hold entries from an earlier read, and they count toward the page limit.
        /// </summary>
        private void ReadEntriesPerPage(Sender s, DataProviderModel dataProvider, HostModel host, SyslogConsolidationModel itemModel, ReaderParams d, BaseReadResponse response, bool verbose, List<SyslogEntry> itemsToAdd)
        {
            int count = 0;
            int position = 1;
            bool clear = true;
            int totalCount = 0;

            // With no level flag set, nothing can pass the level test below, which differs from
            // the event log reader.
            if (!(d.ShowInfo || d.ShowWarning || d.ShowCritical))
            {
                d.StartDate = new DateTime();
                d.MoveToPage = 0;
            }
            else
            {
                if (d.StartDate.HasValue)
                {
                    d.MoveToPage = GetInitialPage(d.StartDate.Value, d.XPerPage);
                }
            }

            using (IRepositorySyslog logRepository = ServerManagerService.SyslogRepositoryFactory.Create(host.Name, dataProvider, this, cts.Token))
            {
                if (verbose)
                {
                    FireCommandProgress(s, Level.Verbose, ServerManagerLibrary.Resources.OPENING + "  " + ServerManagerLibrary.Resources.LOG_REPOSITORY + ": " + logRepository.GetConnectionInformation());
                }

                if (itemModel != null)
                {
                    logRepository.ColumnModels = itemModel.ColumnsModel.Columns;
                }

                logRepository.Open();

                List<SyslogEntry> entries;
                try
                {
                    // A start date with nonzero ticks selects the date query. The repository then
                    // reports the position it started from through position.
                    if (d.StartDate.HasValue && d.StartDate.Value.Ticks > 0)
                    {
                        DateTime endSince = d.StartDate.Value;
                        // beginSince is the last tick of the day that starts at StartDate.
                        DateTime beginSince = endSince.AddTicks(TimeSpan.TicksPerDay - 1);

                        if (verbose)
                        {
                            FireCommandProgress(s, Level.Verbose, string.Format("{0}  {1}: {2}", ServerManagerLibrary.Resources.QUERYING, ServerManagerLibrary.Resources.SINCE, d.StartDate));
                        }

                        entries = logRepository.GetRange(beginSince, d.XPerPage, out position, out totalCount);
                    }
                    else
                    {
                        // Without a usable start date, reading starts at MoveToPage. That is
                        // position 0 when every level flag is off.
                        position = d.MoveToPage;

                        if (verbose)
                        {
                            FireCommandProgress(s, Level.Verbose, string.Format("{0}  {1}: {2} - {3}", ServerManagerLibrary.Resources.QUERYING, ServerManagerLibrary.Resources.RANGE, position, position + d.XPerPage - 1));
                        }

                        entries = logRepository.GetRange(d.MoveToPage, d.XPerPage, out totalCount);
                    }
                }
                finally
                {
                    // The entries are already held in a list, so the repository is closed before
                    // filtering.
                    logRepository.Close();
                }

                int filteredCount = 0;

                FilterExecuter<SyslogEntry> executer = new FilterExecuter<SyslogEntry>(d.FilterModel);

                foreach (SyslogEntry entry in entries)
                {
                    // Stops once the shared list holds a full page, so entries left in this range
                    // are not examined or counted.
                    if (itemsToAdd.Count >= d.XPerPage)
                    {
                        break;
                    }

                    // Every examined entry gets Version 7 before it is filtered.
                    entry.Version = 7;

                    bool added = false;

                    // Info covers Debug and Informational, Critical covers Alert, Critical,
                    // Emergency and Error, and Warning covers Notice and Warning. A passing entry
                    // still has to match the filter model when one is set.
                    if (((d.ShowInfo && (entry.Priority == Priority.Debug || entry.Priority == Priority.Informational)) ||
                        (d.ShowCritical && (entry.Priority == Priority.Alert || entry.Priority == Priority.Critical || entry.Priority == Priority.Emergency || entry.Priority == Priority.Error)) ||
                        (d.ShowWarning && (entry.Priority == Priority.Notice || entry.Priority == Priority.Warning))))
                    {
                        if (d.FilterModel == null)
                        {
                            itemsToAdd.Add(entry);
                            added = true;
                        }
                        else if (executer.IsMatch(entry))
                        {
                            itemsToAdd.Add(entry);
                            added = true;
                        }
                    }

                    if (!added)
                    {
                        filteredCount++;
                    }

                    count++;

                    if (verbose && count % 1000 == 0)
                    {
                        FireCommandProgress(s, Level.Verbose, ServerManagerLibrary.Resources.READING + "  " + ServerManagerLibrary.Resources.COUNT + ": " + count.ToIntegerString());
                    }
                }

                // Turns the count of examined entries into an inclusive last position. Starting at
                // 101 with 50 examined gives an end of 150, and with none examined the end equals
                // the start.
                if (count > 0)
                {
                    --count;
                }

                int end = position + count;

                if (verbose)
                {
                    FireCommandProgress(s, Level.Verbose, string.Format("{0}  {1}: {2} - {3}  {4}: {5}  {6}: {7}",
                                                           ServerManagerLibrary.Resources.READ_COMPLETE,
                                                           ServerManagerLibrary.Resources.RANGE,
                                                           position, end,
                                                           ServerManagerLibrary.Resources.COUNT,
                                                           itemsToAdd.Count,
                                                           ServerManagerLibrary.Resources.TOTAL_COUNT,
                                                           totalCount));
                }

                response.State = LogReaderStates.Reading;
                response.LatestPosition = position;
                // The oldest position is capped at the repository's total entry count.
                response.OldestPosition = Math.Min(end, totalCount);
                response.Clear = clear;
                response.AutoAdvance = d.AutoAdvance;
                response.TotalEntryCount = totalCount;
                response.FilteredCount = filteredCount;
            }
        }

        /// <summary>
        /// Returns the entries of a day-based syslog page. Items are set only when the reader
        /// returns a list.
        /// </summary>
        private SyslogRepositoryReadResponse ReadSyslogDaysPerPage(Sender s, DataProviderModel dataProvider, HostModel host, SyslogConsolidationModel itemModel, ReaderParams d, bool verbose)
        {
            SyslogRepositoryReadResponse readResponse = new SyslogRepositoryReadResponse();

            List<SyslogEntry> itemsToAdd = ReadSyslogDaysPerPage(s, dataProvider, host, itemModel, d, readResponse, verbose);
            if (itemsToAdd != null)
            {
                readResponse.Items = itemsToAdd;
            }

            return readResponse;
        }

        /// <summary>
        /// Returns a day-based syslog page as a table. When the reader returns null, no table is
        /// built and DataTable keeps its default.
        /// </summary>
        private TableReadResponse ReadDaysPerPage(Sender s, DataProviderModel dataProvider, HostModel host, SyslogConsolidationModel itemModel, ReaderParams d, bool verbose)
        {
            TableReadResponse readResponse = new TableReadResponse();
            List<SyslogEntry> itemsToAdd = ReadSyslogDaysPerPage(s, dataProvider, host, itemModel, d, readResponse, verbose);

            if (itemsToAdd != null)
            {
                readResponse.DataTable = CreateDataTableFromEntries(host, "Syslog", itemModel, itemsToAdd);
            }

            return readResponse;
        }

        #endregion
    }
