/*
 * Reads pages of Graph audit log entries, and pages of SNMP trap entries, from a log repository
 * and returns them as item lists or as DataTableEx tables. Graph audit entries are paged in two
 * ways: by position, a run of XPerPage entries starting at MoveToPage, or by day, a window of
 * XPerPage whole days counted back from today. Both kinds of reader follow the same steps: create
 * the repository with the cts token, assign column models, open it, read, and close it in a
 * finally block. Each entry is then kept only if it passes the severity switches and the optional
 * FilterModel. Several readers write back into the shared GraphAuditLogReaderParams object
 * (MoveToPage, StartDate), so the caller sees those changes after the call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using XPlatformServer;
using ServerManagerLibrary;
using ServerManagerService;
using System.Data.SqlClient;
using ServerManagerWindowsLibrary;
using System.IO;
using XPlatformWindowsShared;
using System.Net.Sockets;
using XPlatformShared.Protocols.Roap;
using XPlatformShared;
using XPlatformShared.Data;
using ServerManagerWindowsLibrary.LogRepository;

    /// <summary>
    /// Generic log class to run the tests
    /// </summary>
    public partial class LogRepositoryObject : ObjectImplementationBase, ILogRepositoryObject
    {
        /// <summary>
        /// Builds a table for text log entries from a keyed set of columns. TIME is registered
        /// first, then every column that any entry carries a value for, and finally FLAG and
        /// MESSAGE.
        /// </summary>
        private DataTableEx CreateDataTableFromEntries(HostModel hostModel, string log, TextLogMonitorBaseItemModel itemModel, List<TextLogEntry> entries)
        {
            Dictionary<string, ColumnModel> dictionary = new Dictionary<string, ColumnModel>();

            AddColumn(dictionary, "TIME", DataTableDataTypes.DateTime);

            foreach (TextLogEntry entry in entries)
            {
                if (entry.ColumnValueModels != null && entry.ColumnValueModels.Count > 0)
                {
                    foreach (KeyValuePair<string, ColumnValueModel> valueModel in entry.ColumnValueModels)
                    {
                        if (!dictionary.ContainsKey(valueModel.Key))
                        {
                            // Only keys that itemModel.ColumnsModel can resolve become columns, so
                            // an entry value with an unknown key gets no column. The dictionary
                            // keeps one column per key, however many entries share that key.
                            ColumnModel columnModel = itemModel.ColumnsModel.GetFromKey(valueModel.Key);
                            if (columnModel != null)
                            {
                                dictionary.Add(columnModel.Key, columnModel);
                            }
                        }
                    }
                }
            }

            AddColumn(dictionary, "FLAG", DataTableDataTypes.Flags);
            AddColumn(dictionary, "MESSAGE", DataTableDataTypes.String);
            // The table is named "host/log", using the string form of the HostModel.
            return DataTableExtensions.CreateTableFromRows<TextLogEntry>(string.Format("{0}/{1}", hostModel, log), dictionary.Values.ToList(), entries);
        }

        /// <summary>
        /// Position-paged read that returns raw items. Unlike the table variant, it does not
        /// auto-advance, so it can return fewer than XPerPage items.
        /// </summary>
        private GraphAuditLogRepositoryReadResponse ReadGraphAuditLogEntriesPerPage(Sender s, DataProviderModel dataProvider, HostModel host, string log, GraphAuditLogMonitorBaseItemModel itemModel, GraphAuditLogReaderParams d, bool verbose)
        {
            GraphAuditLogRepositoryReadResponse response = new GraphAuditLogRepositoryReadResponse();
            List<GraphAuditLogEntry> list = new List<GraphAuditLogEntry>();
            ReadEntriesPerPage(s, dataProvider, host, log, itemModel, d, response, verbose, list);
            response.Items = list;
            return response;
        }

        /// <summary>
        /// Position-paged read that, with AutoAdvance set, keeps reading later position ranges
        /// until XPerPage entries pass the filters or the repository runs out.
        /// </summary>
        private TableReadResponse ReadEntriesPerPage(Sender s, DataProviderModel dataProvider, HostModel host, string log, GraphAuditLogMonitorBaseItemModel itemModel, GraphAuditLogReaderParams d, bool verbose)
        {
            TableReadResponse response = new TableReadResponse();
            List<GraphAuditLogEntry> entries = new List<GraphAuditLogEntry>();
            ReadEntriesPerPage(s, dataProvider, host, log, itemModel, d, response, verbose, entries);

            // For example, with XPerPage 50 and MoveToPage 0, the first pass keeps 30 entries.
            // MoveToPage then becomes 50, and positions 50 onward are read until 20 more are kept.
            // If the total count is 40, the loop stops at once.
            if (entries != null && entries.Count < d.XPerPage && d.AutoAdvance)
            {
                // Attempt auto-advance
                while (entries.Count < d.XPerPage)
                {
                    d.MoveToPage += d.XPerPage;
                    if (d.MoveToPage > response.TotalEntryCount)
                    {
                        break;
                    }
                    // Clearing StartDate makes every later pass take the position branch at
                    // MoveToPage rather than searching by date again.
                    d.StartDate = null;

                    TableReadResponse autoAdvanceResponse = new TableReadResponse();
                    // The same entries list is passed in, so the per-pass cap in the core reader
                    // counts entries kept by earlier passes.
                    ReadEntriesPerPage(s, dataProvider, host, log, itemModel, d, autoAdvanceResponse, verbose, entries);

                    // LatestPosition stays at the first pass's start, OldestPosition moves to the
                    // last pass's end, and the filtered counts add up across all passes.
                    response.OldestPosition = autoAdvanceResponse.OldestPosition;
                    response.FilteredCount += autoAdvanceResponse.FilteredCount;
                    response.TotalEntryCount = autoAdvanceResponse.TotalEntryCount;
                }
            }

            response.DataTable = CreateDataTableFromEntries(host, log, itemModel, entries);
            return response;
        }

        /// <summary>
        /// Core position reader. It appends matching entries to itemsToAdd until that list holds
        /// XPerPage items, and fills response with the range covered and the counts.
        /// </summary>
        private void ReadEntriesPerPage(Sender s, DataProviderModel dataProvider, HostModel host, string log, GraphAuditLogMonitorBaseItemModel itemModel, GraphAuditLogReaderParams d, BaseReadResponse response, bool verbose, List<GraphAuditLogEntry> itemsToAdd)
        {
            int index = 0;
            // moveToPage is overwritten in both read branches below. clear stays true, so every
            // response from this reader asks for a clear.
            int moveToPage = 1;
            bool clear = true;
            int numOfEntriesInRepository = 0;

            // When no severity flag is set, every level passes. A given start date is then reset
            // to zero ticks so the date branch below is skipped, and reading starts at position 0;
            // with no start date (as on the auto-advance passes) reading starts at MoveToPage.
            bool filterFlags = d.ShowInfo || d.ShowWarning || d.ShowCritical;
            if (!filterFlags && d.StartDate != null)
            {
                d.StartDate = new DateTime();
                d.MoveToPage = 0;
            }

            List<GraphAuditLogEntry> retrievedEntries;
            // The repository is created from the host name, the log and the data provider, and is
            // bound to the cts cancellation token. The using block disposes it after Close.
            using (IRepositoryGraphAuditLog repository = GraphAuditLogRepositoryFactory.Create(host.Name, log, dataProvider, this, cts.Token))
            {
                if (verbose)
                {
                    FireCommandProgress(s, XPlatformShared.Level.Detail, Resources.OPENING + "  " + Resources.LOG_REPOSITORY + ": " + repository.GetConnectionInformation(), 0);
                }

                // Set the columns
                if (itemModel != null)
                {
                    // When itemModel is null, this method leaves the repository's column models
                    // unset.
                    repository.ColumnModels = itemModel.ColumnsModel.Columns;
                }

                repository.Open();

                try
                {
                    // The Ticks > 0 test sends the zero-tick date set above to the position
                    // branch, so only a real start date triggers a date search.
                    if (d.StartDate != null && d.StartDate.Value.Ticks > 0)
                    {
                        // Positions are computed per second. Therefore, as the moveToPage is used to reference the start date of the range
                        // of entries to retrieve, we need include in the range the milliseconds offset.
                        DateTime temp = d.StartDate.Value;
                        // The added ticks equal one day minus one tick, so a start of midnight
                        // gives 23:59:59.9999999 on the same day as the end of the range.
                        DateTime endOfTheDay = temp.AddTicks(863999999999);
                        // When the startDate is specified, e.g. time to go back to logs, we need to configure the time frame to read
                        if (verbose)
                        {
                            FireCommandProgress(s, XPlatformShared.Level.Detail, string.Format("{0}  {1}: {2}", Resources.QUERYING, Resources.SINCE, d.StartDate), 0);
                        }

                        // The date overload also reports the position it starts at, and that
                        // position becomes the range start shown in progress and in the response.
                        retrievedEntries = repository.GetRange(endOfTheDay, d.XPerPage, out moveToPage, out numOfEntriesInRepository);
                    }
                    else
                    {
                        // Otherwise we need to configure the range using the moveToPage
                        moveToPage = d.MoveToPage;
                        if (verbose)
                        {
                            FireCommandProgress(s, XPlatformShared.Level.Detail, string.Format("{0}  {1}: {2} - {3}", Resources.QUERYING, Resources.RANGE, moveToPage, moveToPage + d.XPerPage - 1), 0);
                        }

                        // The position overload starts at d.MoveToPage, and moveToPage was already
                        // set to that value above.
                        retrievedEntries = repository.GetRange(d.MoveToPage, d.XPerPage, out numOfEntriesInRepository);
                    }
                }
                finally
                {
                    // Close runs even if GetRange throws. The exception then leaves this method,
                    // and itemsToAdd and response stay unchanged.
                    repository.Close();
                }
            }

            // Filter the entries
            FilterExecuter<GraphAuditLogEntry> filterExecuter = new FilterExecuter<GraphAuditLogEntry>(d.FilterModel);
            int filteredCount = 0;
            foreach (GraphAuditLogEntry logEntry in retrievedEntries)
            {
                // The cap is tested before the entry is examined, so entries past the cap are
                // neither counted in index nor in filteredCount.
                if (itemsToAdd.Count >= d.XPerPage)
                {
                    break;
                }

                logEntry.Version = 7;
                // Severity mapping: ShowCritical admits Critical and Emergency, ShowWarning admits
                // Warning, ShowInfo admits Info. With no switch set, every level passes, and only
                // FilterModel can reject an entry.
                bool isValid = false;

                // Check the flags
                if (!filterFlags ||
                ((d.ShowCritical && (logEntry.Level == Level.Critical || logEntry.Level == Level.Emergency))
                    || (d.ShowWarning && logEntry.Level == Level.Warning)
                    || (d.ShowInfo && logEntry.Level == Level.Info)))
                {
                    // Check the filter
                    if (d.FilterModel == null)
                    {
                        itemsToAdd.Add(logEntry);
                        isValid = true;
                    }
                    else if (filterExecuter.IsMatch(logEntry)) // The filter model is not null   
                    {
                        itemsToAdd.Add(logEntry);
                        isValid = true;
                    }
                }

                if (!isValid)
                {
                    // Entries rejected by either the severity check or the filter are counted, and
                    // this becomes FilteredCount.
                    ++filteredCount;
                }

                // index counts the entries examined in this pass, accepted or rejected, and feeds
                // the range end below.
                ++index;
                if (verbose && ((index % 1000)) == 0)
                {
                    FireCommandProgress(s, XPlatformShared.Level.Detail, Resources.READING + "  " + Resources.COUNT + ": " + StringExtensions.ToIntegerString(index), 0);
                }
            }

            if (index > 0)
            {
                // index becomes the offset of the last examined entry. For example, 50 examined
                // from start 100 gives an end of 149. If nothing was examined, the end equals the
                // start.
                index -= 1;
            }

            int moveToEndPage = moveToPage + index;
            // The end is capped at the repository's entry count, which was reported by GetRange.
            int endPage = Math.Min(moveToEndPage, numOfEntriesInRepository);
            if (verbose)
            {
                FireCommandProgress(s, XPlatformShared.Level.Detail, string.Format("{0}  {1}: {2} - {3}  {4}: {5}  {6}: {7}", Resources.READ_COMPLETE, Resources.RANGE, moveToPage, moveToEndPage, Resources.COUNT, itemsToAdd.Count, Resources.TOTAL_COUNT, numOfEntriesInRepository), 0);
            }

            response.State = LogReaderStates.Idle;
            // LatestPosition is the start of this pass and OldestPosition is its capped end. The
            // auto-advance caller overwrites only OldestPosition.
            response.LatestPosition = moveToPage;
            response.OldestPosition = endPage;
            response.Clear = clear;
            response.AutoAdvance = d.AutoAdvance;
            response.TotalEntryCount = numOfEntriesInRepository;
            response.FilteredCount = filteredCount;
        }

        /// <summary>
        /// Day-paged read that returns raw items. Items stays at its default when the core reader
        /// returns null.
        /// </summary>
        private GraphAuditLogRepositoryReadResponse ReadGraphAuditLogDaysPerPage(Sender s, DataProviderModel dataProvider, HostModel host, string log, GraphAuditLogMonitorBaseItemModel itemModel, GraphAuditLogReaderParams d, bool verbose)
        {
            GraphAuditLogRepositoryReadResponse response = new GraphAuditLogRepositoryReadResponse();
            List<GraphAuditLogEntry> list = ReadGraphAuditLogDaysPerPage(s, dataProvider, host, log, itemModel, d, response, verbose);
            if (list != null)
            {
                response.Items = list;
            }

            return response;
        }

        /// <summary>
        /// Day-paged read that returns a table. DataTable is left unset when the core reader
        /// returns null.
        /// </summary>
        private TableReadResponse ReadDaysPerPage(Sender s, DataProviderModel dataProvider, HostModel host, string log, GraphAuditLogMonitorBaseItemModel itemModel, GraphAuditLogReaderParams d, bool verbose)
        {
            TableReadResponse response = new TableReadResponse();
            List<GraphAuditLogEntry> list = ReadGraphAuditLogDaysPerPage(s, dataProvider, host, log, itemModel, d, response, verbose);
            if (list != null)
            {
                response.DataTable = CreateDataTableFromEntries(host, log, itemModel, list);
            }

            return response;
        }

        /// <summary>
        /// Core day reader. It reads the XPerPage-day window for page d.MoveToPage, filters it, and
        /// fills response. It returns null only if the loop ends without reaching its return, for
        /// example when cancellation is requested before or between passes.
        /// </summary>
        private List<GraphAuditLogEntry> ReadGraphAuditLogDaysPerPage(Sender s, DataProviderModel dataProvider, HostModel host, string log, GraphAuditLogMonitorBaseItemModel itemModel, GraphAuditLogReaderParams d, BaseReadResponse response, bool verbose)
        {
            DateTime latestDT = DateTime.MinValue, earliestDT = DateTime.MinValue;

            bool filterFlags = d.ShowInfo || d.ShowWarning || d.ShowCritical;
            if (!filterFlags)
            {
                // With no severity switch set, the page becomes 0. The window loop below treats
                // page 0 like page 1, which is the window ending today.
                d.StartDate = new DateTime();
                d.MoveToPage = 0;
            }
            else
            {
                if (d.StartDate != null)
                {
                    // With a severity switch set and a start date given, GetInitialPage converts
                    // that date into the page number to read.
                    d.MoveToPage = GetInitialPage(d.StartDate.Value, d.XPerPage);
                }
            }

            List<GraphAuditLogEntry> list = new List<GraphAuditLogEntry>();

            int filteredCount = 0;
            // The loop repeats only when AutoAdvance below returns true while the list is still
            // empty.
            while ((list.Count == 0) && !cts.IsCancellationRequested)
            {
                DateTime nowDate = DateTime.Now;
                nowDate = new DateTime(nowDate.Year, nowDate.Month, nowDate.Day);
                // The window ends at the last tick of today, local time, and starts at midnight
                // XPerPage - 1 days earlier. With XPerPage 7, page 1 covers today and the 6 days
                // before it.
                long latestTicks = nowDate.Ticks + TimeSpan.TicksPerDay - 1;
                long earliestTicks = latestTicks + 1 - d.XPerPage * TimeSpan.TicksPerDay;
                // Each page after the first moves both ends back by XPerPage days. With XPerPage
                // 7, page 3 shifts 14 days and covers the days 14 to 20 days before today.
                for (int i = 1; i < d.MoveToPage; i++)
                {
                    earliestTicks = earliestTicks - d.XPerPage * TimeSpan.TicksPerDay;
                    latestTicks = latestTicks - d.XPerPage * TimeSpan.TicksPerDay;
                }

                latestDT = new DateTime(latestTicks);
                earliestDT = new DateTime(earliestTicks);

                // Try next time if no valid entries in current reading 
                bool clear = true;
                int index = 0;
                
                using (IRepositoryGraphAuditLog repository = GraphAuditLogRepositoryFactory.Create(host.Name, log, dataProvider, this, cts.Token))
                {
                    if (verbose)
                    {
                        FireCommandProgress(s, XPlatformShared.Level.Detail, Resources.OPENING + "  " + Resources.LOG_REPOSITORY + ": " + repository.GetConnectionInformation(), 0);
                    }

                    // Set the columns
                    if (itemModel != null)
                    {
                        repository.ColumnModels = itemModel.ColumnsModel.Columns;
                    }

                    // The repository is opened on the window itself, so GetNext returns only
                    // entries inside it until it returns null.
                    repository.Open(earliestDT, latestDT);
                    try
                    {
                        if (verbose)
                        {
                            FireCommandProgress(s, XPlatformShared.Level.Detail, Resources.QUERYING + "  " + Resources.RANGE + ": " + earliestDT.ToShortDisplayString() + " - " + latestDT.ToShortDisplayString(), 0);
                        }

                        GraphAuditLogEntry entry = repository.GetNext();

                        FilterExecuter<GraphAuditLogEntry> filterExecuter = new FilterExecuter<GraphAuditLogEntry>(d.FilterModel);
                        while (entry != null)
                        {
                            entry.Version = 7;

                            ++index;
                            if (verbose && ((index % 1000) == 0))
                            {
                                FireCommandProgress(s, XPlatformShared.Level.Detail, Resources.READING + "  " + Resources.COUNT + ": " + StringExtensions.ToIntegerString(index), 0);
                            }

                            // Check the flags
                            bool isValid = false;
                            if ((!filterFlags ||
                            ((d.ShowCritical && (entry.Level == Level.Critical || entry.Level == Level.Emergency))
                                || (d.ShowWarning && entry.Level == Level.Warning)
                                || (d.ShowInfo && entry.Level == Level.Info))))
                            {
                                // Check the filter
                                if (d.FilterModel == null)
                                {
                                    list.Add(entry);
                                    isValid = true;
                                }
                                else if (filterExecuter.IsMatch(entry)) // The filter model is not null   
                                {
                                    list.Add(entry);
                                    isValid = true;
                                }
                            }

                            if (!isValid)
                            {
                                // filteredCount is not reset between loop passes, so rejected
                                // entries from auto-advanced windows add up. index, by contrast,
                                // restarts at 0 on each pass.
                                ++filteredCount;
                            }

                            entry = repository.GetNext();
                        }
                    }
                    finally
                    {
                        repository.Close();
                    }

                    // When AutoAdvance returns true, continue disposes this repository and
                    // rebuilds the window from d.MoveToPage on the next pass. No response fields
                    // are written for the skipped window.
                    if (AutoAdvance<GraphAuditLogEntry>(s, list, repository, d, verbose))
                    {
                        // AutoAdvanced
                        continue;
                    }

                    int totalPages = 1;
                    DateTime oldestTimeStamp = repository.GetOldestDateTime();
                    // A zero-tick oldest timestamp yields a single page.
                    if (oldestTimeStamp.Ticks == 0)
                    {
                        totalPages = 1;
                    }
                    else
                    {
                        nowDate = DateTime.Now;
                        nowDate = new DateTime(nowDate.Year, nowDate.Month, nowDate.Day);
                        latestTicks = nowDate.Ticks + TimeSpan.TicksPerDay - 1;
                        TimeSpan spanForBG = new TimeSpan(latestTicks - oldestTimeStamp.Ticks);

                        // The number of whole days from the oldest entry to the end of today, plus
                        // one, is rounded up to pages. For example, 20 days plus some hours gives
                        // 21 days, which is 3 pages of 7, and 22 days gives 4 pages. XPerPage must
                        // be nonzero here, or Math.DivRem throws DivideByZeroException.
                        int divs = Math.DivRem(spanForBG.Days + 1, d.XPerPage, out int mod);
                        totalPages = divs + (mod == 0 ? 0 : 1);
                        // The total never drops below the page being shown.
                        totalPages = Math.Max(d.MoveToPage, totalPages);
                    }

                    if (verbose)
                    {
                        FireCommandProgress(s, XPlatformShared.Level.Detail, Resources.READ_COMPLETE + "  " + Resources.CURRENT_PAGE + ": " + d.MoveToPage + "  " + Resources.COUNT + ": " + index + "  " + Resources.TOTAL_PAGES + ": " + totalPages, 0);
                    }

                    response.State = LogReaderStates.Idle;
                    response.PageLatestDT = latestDT;
                    response.PageOldestDT = earliestDT;
                    // The ushort casts keep only the low 16 bits, so page numbers above 65535
                    // wrap.
                    response.CurrentPage = (ushort)d.MoveToPage;
                    response.TotalPages = (ushort)totalPages;
                    response.Clear = clear;
                    response.AutoAdvance = d.AutoAdvance;
                    // Here TotalEntryCount is the number of entries read in this window before
                    // filtering, not the repository total that the position reader reports.
                    response.TotalEntryCount = index;
                    response.FilteredCount = filteredCount;

                    return list;
                }
            }

            return null;
        }

        /// <summary>
        /// Builds the Graph audit table. LEVEL_IMAGE, STATUS, TIME and LOG are registered first,
        /// then the default columns for the item type, then entry-specific columns, and
        /// CORRELATION_ID, FLAG and MESSAGE last. Duplicate keys keep their first registration.
        /// </summary>
        private DataTableEx CreateDataTableFromEntries(HostModel hostModel, string log, GraphAuditLogMonitorBaseItemModel itemModel, List<GraphAuditLogEntry> entries)
        {
            Dictionary<string, ColumnModel> dictionary = new Dictionary<string, ColumnModel>();
            AddColumn(dictionary, "LEVEL_IMAGE", DataTableDataTypes.LogLevelImage);
            AddColumn(dictionary, "STATUS", DataTableDataTypes.String);
            AddColumn(dictionary, "TIME", DataTableDataTypes.DateTime);
            AddColumn(dictionary, "LOG", DataTableDataTypes.String);
            // itemModel is dereferenced here and below, so this method needs a non-null itemModel,
            // even though the readers accept null.
            foreach (ColumnModel columnModel in GraphAuditLogMonitorBaseItemModel.GetDefaultColumns(itemModel.Type))
            {
                if (!dictionary.ContainsKey(columnModel.Key))
                {
                    dictionary.Add(columnModel.Key, columnModel);
                }
            }

            foreach (GraphAuditLogEntry entry in entries)
            {
                if (entry.ColumnValueModels != null && entry.ColumnValueModels.Count > 0)
                {
                    foreach (KeyValuePair<string, ColumnValueModel> valueModel in entry.ColumnValueModels)
                    {
                        if (!dictionary.ContainsKey(valueModel.Key))
                        {
                            ColumnModel columnModel = itemModel.ColumnsModel.GetFromKey(valueModel.Key);
                            if (columnModel != null)
                            {
                                dictionary.Add(columnModel.Key, columnModel);
                            }
                        }
                    }
                }
            }

            AddColumn(dictionary, "CORRELATION_ID", DataTableDataTypes.String);
            AddColumn(dictionary, "FLAG", DataTableDataTypes.Flags);
            AddColumn(dictionary, "MESSAGE", DataTableDataTypes.String);
            DataTableEx table = DataTableExtensions.CreateTableFromRows<GraphAuditLogEntry>(string.Format("{0}/{1}", hostModel, log), dictionary.Values.ToList(), entries);
            // The host Id is stored as an extended property, so a later consumer of the table can
            // find the source host.
            table.SetExtendedProperty("HostId", hostModel.Id);
            return table;
        }

        /// <summary>
        /// SNMP trap counterpart of the position-paged item read. It returns whatever one pass
        /// keeps, without auto-advance.
        /// </summary>
        private SnmpTrapRepositoryReadResponse ReadSnmpTrapEntriesPerPage(Sender s, DataProviderModel dataProvider, HostModel host, SnmpTrapReaderParams d, bool verbose)
        {
            SnmpTrapRepositoryReadResponse response = new SnmpTrapRepositoryReadResponse();
            List<SnmpTrapEntry> list = new List<SnmpTrapEntry>();
            ReadEntriesPerPage(s, dataProvider, host, d, response, verbose, list);
            response.Items = list;
            return response;
        }

        // ReadEntriesPerPage
        private TableReadResponse ReadEntriesPerPage(Sender s, DataProviderModel dataProvider, HostModel host, SnmpTrapReaderParams d, bool verbose)
        {
            // SNMP trap position-paged table read. It uses the same auto-advance loop as the Graph
            // audit version and changes d.MoveToPage and d.StartDate in the same way.
            TableReadResponse response = new TableReadResponse();
            List<SnmpTrapEntry> entries = new List<SnmpTrapEntry>();
            ReadEntriesPerPage(s, dataProvider, host, d, response, verbose, entries);

            // Auto-advance stops when XPerPage entries are kept or when MoveToPage passes the last
            // reported total. Each pass adds its filtered count to the response.
            if (entries != null && entries.Count < d.XPerPage && d.AutoAdvance)
            {
                // Attempt auto-advance
                while (entries.Count < d.XPerPage)
                {
                    d.MoveToPage += d.XPerPage;
                    if (d.MoveToPage > response.TotalEntryCount)
                    {
                        break;
                    }
                    d.StartDate = null;

                    TableReadResponse autoAdvanceResponse = new TableReadResponse();
                    ReadEntriesPerPage(s, dataProvider, host, d, autoAdvanceResponse, verbose, entries);

                    response.OldestPosition = autoAdvanceResponse.OldestPosition;
                    response.FilteredCount += autoAdvanceResponse.FilteredCount;
                    response.TotalEntryCount = autoAdvanceResponse.TotalEntryCount;
                }
            }

            // The SNMP table is built from the host and the accumulated entries only, with no log
            // name or item model.
            response.DataTable = CreateDataTableFromEntries(host, entries);
            return response;
        }
    }
