   /*
    * Reads paged log entries from two sources, SNMP trap repositories and monitor logs, and fills
    * read responses with them. There are two paging modes. The position mode queries a range of
    * positions, or a range that starts at a date, and then filters the rows in memory until
    * XPerPage are kept. The day mode maps a page number to a window of XPerPage whole days,
    * counted back from the end of today, and reads everything in that window. Outer methods create
    * the response, call a shared reader that fills it, and turn the entries into a DataTableEx or
    * an item list. The reader parameters d are changed in place (MoveToPage, StartDate), so
    * callers see the new values.
    */
   using ServerManagerLibrary;
   using ServerManagerWindowsLibrary;
   using ServerManagerWindowsLibrary.LogRepository;
   using ServerManagerService;
   using System;
   using System.Collections.Generic;
   using System.Linq;
   using XPlatformServer;
   using XPlatformShared;
   using XPlatformShared.Data;
   using XPlatformShared.Protocols.Roap;
   using XPlatformWindowsShared;
   using ITALicensingShared;
   using Task = System.Threading.Tasks.Task;
   using Task2 = System.Threading.Tasks.Task;

   public partial class LogRepositoryObject : ObjectImplementationBase, ILogRepositoryObject
   {
      #region SnmpTrap
      #region Private
      /// <summary>
      /// Position-based SNMP trap read. It appends matching entries to itemsToAdd, which may
      /// already hold entries from an earlier call, stops once the list holds XPerPage, and writes
      /// positions and counts into response.
      /// </summary>
      private void ReadEntriesPerPage(Sender s, DataProviderModel dataProvider, HostModel host, SnmpTrapReaderParams d, BaseReadResponse response, bool verbose, List<SnmpTrapEntry> itemsToAdd)
      {
         int count = 0;
         int latestPosition = 1;
         bool clear = true;
         int totalCount = 0;
         List<SnmpTrapEntry> results;
         // The repository is closed in finally and disposed by the using block before any
         // filtering, so filtering works on the returned list only.
         using (var repository = SnmpTrapRepositoryFactory.Create(host.Name, dataProvider, this, cts.Token))
         {
            if (verbose)
            {
               FireCommandProgress(s, Level.Verbose, Resources.OPENING + "  " + Resources.LOG_REPOSITORY + ": " + repository.GetConnectionInformation());
            }
            repository.Open();

            try
            {
               // A start date with nonzero ticks selects the date query, and the repository
               // reports the first position it returned through latestPosition. Otherwise
               // MoveToPage is used directly as the first position.
               if (d.StartDate.HasValue && d.StartDate.Value.Ticks > 0)
               {
                  // The upper bound is the last tick of the start day, so the whole of that day is
                  // included.
                  DateTime startDateEnd = d.StartDate.Value.AddTicks(TimeSpan.TicksPerDay - 1);

                  if (verbose)
                  {
                     FireCommandProgress(s, Level.Verbose, string.Format("{0}  {1}: {2}", Resources.QUERYING, Resources.SINCE, d.StartDate));
                  }

                  results = repository.GetRange(startDateEnd, d.XPerPage, out latestPosition, out totalCount);
               }
               else
               {
                  latestPosition = d.MoveToPage;
                  if (verbose)
                  {
                     FireCommandProgress(s, Level.Verbose, string.Format("{0}  {1}: {2} - {3}", Resources.QUERYING, Resources.RANGE, latestPosition, latestPosition + d.XPerPage - 1));
                  }
                  // latestPosition was set to MoveToPage above, so the progress message and the
                  // response both report the requested first position.
                  results = repository.GetRange(d.MoveToPage, d.XPerPage, out totalCount);
               }
            }
            finally
            {
               repository.Close();
            }
         }

         // filteredCount counts only entries examined and rejected. Entries left over after the
         // page fills are neither kept nor counted.
         int filteredCount = 0;
         var fs = new FilterExecuter<SnmpTrapEntry>(d.FilterModel);

         foreach (var result in results)
         {
            // This check runs before count is incremented, so count covers only the entries
            // actually examined.
            if (itemsToAdd.Count >= d.XPerPage)
               break;

            bool added = false;

            if (d.FilterModel == null)
            {
               itemsToAdd.Add(result);
               added = true;
            }
            else if (fs.IsMatch(result))
            {
               itemsToAdd.Add(result);
               added = true;
            }

            if (!added)
            {
               filteredCount++;
            }

            count++;
            if (verbose && count % 1000 == 0)
            {
               FireCommandProgress(s, Level.Verbose, Resources.READING + "  " + Resources.COUNT + ": " + count.ToIntegerString());
            }
         }
         // Turns the number scanned into an offset. Scanning 50 entries from position 1 gives
         // count 49 and oldestPosition 50, the last position examined. With nothing scanned,
         // oldestPosition equals latestPosition.
         if (count > 0)
            count--;

         int oldestPosition = latestPosition + count;
         if (verbose)
         {
            FireCommandProgress(s, Level.Verbose, string.Format("{0}  {1}: {2} - {3}  {4}: {5}  {6}: {7}", Resources.READ_COMPLETE, Resources.RANGE, latestPosition, oldestPosition, Resources.COUNT, itemsToAdd.Count, Resources.TOTAL_COUNT, totalCount));
         }

         response.State = LogReaderStates.Completed;
         response.LatestPosition = latestPosition;
         // Capped at the total count so a range that runs past the end of the repository never
         // reports a position beyond it.
         response.OldestPosition = Math.Min(oldestPosition, totalCount);
         // clear is never changed after its initialisation, so this reader always sets Clear to
         // true.
         response.Clear = clear;
         response.AutoAdvance = d.AutoAdvance;

         response.TotalEntryCount = totalCount;
         response.FilteredCount = filteredCount;
      }
      /// <summary>
      /// Day-based SNMP read that returns the entries as an item list. Items stays unset when the
      /// core read returns null.
      /// </summary>
      private SnmpTrapRepositoryReadResponse ReadSnmpTrapDaysPerPage(Sender s, DataProviderModel dataProvider, HostModel host, SnmpTrapReaderParams d, bool verbose)
      {
         SnmpTrapRepositoryReadResponse response = new SnmpTrapRepositoryReadResponse();

         List<SnmpTrapEntry> items = ReadSnmpTrapDaysPerPage(s, dataProvider, host, d, response, verbose);
         if (items != null)
         {
            response.Items = items;
         }
         return response;
      }
      /// <summary>
      /// Same day-based read as above, but the entries are converted into a table with SNMP trap
      /// columns.
      /// </summary>
      private TableReadResponse ReadDaysPerPage(Sender s, DataProviderModel dataProvider, HostModel host, SnmpTrapReaderParams d, bool verbose)
      {
         TableReadResponse response = new TableReadResponse();

         List<SnmpTrapEntry> items = ReadSnmpTrapDaysPerPage(s, dataProvider, host, d, response, verbose);
         if (items != null)
         {
            response.DataTable = CreateDataTableFromEntries(host, items);
         }
         return response;
      }

      /// <summary>
      /// Core day-based read. It fills response and returns the entries in the page's day window,
      /// or returns null if the loop ends without reaching its return.
      /// </summary>
      private List<SnmpTrapEntry> ReadSnmpTrapDaysPerPage(Sender s, DataProviderModel dataProvider, HostModel host, SnmpTrapReaderParams d, BaseReadResponse response, bool verbose)
      {
         // A start date is converted to a page number by GetInitialPage, which replaces the
         // requested page in d.
         if (d.StartDate.HasValue)
            d.MoveToPage = GetInitialPage(d.StartDate.Value, d.XPerPage);

         var items = new List<SnmpTrapEntry>();
         int filteredCount = 0;
         // Each pass ends in a return unless AutoAdvance returns true. The continue re-enters the
         // loop only while items is still empty and no cancellation has been requested; otherwise
         // the method returns null without filling response on that pass.
         while (items.Count == 0 && !cts.IsCancellationRequested)
         {
            #region update read time
            DateTime now = DateTime.Now;
            // Example: with XPerPage 7 and MoveToPage 1, the window runs from the start of the day
            // six days before today to the last tick of today. MoveToPage 3 shifts it back 14
            // days.
            now = new DateTime(now.Year, now.Month, now.Day, 0, 0, 0);
            long toTicks = now.Ticks + TimeSpan.TicksPerDay - 1;
            long fromTicks = toTicks + 1 - d.XPerPage * TimeSpan.TicksPerDay;
            // Shifts the window once for each page after the first, so MoveToPage 1 or less keeps
            // the window ending today.
            for (int page = 1; page < d.MoveToPage; page++)
            {
               fromTicks -= d.XPerPage * TimeSpan.TicksPerDay;
               toTicks -= d.XPerPage * TimeSpan.TicksPerDay;
            }
            DateTime toDateTime = new DateTime(toTicks);
            DateTime fromDateTime = new DateTime(fromTicks);
            #endregion

            // count is reset on every pass, while filteredCount is declared outside the loop and
            // accumulates across passes.
            int count = 0;
            using (var repository = SnmpTrapRepositoryFactory.Create(host.Name, dataProvider, this, cts.Token))
            {
               if (verbose)
               {
                  FireCommandProgress(s, Level.Verbose, Resources.OPENING + "  " + Resources.LOG_REPOSITORY + ": " + repository.GetConnectionInformation());
               }
               // Opens the repository for the window; GetNext then yields entries until it returns
               // null.
               repository.Open(fromDateTime, toDateTime);
               try
               {
                  if (verbose)
                  {
                     FireCommandProgress(s, Level.Verbose, Resources.QUERYING + "  " + Resources.RANGE + ": " + fromDateTime.ToShortDisplayString() + " - " + toDateTime.ToShortDisplayString());
                  }
                  var evt = repository.GetNext();

                  var fs = new FilterExecuter<SnmpTrapEntry>(d.FilterModel);
                  while (evt != null)
                  {
                     count++;
                     if (verbose && count % 1000 == 0)
                     {
                        FireCommandProgress(s, Level.Verbose, Resources.READING + "  " + Resources.COUNT + ": " + count.ToIntegerString());
                     }

                     bool added = false;
                     if (d.FilterModel == null)
                     {
                        items.Add(evt);
                        added = true;
                     }
                     else if (fs.IsMatch(evt))
                     {
                        items.Add(evt);
                        added = true;
                     }

                     if (!added)
                     {
                        filteredCount++;
                     }
                     evt = repository.GetNext();
                  }
               }
               finally
               {
                  repository.Close();
               }
               // AutoAdvance receives the current items, repository and parameters. When it
               // returns true, the loop recomputes the window from d.MoveToPage.
               if (AutoAdvance(s, items, repository, d, verbose))
                  continue;

               // Total pages is the ceiling of the number of days from the oldest entry through
               // the end of today, divided by XPerPage.
               int totalPages = 1;
               DateTime oldestEventDt = repository.GetOldestDateTime();
               // Zero ticks from GetOldestDateTime is treated as having no oldest entry, which
               // gives a single page.
               if (oldestEventDt.Ticks == 0)
               {
                  totalPages = 1;
               }
               else
               {
                  now = DateTime.Now;
                  now = new DateTime(now.Year, now.Month, now.Day, 0, 0, 0);
                  long latestTicks = now.Ticks + TimeSpan.TicksPerDay - 1;
                  TimeSpan days = new TimeSpan(latestTicks - oldestEventDt.Ticks);
                  int rem;
                  // Example: an oldest entry 10.5 days before the end of today gives days.Days 10,
                  // plus 1 for the partial day, which is 11. With XPerPage 7 that is 1 remainder
                  // 4, so 2 pages. The Max call keeps the current page within the total.
                  totalPages = Math.DivRem(days.Days + 1, d.XPerPage, out rem) + (rem == 0 ? 0 : 1);
                  totalPages = Math.Max(d.MoveToPage, totalPages);
               }

               if (verbose)
               {
                  FireCommandProgress(s, Level.Verbose, string.Format("{0}  {1}: {2}  {3}: {4}  {5}: {6}", Resources.READ_COMPLETE, Resources.CURRENT_PAGE, d.MoveToPage, Resources.COUNT, count, Resources.TOTAL_PAGES, totalPages));
               }

               response.State = LogReaderStates.Completed;
               response.PageLatestDT = toDateTime;
               response.PageOldestDT = fromDateTime;
               response.CurrentPage = (ushort)d.MoveToPage;
               response.TotalPages = (ushort)totalPages;
               response.Clear = true;
               response.AutoAdvance = d.AutoAdvance;
               // Here TotalEntryCount is the number of entries read in this window, including
               // filtered ones, not the size of the whole repository.
               response.TotalEntryCount = count;
               response.FilteredCount = filteredCount;

               return items;
            }
         }
         return null;
      }

      /// <summary>
      /// Builds a table named after the host with fixed SNMP trap columns. AddColumn fills the
      /// dictionary, its values become the column list, and CreateTableFromRows turns the entries
      /// into rows.
      /// </summary>
      private DataTableEx CreateDataTableFromEntries(HostModel hostModel, List<SnmpTrapEntry> entries)
      {
         var cms = new Dictionary<string, ColumnModel>();
         AddColumn(cms, "TIME", DataTableDataTypes.DateTime);
         AddColumn(cms, "HOST", DataTableDataTypes.String);
         AddColumn(cms, "LOG", DataTableDataTypes.String);
         AddColumn(cms, "SNMP_TRAP_OID", DataTableDataTypes.String);
         AddColumn(cms, "SNMP_TRAP_NAME", DataTableDataTypes.String);
         AddColumn(cms, "SNMP_VARIABLE_OID", DataTableDataTypes.String);
         AddColumn(cms, "SNMP_VARIABLE_NAME", DataTableDataTypes.String);
         AddColumn(cms, "VALUE", DataTableDataTypes.String);
         AddColumn(cms, "DATA_TYPE", DataTableDataTypes.String);
         AddColumn(cms, "FLAG", DataTableDataTypes.ImageUri);
         var columnModels = cms.Values.ToList();
         return DataTableExtensions.CreateTableFromRows(string.Format("{0}/{1}", hostModel, "SNMP Traps"), columnModels, entries);
      }
      #endregion
      #endregion
      #region MonitorLog
      #region Private

      /// <summary>
      /// Position-based monitor read that returns a table and optionally auto-advances across
      /// further position ranges.
      /// </summary>
      private TableReadResponse ReadEntriesPerPage(Sender s, DataProviderModel dataProvider, MonitorModel mm, ColumnsModel columnsModel, ReaderParams d, bool verbose)
      {
         TableReadResponse response = new TableReadResponse();

         var itemsToAdd = new List<DataRowEntry>();

         ReadEntriesPerPage(s, dataProvider, mm, columnsModel, d, response, verbose, itemsToAdd);

         // Auto-advance keeps reading the following position ranges into the same list until the
         // page is full or the positions pass the total count. With no severity shown nothing is
         // ever kept, so there is nothing to advance to.
         if (itemsToAdd != null && itemsToAdd.Count < d.XPerPage && d.AutoAdvance && (d.ShowInfo || d.ShowWarning || d.ShowCritical))
         {
            while (itemsToAdd.Count < d.XPerPage)
            {
               // MoveToPage is a position here and steps by XPerPage. Example: with XPerPage 100,
               // a total of 250 and a start at 1, it reads at 101 and 201, then 301 exceeds the
               // total and the loop stops.
               d.MoveToPage += d.XPerPage;
               if (d.MoveToPage > response.TotalEntryCount)
                  break;

               // Clearing StartDate makes each further inner read use the position query instead
               // of repeating the date query.
               d.StartDate = null;
               TableReadResponse tempResponse = new TableReadResponse();
               ReadEntriesPerPage(s, dataProvider, mm, columnsModel, d, tempResponse, verbose, itemsToAdd);
               // LatestPosition stays from the first read, OldestPosition comes from the last
               // read, and filtered counts are summed, so the response spans every range read.
               response.OldestPosition = tempResponse.OldestPosition;
               response.FilteredCount += tempResponse.FilteredCount;
               response.TotalEntryCount = tempResponse.TotalEntryCount;
            }
         }

         response.DataTable = CreateDataTableFromEntries(mm, columnsModel, itemsToAdd);
         return response;
      }
      /// <summary>
      /// Position-based monitor read, matching the SNMP version except that each entry must pass a
      /// severity check before the filter.
      /// </summary>
      private void ReadEntriesPerPage(Sender s, DataProviderModel dataProvider, MonitorModel mm, ColumnsModel columnsModel, ReaderParams d, BaseReadResponse response, bool verbose, List<DataRowEntry> itemsToAdd)
      {
         int count = 0;
         int latestPosition = 1;
         bool clear = true;
         int totalCount = 0;
         List<DataRowEntry> results;

         // With no severity shown, StartDate gets zero ticks and MoveToPage 0, so the query below
         // takes the position path from 0. Every entry then fails the level check and is counted
         // as filtered.
         if (!d.ShowInfo && !d.ShowWarning && !d.ShowCritical)
         {
            d.StartDate = new DateTime();
            d.MoveToPage = 0;
         }
         else if (d.StartDate.HasValue)
         {
            // The date query below does not use this MoveToPage, but it is the position the
            // caller's auto-advance steps from.
            d.MoveToPage = GetInitialPage(d.StartDate.Value, d.XPerPage);
         }

         // When columnsModel is null, a null column list is passed to the factory.
         using (var repository = MonitorRepositoryFactory.Create(mm, columnsModel?.Columns, dataProvider, this, cts.Token))
         {
            if (verbose)
            {
               FireCommandProgress(s, Level.Verbose, Resources.OPENING + "  " + Resources.LOG_REPOSITORY + ": " + repository.GetConnectionInformation());
            }
            repository.Open();

            try
            {
               if (d.StartDate.HasValue && d.StartDate.Value.Ticks > 0)
               {
                  DateTime startDateEnd = d.StartDate.Value.AddTicks(TimeSpan.TicksPerDay - 1);

                  if (verbose)
                  {
                     FireCommandProgress(s, Level.Verbose, string.Format("{0}  {1}: {2}", Resources.QUERYING, Resources.SINCE, d.StartDate));
                  }

                  results = repository.GetRange(startDateEnd, d.XPerPage, out latestPosition, out totalCount);
               }
               else
               {
                  latestPosition = d.MoveToPage;
                  if (verbose)
                  {
                     FireCommandProgress(s, Level.Verbose, string.Format("{0}  {1}: {2} - {3}", Resources.QUERYING, Resources.RANGE, latestPosition, latestPosition + d.XPerPage - 1));
                  }
                  results = repository.GetRange(d.MoveToPage, d.XPerPage, out totalCount);
               }
            }
            finally
            {
               repository.Close();
            }
         }

         int filteredCount = 0;
         var fs = new FilterExecuter<DataRowEntry>(d.FilterModel);

         foreach (var result in results)
         {
            if (itemsToAdd.Count >= d.XPerPage)
               break;

            bool added = false;
            Level level = result.Level;

            // ShowInfo covers Debug, Trace and Verbose, ShowWarning covers Warning, and
            // ShowCritical covers Critical and Error. Any other level is never kept, and the
            // filter runs only on entries that pass this check.
            if ((d.ShowInfo && (level == Level.Debug || level == Level.Trace || level == Level.Verbose)) || (d.ShowWarning && level == Level.Warning) || (d.ShowCritical && (level == Level.Critical || level == Level.Error)))
            {
               if (d.FilterModel == null)
               {
                  itemsToAdd.Add(result);
                  added = true;
               }
               else if (fs.IsMatch(result))
               {
                  itemsToAdd.Add(result);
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
               FireCommandProgress(s, Level.Verbose, Resources.READING + "  " + Resources.COUNT + ": " + count.ToIntegerString());
            }
         }
         // Same offset step as in the SNMP reader: oldestPosition becomes the last position
         // examined.
         if (count > 0)
            count--;

         int oldestPosition = latestPosition + count;
         if (verbose)
         {
            FireCommandProgress(s, Level.Verbose, string.Format("{0}  {1}: {2} - {3}  {4}: {5}  {6}: {7}", Resources.READ_COMPLETE, Resources.RANGE, latestPosition, oldestPosition, Resources.COUNT, itemsToAdd.Count, Resources.TOTAL_COUNT, totalCount));
         }
         response.State = LogReaderStates.Completed;
         response.LatestPosition = latestPosition;
         response.OldestPosition = Math.Min(oldestPosition, totalCount);
         response.Clear = clear;
         response.AutoAdvance = d.AutoAdvance;

         response.TotalEntryCount = totalCount;
         response.FilteredCount = filteredCount;
      }

      /// <summary>
      /// Day-based monitor read. The table is built only when the core read returns entries rather
      /// than null.
      /// </summary>
      private TableReadResponse ReadDaysPerPage(Sender s, DataProviderModel dataProvider, MonitorModel mm, ColumnsModel columnsModel, ReaderParams d, bool verbose)
      {
         TableReadResponse response = new TableReadResponse();

         List<DataRowEntry> items = ReadMonitorDaysPerPage(s, dataProvider, mm, columnsModel, d, response, verbose);
         if (items != null)
         {
            response.DataTable = CreateDataTableFromEntries(mm, columnsModel, items);
         }
         return response;
      }

      #endregion
      #endregion
   }
