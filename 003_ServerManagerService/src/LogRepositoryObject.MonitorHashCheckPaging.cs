/*
 * Reads one page of log-repository entries, where a page is a window of XPerPage whole days
 * counted back from the end of today, and records the paging state on a response object. Monitor
 * reads drop rows by level toggles and an optional filter model, while hash-check reads keep every
 * row. When a page is empty and auto-advance is on, AutoAdvance moves MoveToPage to the page
 * holding the last entry and the read loop runs again with a fresh repository. Entry lists can be
 * turned into DataTableEx tables through a column dictionary that ignores duplicate keys. The
 * object handlers return repository metadata and set flags on entries, picking the repository
 * factory by log type.
 */
using ServerManagerLibrary;
using ServerManagerService;
using ServerManagerWindowsLibrary;
using ServerManagerWindowsLibrary.LogRepository;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using XPlatformServer;
using XPlatformShared;
using XPlatformShared.Data;
using XPlatformShared.Protocols;
using XPlatformShared.Protocols.Roap;

    public partial class LogRepositoryObject : ObjectImplementationBase, ILogRepositoryObject
    {
        #region Private Methods

        /// <summary>
        /// page down to the correct location
        /// </summary>
        private List<DataRowEntry> ReadMonitorDaysPerPage(Sender s, DataProviderModel dataProvider, MonitorModel mm, ColumnsModel columnsModel, ReaderParams d, BaseReadResponse response, bool verbose)
        {
            // With no level toggle set, every row passes the level test below, the date is reset
            // and the page is forced to zero.
            bool isFilter = d.ShowInfo || d.ShowWarning || d.ShowCritical;
            if (!isFilter) // Important! set the queried datetimes to default (indcates full_range, not to use dates in sql queries)
            {
                // new DateTime() has zero ticks, the same value as DateTime.MinValue.
                d.StartDate = new DateTime();
                d.MoveToPage = 0;
            }
            else if (d.StartDate.HasValue) // Important! auto advance to a certain XPerPage (based on the specified start date)
            {
                // GetInitialPage derives the page from the start date and page size, and its
                // result replaces whatever MoveToPage the caller sent.
                d.MoveToPage = GetInitialPage(d.StartDate.Value, d.XPerPage);
            }

            List<DataRowEntry> entries = new List<DataRowEntry>();

            DateTime latestDT;
            DateTime oldestDT;
            bool clear;
            int count;
            int x;

            // Declared outside the loop, so rows skipped on empty pages that triggered
            // auto-advance are added to the final FilteredCount, while count restarts on each
            // pass.
            int skippedByFilter = 0;
            // The body either returns or continues. It continues only after AutoAdvance changed
            // the page, so the loop ends with null only when cancellation is requested.
            while (entries.Count == 0 && !cts.IsCancellationRequested)
            {
                DateTime today = DateTime.Now;
                today = new DateTime(today.Year, today.Month, today.Day, 0, 0, 0);
                // latest is the last tick of today, and oldest is midnight XPerPage - 1 days
                // earlier, so one page covers XPerPage whole calendar days.
                long latest = today.Ticks + TimeSpan.TicksPerDay - 1;
                long oldest = latest + 1 - (d.XPerPage * TimeSpan.TicksPerDay);

                // Each page after the first moves both ends of the window back by XPerPage days,
                // the same stepping as in the hash-check reader below.
                for (x = ONE; x < d.MoveToPage; x++)
                {
                    oldest = oldest - (d.XPerPage * TimeSpan.TicksPerDay);
                    latest = latest - (d.XPerPage * TimeSpan.TicksPerDay);
                }

                latestDT = new DateTime(latest);
                oldestDT = new DateTime(oldest);
                // clear is never changed before it is copied to the response.
                clear = true;
                count = ZERO;

                // A new repository is created on every pass, and the using block disposes it on
                // continue and on return alike.
                using (IRepositoryDataRow repLog = ServerManagerService.MonitorRepositoryFactory.Create(mm, columnsModel?.Columns, dataProvider, this, cts.Token))
                {
                    if (verbose)
                    {
                        FireCommandProgress(s, Level.ROAP_INFO, Resources.OPENING + Constants.TWO_SPACE + Resources.LOG_REPOSITORY + Constants.COLON_SPACE + repLog.GetConnectionInformation(), ZERO);
                    }

                    // Open can take time, especially for MySql when doing remote network access
                    repLog.Open(oldestDT, latestDT);
                    // The finally block closes the repository even if reading throws. AutoAdvance
                    // and GetOldestDateTime are called only after Close.
                    try
                    {
                        if (verbose)
                        {
                            FireCommandProgress(s, Level.ROAP_INFO, Resources.QUERYING + Constants.TWO_SPACE + Resources.RANGE + Constants.COLON_SPACE + oldestDT.ToShortDisplayString() + Constants.SPACED_HYPHEN + latestDT.ToShortDisplayString(), ZERO);
                        }

                        // GetNext returns null once the window is exhausted, which ends the read
                        // loop.
                        DataRowEntry de = repLog.GetNext();

                        // Built once per pass, but consulted only when FilterModel is non-null.
                        FilterExecuter<DataRowEntry> filterExecuter = new FilterExecuter<DataRowEntry>(d.FilterModel);
                        while (de != null)
                        {
                            count++;

                            if (verbose)
                            {
                                // Reports progress once every THOUSAND rows instead of on every
                                // row.
                                if (count % THOUSAND == ZERO)
                                {
                                    FireCommandProgress(s, Level.ROAP_INFO, Resources.READING + Constants.TWO_SPACE + Resources.COUNT + Constants.COLON_SPACE + count.ToIntegerString(), ZERO);
                                }
                            }

                            bool found = false;
                            Level level = de.Level;
                            // Info also admits debug and verbose rows, and Critical also admits
                            // error rows. When filtering is on, a row whose level belongs to no
                            // enabled group is skipped before the filter model is tried.
                            if (!isFilter ||
                                (d.ShowInfo && (level == Level.ROAP_DEBUG || level == Level.ROAP_VERBOSE || level == Level.ROAP_INFO)) ||
                                (d.ShowWarning && level == Level.ROAP_WARNING) ||
                                ((d.ShowCritical && (level == Level.ROAP_CRITICAL_AUDIT || level == Level.ROAP_ERROR))))
                            {
                                if (d.FilterModel == null)
                                {
                                    entries.Add(de);
                                    found = true;
                                }
                                else if (filterExecuter.IsMatch(de))
                                {
                                    entries.Add(de);
                                    found = true;
                                }
                            }

                            // Counts rows rejected by the level test as well as those rejected by
                            // the filter model.
                            if (!found)
                            {
                                skippedByFilter++;
                            }

                            de = repLog.GetNext();
                        }
                    }
                    finally
                    {
                        repLog.Close();
                    }

                    // When the page is empty and AutoAdvance moved MoveToPage further back, the
                    // window is recomputed and read again.
                    if (AutoAdvance(s, entries, repLog, d, verbose))
                    {
                        continue;
                    }

                    DateTime oldestEntry = repLog.GetOldestDateTime();
                    double totalPages;
                    // Zero ticks from GetOldestDateTime is treated as an empty repository, which
                    // is reported as a single page.
                    if (oldestEntry.Ticks == ZERO)
                    {
                        totalPages = ONE;
                    }
                    else
                    {
                        today = DateTime.Now;
                        today = new DateTime(today.Year, today.Month, today.Day, 0, 0, 0);
                        long l = today.Ticks + TimeSpan.TicksPerDay - 1;
                        TimeSpan ts = new TimeSpan(l - oldestEntry.Ticks);
                        // Integer rounding up of whole days over page size. Example: the oldest
                        // entry 20 days back gives 21 days, and 21 / 7 = 3 with no remainder, so 3
                        // pages. An entry 21 days back gives 22 days, so 3 + 1 = 4 pages.
                        totalPages = ((ts.Days + 1) / d.XPerPage) + ((ts.Days + 1) % d.XPerPage == ZERO ? ZERO : ONE);
                        // A requested page older than the oldest entry still counts as the last
                        // page, so CurrentPage never exceeds TotalPages.
                        totalPages = Math.Max(d.MoveToPage, totalPages); // show the page they are moving to if it is the last page
                    }

                    if (verbose)
                    {
                        FireCommandProgress(s, Level.ROAP_INFO, Resources.READ_COMPLETE + Constants.TWO_SPACE + Resources.CURRENT_PAGE + Constants.COLON_SPACE + d.MoveToPage + Constants.TWO_SPACE + Resources.COUNT + Constants.COLON_SPACE + count + Constants.TWO_SPACE + Resources.TOTAL_PAGES + Constants.COLON_SPACE + totalPages, ZERO);
                    }

                    response.State = LogReaderStates.ReadComplete;
                    response.PageLatestDT = latestDT;
                    response.PageOldestDT = oldestDT;
                    response.CurrentPage = (ushort)d.MoveToPage;
                    response.TotalPages = (ushort)totalPages;
                    response.Clear = clear;
                    response.AutoAdvance = d.AutoAdvance;
                    response.TotalEntryCount = count;
                    // FilteredCount is the number of rows skipped, not the number kept.
                    response.FilteredCount = skippedByFilter;

                    return entries;
                }
            }

            // Reached only through cancellation, and callers check for null before using the
            // result.
            return null;
        }

        /// <summary>
        /// Builds the table schema from the monitor's column model. TIME is inserted right after
        /// LEVEL, FLAG follows the configured columns, and TIME is added at the end only when no
        /// LEVEL column exists.
        /// </summary>
        private DataTableEx CreateDataTableFromEntries(MonitorModel mm, ColumnsModel columnsModel, List<DataRowEntry> entries)
        {
            Dictionary<string, ColumnModel> kvps = new Dictionary<string, ColumnModel>();
            bool timeColumnAdded = false;
            // columnsModel is dereferenced here without a null check, unlike in
            // ReadMonitorDaysPerPage.
            foreach (ColumnModel cm in columnsModel.Columns.Items)
            {
                // If the model also lists TIME or FLAG, AddColumn keeps whichever occurrence is
                // added first.
                AddColumn(kvps, cm.Key, cm.DataType);
                if (cm.Key == Constants.LEVEL)
                {
                    AddColumn(kvps, Constants.TIME, DataTableDataTypes.DateTime);
                    timeColumnAdded = true;
                }
            }

            AddColumn(kvps, Constants.FLAG, DataTableDataTypes.Flag);

            if (!timeColumnAdded)
            {
                AddColumn(kvps, Constants.TIME, DataTableDataTypes.DateTime);
            }

            ColumnsModel cols = new ColumnsModel(kvps.Values);
            // The table is named after the monitor model's string form.
            return ServerManagerService.DataTableExtensions.CreateTableFromRows(String.Format("{0}", mm), cols, entries.ToArray());
        }

        /// <summary>
        /// page down to the correct location
        /// </summary>
        private HashCheckRepositoryReadResponse ReadHashCheckDaysPerPage(Sender s, DataProviderModel dataProvider, HostModel host, string log, LogTypes logType, HashCheckReaderParams d, bool verbose)
        {
            // Wraps the shared reader. When it returns null after cancellation, Items keeps
            // whatever value the new response already had.
            HashCheckRepositoryReadResponse response = new HashCheckRepositoryReadResponse();
            List<HashCheckEntry> entries = ReadDaysPerPage(s, dataProvider, host, log, logType, d, response, verbose);
            if (entries != null)
            {
                response.Items = entries;
            }

            return response;
        }

        /// <summary>
        /// Same read, but the entries are turned into a fixed-schema table. DataTable stays unset
        /// on cancellation.
        /// </summary>
        private TableReadResponse ReadDaysPerPage(Sender s, DataProviderModel dataProvider, HostModel host, string log, LogTypes logType, HashCheckReaderParams d, bool verbose)
        {
            TableReadResponse response = new TableReadResponse();
            List<HashCheckEntry> entries = ReadDaysPerPage(s, dataProvider, host, log, logType, d, response, verbose);
            if (entries != null)
            {
                response.DataTable = CreateDataTableFromEntries(host, log, entries);
            }

            return response;
        }

        /// <summary>
        /// Same paging as the monitor reader, without StartDate handling or level filtering, so
        /// MoveToPage is used as sent. skippedByFilter stays zero.
        /// </summary>
        private List<HashCheckEntry> ReadDaysPerPage(Sender s, DataProviderModel dataProvider, HostModel host, string log, LogTypes logType, HashCheckReaderParams d, BaseReadResponse response, bool verbose)
        {
            List<HashCheckEntry> entries = new List<HashCheckEntry>();
            int skippedByFilter = 0;
            while (entries.Count == 0 && !cts.IsCancellationRequested)
            {
                DateTime today = DateTime.Now;
                today = new DateTime(today.Year, today.Month, today.Day, 0, 0, 0);
                long latest = today.Ticks + TimeSpan.TicksPerDay - 1;
                long oldest = latest + 1 - (d.XPerPage * TimeSpan.TicksPerDay);

                // Example with XPerPage 7 and MoveToPage 3: two shifts move the window to days 20
                // back through 14 back. Page 0 or 1 runs no shift and reads the current window.
                for (int x = 1; x < d.MoveToPage; x++)
                {
                    oldest = oldest - (d.XPerPage * TimeSpan.TicksPerDay);
                    latest = latest - (d.XPerPage * TimeSpan.TicksPerDay);
                }

                DateTime latestDT = new DateTime(latest);
                DateTime oldestDT = new DateTime(oldest);
                bool clear = true;
                int count = 0;

                using (IRepositoryHashCheck repLog = ServerManagerService.HashCheckRepositoryFactory.Create(host.Name, log, logType, dataProvider, this, cts.Token))
                {
                    if (verbose)
                    {
                        FireCommandProgress(s, Level.ROAP_INFO, Resources.OPENING + Constants.TWO_SPACE + Resources.LOG_REPOSITORY + Constants.COLON_SPACE + repLog.GetConnectionInformation(), ZERO);
                    }

                    // Column models come from the consolidation template for event, syslog and
                    // text logs. Other log types, or a template with no item, leave ColumnModels
                    // as it was.
                    switch (logType)
                    {
                        case LogTypes.EventLog:
                            {
                                Tuple<TemplateModel, EventLogConsolidationItemModel> tuple = GetEventLogConsolidationTemplateItemModel(new LogRepositoryLogModel(dataProvider.Id, logType, host.Name, log));
                                if (tuple.Item2 != null)
                                {
                                    repLog.ColumnModels = tuple.Item2.ColumnsModel.Columns;
                                }
                                break;
                            }
                        case LogTypes.Syslog:
                            {
                                Tuple<TemplateModel, SyslogConsolidationModel> tuple = GetSyslogConsolidationTemplateItemModel(new LogRepositoryLogModel(dataProvider.Id, logType, host.Name, log));
                                if (tuple.Item2 != null)
                                {
                                    {
                                        repLog.ColumnModels = tuple.Item2.ColumnsModel.Columns;
                                    }
                                }
                                break;
                            }
                        case LogTypes.TextLog:
                            {
                                Tuple<TemplateModel, TextLogConsolidationItemModel> tuple = GetTextLogConsolidationTemplateItemModel(new LogRepositoryLogModel(dataProvider.Id, logType, host.Name, log));
                                if (tuple.Item2 != null)
                                {
                                    repLog.ColumnModels = tuple.Item2.ColumnsModel.Columns;
                                }
                                break;
                            }
                        default:
                            break;
                    }

                    // Open receives the window computed above, after the column models have been
                    // assigned.
                    repLog.Open(oldestDT, latestDT);
                    try
                    {
                        if (verbose)
                        {
                            FireCommandProgress(s, Level.ROAP_INFO, Resources.QUERYING + Constants.TWO_SPACE + Resources.RANGE + Constants.COLON_SPACE + oldestDT.ToShortDisplayString() + Constants.SPACED_HYPHEN + latestDT.ToShortDisplayString(), ZERO);
                        }

                        HashCheckEntry entry = repLog.GetNext();
                        while (entry != null)
                        {
                            count++;

                            if (verbose)
                            {
                                if (count % THOUSAND == ZERO)
                                {
                                    FireCommandProgress(s, Level.ROAP_INFO, Resources.READING + Constants.TWO_SPACE + Resources.COUNT + Constants.COLON_SPACE + count.ToIntegerString(), ZERO);
                                }
                            }

                            // Every row returned for the window is kept, so entries is empty only
                            // when the repository had nothing in range.
                            entries.Add(entry);

                            // Note: no filtering for HashChecks

                            entry = repLog.GetNext();
                        }
                    }
                    finally
                    {
                        repLog.Close();
                    }

                    // Same retry as in the monitor reader: an empty page with a successful
                    // auto-advance restarts the loop with the new MoveToPage.
                    if (AutoAdvance(s, entries, repLog, d, verbose))
                    {
                        // continue the while loop: entriesh.Count == 0
                        continue;
                    }

                    DateTime oldestEntry = repLog.GetOldestDateTime();
                    int totalPages;
                    if (oldestEntry.Ticks == ZERO)
                    {
                        totalPages = ONE;
                    }
                    else
                    {
                        today = DateTime.Now;
                        today = new DateTime(today.Year, today.Month, today.Day, 0, 0, 0);
                        long l = today.Ticks + TimeSpan.TicksPerDay - 1;
                        TimeSpan ts = new TimeSpan(l - oldestEntry.Ticks);
                        // Same rounding as in the monitor reader, but stored in an int.
                        totalPages = ((ts.Days + 1) / d.XPerPage) + ((ts.Days + 1) % d.XPerPage == ZERO ? ZERO : ONE);
                        totalPages = Math.Max(d.MoveToPage, totalPages); // show the page they are moving to if it is the last page
                    }

                    if (verbose)
                    {
                        FireCommandProgress(s, Level.ROAP_INFO, Resources.READ_COMPLETE + Constants.TWO_SPACE + Resources.CURRENT_PAGE + Constants.COLON_SPACE + d.MoveToPage + Constants.TWO_SPACE + Resources.COUNT + Constants.COLON_SPACE + count + Constants.TWO_SPACE + Resources.TOTAL_PAGES + Constants.COLON_SPACE + totalPages, ZERO);
                    }

                    response.State = LogReaderStates.ReadComplete;
                    response.PageLatestDT = latestDT;
                    response.PageOldestDT = oldestDT;
                    response.CurrentPage = (ushort)d.MoveToPage;
                    response.TotalPages = (ushort)totalPages;
                    response.Clear = clear;
                    response.AutoAdvance = d.AutoAdvance;
                    response.TotalEntryCount = count;
                    response.FilteredCount = skippedByFilter;

                    return entries;
                }
            }

            return null;
        }

        /// <summary>
        /// Hash-check tables use a fixed set of columns that does not depend on any template.
        /// </summary>
        private DataTableEx CreateDataTableFromEntries(HostModel hostModel, string log, List<HashCheckEntry> entries)
        {
            // Hash Check columns are LEVEL_IMAGE, STATUS, TIME, HOST, LOG, LOG_TYPE, DATABASE, TABLE, RECORD_ID, MESSAGE
            Dictionary<string, ColumnModel> kvps = new Dictionary<string, ColumnModel>();
            AddColumn(kvps, Constants.LEVEL_IMAGE, DataTableDataTypes.Image);
            AddColumn(kvps, Constants.STATUS, DataTableDataTypes.String);
            AddColumn(kvps, Constants.TIME, DataTableDataTypes.DateTime);
            AddColumn(kvps, Constants.HOST, DataTableDataTypes.String);
            AddColumn(kvps, Constants.LOG, DataTableDataTypes.String);
            AddColumn(kvps, Constants.LOG_TYPE, DataTableDataTypes.String);
            AddColumn(kvps, Constants.DATABASE, DataTableDataTypes.String);
            AddColumn(kvps, Constants.TABLE, DataTableDataTypes.String);
            AddColumn(kvps, Constants.RECORD_ID, DataTableDataTypes.String);
            AddColumn(kvps, Constants.MESSAGE, DataTableDataTypes.String);

            // The table name joins the host's string form and the log name with a slash.
            string tableName = String.Format("{0}/{1}", hostModel, log);
            return ServerManagerService.DataTableExtensions.CreateTableFromRows(tableName, kvps.Values.ToList(), entries);
        }

        /// <summary>
        /// Returns true only when the page is empty, auto-advance is on, the repository has a last
        /// entry, and that entry lies on a later page than MoveToPage. In that case it writes the
        /// new page into d, which the caller's loop then reads.
        /// </summary>
        private bool AutoAdvance<T>(Sender sender, List<T> itemsToAdd, IRepositoryLog<T> repLog, BaseLogReaderParams d, bool verbose) where T : BaseEntry
        {
            if (itemsToAdd.Count == ZERO && d.AutoAdvance)
            {
                // Called after the caller has closed the repository, which is still undisposed at
                // this point.
                T de = repLog.GetLastEntry();
                if (de != null && de is T)
                {
                    // found the last entry, see how far back that is
                    DateTime today = DateTime.Now;
                    today = new DateTime(today.Year, today.Month, today.Day, 0, 0, 0);
                    long l = today.Ticks + TimeSpan.TicksPerDay - 1;
                    TimeSpan ts = new TimeSpan(l - de.DateTime.Ticks);
                    // This divides whole days by XPerPage, rounding up. Example: the last
                    // entry 20 days back (21 days) with XPerPage 7 gives page 3. Because it only
                    // moves when MoveToPage is smaller, repeated passes move further back each
                    // time and eventually stop.
                    int lastEntryPage = (ts.Days + d.XPerPage) / d.XPerPage;

                    // Because the page only ever increases, an empty window at or past the last
                    // entry's page returns false, and the caller then reports the empty page.
                    if (d.MoveToPage < lastEntryPage)
                    {
                        d.MoveToPage = lastEntryPage;
                        if (verbose)
                        {
                            FireCommandProgress(sender, Level.ROAP_INFO, Resources.NO_ENTRIES_FOUND + Constants.TWO_SPACE + Resources.LOG_REPOSITORY_AUTO_ADVANCING, ZERO);
                        }
                        return true;
                    }
                }
            }

            // false tells the caller to finish and report the current page, even when it is empty.
            return false;
        }

        /// <summary>
        /// The first key wins, and later additions with the same key are ignored, so the column
        /// type from the earliest call is kept.
        /// </summary>
        private void AddColumn(Dictionary<string, ColumnModel> kvps, string key, DataTableDataTypes dataType)
        {
            if (!kvps.ContainsKey(key))
            {
                ColumnModel cm = new ColumnModel(key, dataType, true);
                kvps.Add(cm.Key, cm);
            }
        }

        #endregion

        #region Object Handlers

        /// <summary>
        /// Wraps the repository's metadata in a new model whose Id is the data-provider id. The
        /// provider type description is added under TYPE before the repository's own entries are
        /// copied.
        /// </summary>
        [ObjectInterface]
        public async Task<MetaDataModel> GetLogRepositoryMetaData(object sender, uint dataProviderId)
        {
            DataProviderModel dataProviderModel = DataProvidersObject.Instance.Get(dataProviderId, true);
            // The repository is created only to fetch metadata, which is awaited before the copy
            // below.
            MetaDataModel model = await RepositoryFactory.Create(dataProviderModel, this, cts.Token).GetMetaDataAsync();
            MetaDataModel metaDataModel = new MetaDataModel();
            metaDataModel.Id = dataProviderId;
            metaDataModel.Name = model.Name;
            metaDataModel.MetaData.Add(Resources.TYPE, dataProviderModel.Type.GetDescription());
            foreach (KeyValuePair<string, object> kvp in model.MetaData)
            {
                metaDataModel.MetaData.Add(kvp.Key, kvp.Value);
            }

            return metaDataModel;
        }

        /// <summary>
        /// sets the flag on the specified entries of the log
        /// </summary>
        [ObjectInterface]
        public void Flag(object sender, LogRepositoryLogModel m, int[] ids, byte flag)
        {
            // The data provider is resolved once and then handed to whichever repository factory
            // the log type selects.
            DataProviderModel dataProvider = DataProvidersObject.Instance.Get(m.DataProviderId);

            // Each branch opens its repository only for the SetFlag call, and the flag byte is
            // cast to FlagTypes as is. Unlisted log types throw NotImplementedException.
            switch (m.LogType)
            {
                case LogTypes.EventLog:
                    using (IRepositoryEventLog rl = ServerManagerService.EventLogRepositoryFactory.Create(m.Host, m.Log, dataProvider, this, cts.Token))
                    {
                        rl.SetFlag(ids, (FlagTypes)flag);
                    }
                    break;

                case LogTypes.GraphAuditLog:
                    using (IRepositoryGraphAuditLog rl = ServerManagerService.GraphAuditLogRepositoryFactory.Create(m.Host, m.Log, dataProvider, this, cts.Token))
                    {
                        rl.SetFlag(ids, (FlagTypes)flag);
                    }
                    break;

                case LogTypes.Syslog:
                    // Syslog and SNMP trap repositories are created from the host and provider
                    // only, without the log name.
                    using (IRepositorySyslog rl = ServerManagerService.SyslogRepositoryFactory.Create(m.Host, dataProvider, this, cts.Token))
                    {
                        rl.SetFlag(ids, (FlagTypes)flag);
                    }
                    break;

                case LogTypes.SnmpTrap:
                    using (IRepositorySnmpTrap rl = ServerManagerService.SnmpTrapRepositoryFactory.Create(m.Host, dataProvider, this, cts.Token))
                    {
                        rl.SetFlag(ids, (FlagTypes)flag);
                    }
                    break;

                case LogTypes.TextLog:
                // Compressed and decompressed file logs share the text-log repository.
                case LogTypes.CompressFile:
                case LogTypes.DecompressFile:
                    using (IRepositoryTextLog rl = ServerManagerService.TextLogRepositoryFactory.Create(m.Host, m.Log, dataProvider, this, cts.Token))
                    {
                        rl.SetFlag(ids, (FlagTypes)flag);
                    }
                    break;

                case LogTypes.Monitor:
                    {
                        // host is name
                        HostModel host = HostsObject.Instance.Get(m.Host);

                        // log is name
                        TemplateModel template = TemplatesObject.Instance.Get(m.Log);

                        // Host and log are looked up by name to rebuild the MonitorModel, and the
                        // columns argument is null because only flags are written.
                        using (IRepositoryDataRow rl = ServerManagerService.MonitorRepositoryFactory.Create(new MonitorModel(host, template), null, dataProvider, this, cts.Token))
                        {
                            rl.SetFlag(ids, (FlagTypes)flag);
                        }
                    }
                    break;

                default:
                    throw new NotImplementedException();
            }
        }

        #endregion
    }
