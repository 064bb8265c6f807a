/*
 * Reads syslog and text-log entries for a host one page at a time. A page is either a window of
 * whole days ending at the end of today or a run of entry positions. Day-window readers open a
 * repository over the window and pull every entry with GetNext. They apply priority and
 * FilterModel checks and fill a BaseReadResponse with the window bounds, page number, page count
 * and counts, and AutoAdvance can send them round for another window. Position readers ask the
 * repository for a block of entries by position or by a start date, keep at most XPerPage matches
 * and report the positions covered. Several readers write MoveToPage and StartDate back into the
 * passed params, so that object carries paging state from one call to the next.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using EvriVio;
using ServerManagerLibrary;
using ServerManagerService;
using ServerManagerWindowsLibrary;
using ServerManagerWindowsLibrary.LogRepository;
using XPlatformServer;
using XPlatformShared;
using XPlatformShared.Data;
using XPlatformShared.Protocols.Roap;
using Resources = ServerManagerLibrary.Resources;

public partial class LogRepositoryObject : ObjectImplementationBase, ILogRepositoryObject
{
	/// <summary>
	/// Returns the syslog entries of one day window and fills response with its paging data. It
	/// returns null if cancellation is requested before a pass completes, or if AutoAdvance asks
	/// for another pass after entries were already collected.
	/// </summary>
	private List<SyslogEntry> ReadSyslogDaysPerPage( Sender s, DataProviderModel dataProvider, HostModel host, SyslogConsolidationModel itemModel, ReaderParams d, BaseReadResponse response, Boolean verbose )
	{
		// When no priority box is set, priority filtering is off and every entry passes the
		// priority test below. Paging also restarts at the newest window, and StartDate is set to
		// DateTime.MinValue rather than to null.
		bool filterFlags = d.ShowInfo || d.ShowWarning || d.ShowCritical;
		if( !filterFlags )
		{
			d.StartDate = default( DateTime );
			d.MoveToPage = 0;
		}
		else if( d.StartDate != null )
		{
			// GetInitialPage turns the start date into a page number, and from here on the window
			// is derived only from MoveToPage.
			d.MoveToPage = GetInitialPage( d.StartDate.Value, d.XPerPage );
		}

		var entries = new List<SyslogEntry>();
		// filteredCount is declared outside the loop, so entries dropped on passes that
		// AutoAdvance skips still count in the response, while totalEntryCount restarts on each
		// pass.
		Int32 filteredCount = 0;
		// The loop only repeats through the continue after AutoAdvance; every other pass returns
		// from inside the using block.
		while( 0 == entries.Count && !cts.IsCancellationRequested )
		{
			DateTime dtLatestCandidate = DateTime.Now;
			dtLatestCandidate = new DateTime( dtLatestCandidate.Year, dtLatestCandidate.Month, dtLatestCandidate.Day, 0, 0, 0 );
			// latestPageDT is the last tick of today and oldestPageDT is midnight XPerPage-1 days
			// earlier, so page 1 spans XPerPage whole days. Example: XPerPage 7 on a Friday gives
			// the previous Saturday 00:00 through Friday 23:59:59.9999999.
			Int64 latestPageDT = ( dtLatestCandidate.Ticks + ( ReaderParams.TICKS_PER_DAY ) ) - 1;
			Int64 oldestPageDT = ( latestPageDT + 1 ) - ( d.XPerPage * ReaderParams.TICKS_PER_DAY );
			// Each page after the first shifts both bounds back by XPerPage days, so MoveToPage 0
			// and 1 both give the newest window. Example: XPerPage 7 with MoveToPage 3 moves the
			// window back 14 days.
			for( int i = 1; i < d.MoveToPage; ++i )
			{
				oldestPageDT -= d.XPerPage * ReaderParams.TICKS_PER_DAY;
				latestPageDT -= d.XPerPage * ReaderParams.TICKS_PER_DAY;
			}

			var dtPageLatest = new DateTime( latestPageDT );
			var dtPageOldest = new DateTime( oldestPageDT );
			var clear = true;
			var totalEntryCount = 0;

			using( var repo = SyslogRepositoryFactory.Create( host.Name, dataProvider, this, cts.Token ) )
			{
				if( verbose )
				{
					FireCommandProgress( s, Level.Information, Resources.OPENING + "  " +
						Resources.LOG_REPOSITORY + ": " + repo.GetConnectionInformation(), 0 );
				}
				if( itemModel != null )
				{
					repo.ColumnModels = itemModel.ColumnsModel.Columns;
				}
				// The repository is opened for this window only, and Close sits in the finally so
				// a failing read still closes it before the using disposes it.
				repo.Open( dtPageOldest, dtPageLatest );
				try
				{
					if( verbose )
					{
						FireCommandProgress( s, Level.Information, Resources.QUERYING + "  " +
							Resources.RANGE + ": " + dtPageOldest.ToShortDisplayString() + " - " +
							dtPageLatest.ToShortDisplayString(), 0 );
					}
					var entry = repo.GetNext();
					FilterExecuter<SyslogEntry> filterExecuter = new FilterExecuter<SyslogEntry>(d.FilterModel);
					while( entry != null )
					{
						// Every entry read here is stamped with Version 7 before filtering,
						// whether or not it is kept.
						entry.Version = 7;
						totalEntryCount++;
						if( verbose && 0 == totalEntryCount % 1000 )
						{
							FireCommandProgress( s, Level.Information, Resources.READING + "  " + Resources.COUNT +
								": " + totalEntryCount.ToIntegerString(), 0 );
						}
						var added = false;
						// ShowInfo keeps Debug and Informational, ShowCritical keeps Alert,
						// Critical, Emergency and Error, and ShowWarning keeps Notice and Warning.
						// An entry that passes is then checked against FilterModel when one is
						// set, and anything not added counts as filtered.
						if( !filterFlags ||
							( d.ShowInfo &&
							( Priority.Debug == entry.Priority ||
							  Priority.Informational == entry.Priority )
							) ||
							( d.ShowCritical &&
							( Priority.Alert == entry.Priority ||
							  Priority.Critical == entry.Priority ||
							  Priority.Emergency == entry.Priority ||
							  Priority.Error == entry.Priority )
							) ||
							( d.ShowWarning &&
							( Priority.Notice == entry.Priority ||
							  Priority.Warning == entry.Priority )
							)
						)
						{
							if( d.FilterModel == null )
							{
								entries.Add( entry );
								added = true;
							}
							else if( filterExecuter.IsMatch( entry ) )
							{
								entries.Add( entry );
								added = true;
							}
						}
						if( !added )
							filteredCount++;
						entry = repo.GetNext();
					}
				}
				finally
				{
					repo.Close();
				}
				// AutoAdvance gets the collected entries, the repository and the params. When it
				// returns true, the next pass recomputes the window from d.MoveToPage, but if
				// entries is already non-empty the loop ends and null is returned.
				if( AutoAdvance( s, entries, repo, d, verbose ) )
					continue;
				int totalPages = 1;
				var oldestEntry = repo.GetOldestDateTime();
				// A zero-tick oldest date gives a single page.
				if( 0 == oldestEntry.Ticks )
				{
					totalPages = 1;
				}
				else
				{
					dtLatestCandidate = DateTime.Now;
					dtLatestCandidate = new DateTime( dtLatestCandidate.Year, dtLatestCandidate.Month, dtLatestCandidate.Day, 0, 0, 0 );
					Int64 ticksNewestPage = ( dtLatestCandidate.Ticks + ( ReaderParams.TICKS_PER_DAY ) ) - 1;
					TimeSpan totalTimeSpan = new TimeSpan( ticksNewestPage - oldestEntry.Ticks );
					// Whole days from the oldest entry to the end of today, plus one, are divided
					// by XPerPage and rounded up. Example: an oldest entry 10 days ago at 08:00
					// gives a span of 10 days and some hours, so Days is 10. Then 11 days over
					// XPerPage 7 is 1 remainder 4, giving 2 pages.
					totalPages = Math.DivRem( totalTimeSpan.Days + 1, d.XPerPage, out int rem ) + ( rem == 0 ? 0 : 1 );
					// The total is raised to the requested page, so the current page is never
					// reported beyond it.
					totalPages = Math.Max( d.MoveToPage, totalPages );
				}
				if( verbose )
				{
					FireCommandProgress( s, Level.Information, string.Format( "{0}  {1}: {2}  {3}: {4}  {5}: {6}",
						Resources.READ_COMPLETE, Resources.CURRENT_PAGE, d.MoveToPage, Resources.COUNT, totalEntryCount, Resources.TOTAL_PAGES,
						totalPages ), 0 );
				}

				response.State = LogReaderStates.Eof;
				response.PageLatestDT = dtPageLatest;
				response.PageOldestDT = dtPageOldest;
				response.CurrentPage = (ushort)d.MoveToPage;
				response.TotalPages = (ushort)totalPages;
				// clear is never changed from true in this method.
				response.Clear = clear;
				response.AutoAdvance = d.AutoAdvance;
				response.TotalEntryCount = totalEntryCount;
				response.FilteredCount = filteredCount;

				return entries;
			}
		}
		return null;
	}

	/// <summary>
	/// Collects column definitions from the entries and creates a table named "host/log". The five
	/// leading columns and FLAG and MESSAGE are always requested. APPLICATION, PROCESS_ID,
	/// MESSAGE_ID and DATA are requested only when some entry has a non-empty value, so an empty
	/// list requests just the seven fixed columns.
	/// </summary>
	private DataTableEx CreateDataTableFromEntries( HostModel hostModel, string log, IColumnsModel itemModel, List<SyslogEntry> entries )
	{
		var columns = new Dictionary<string, ColumnModel>();
		AddColumn( columns, "LEVEL_IMAGE", DataTableDataTypes.ICON );
		AddColumn( columns, "PRIORITY", DataTableDataTypes.STRING );
		AddColumn( columns, "TIME", DataTableDataTypes.DATE_TIME );
		AddColumn( columns, "HOST", DataTableDataTypes.STRING );
		AddColumn( columns, "FACILITY", DataTableDataTypes.STRING );
		foreach( SyslogEntry entry in entries )
		{
			if( !string.IsNullOrEmpty( entry.Application ) )
			{
				AddColumn( columns, "APPLICATION", DataTableDataTypes.STRING );
			}
			if( !string.IsNullOrEmpty( entry.ProcessId ) )
			{
				AddColumn( columns, "PROCESS_ID", DataTableDataTypes.STRING );
			}
			if( !string.IsNullOrEmpty( entry.MessageId ) )
			{
				AddColumn( columns, "MESSAGE_ID", DataTableDataTypes.STRING );
			}
			if( !string.IsNullOrEmpty( entry.Data ) )
			{
				AddColumn( columns, "DATA", DataTableDataTypes.STRING );
			}
			if( null != entry.ColumnValueModels && entry.ColumnValueModels.Count > 0 )
			{
				// Custom column keys are looked up in the item model's column definitions, and the
				// definition's own Key becomes the dictionary key. Keys already present, or not
				// defined there, are skipped.
				foreach( KeyValuePair<string, ColumnValueModel> kvp in entry.ColumnValueModels )
				{
					if( !columns.ContainsKey( kvp.Key ) )
					{
						ColumnModel columnsModel = itemModel.ColumnsModel.GetFromKey( kvp.Key );
						if( null != columnsModel )
						{
							columns.Add( columnsModel.Key, columnsModel );
						}
					}
				}
			}
		}

		AddColumn( columns, "FLAG", DataTableDataTypes.FOLDER );
		AddColumn( columns, "MESSAGE", DataTableDataTypes.STRING );

		return ServerManagerService.DataTableExtensions.CreateTableFromRows( string.Format( "{0}/{1}", hostModel, log ), columns.Values.ToList(), entries );
	}

	/// <summary>
	/// Reads one position block into a fresh list and returns it as the response's Items, with no
	/// auto-advance step.
	/// </summary>
	private TextLogRepositoryReadResponse ReadTextLogEntriesPerPage( Sender s, DataProviderModel dataProvider, HostModel host, string log, TextLogMonitorBaseItemModel itemModel, TextLogReaderParams d, Boolean verbose )
	{
		var response = new TextLogRepositoryReadResponse();
		var items = new List<TextLogEntry>();
		ReadEntriesPerPage( s, dataProvider, host, log, itemModel, d, response, verbose, items );
		response.Items = items;
		return response;
	}

	/// <summary>
	/// Reads one position block and, when AutoAdvance is set and filtering left fewer than XPerPage
	/// items, keeps reading later blocks into the same list. It stops when the list is full or the
	/// position passes the total count.
	/// </summary>
	private TableReadResponse ReadEntriesPerPage( Sender s, DataProviderModel dataProvider, HostModel host, string log, TextLogMonitorBaseItemModel itemModel, TextLogReaderParams d, Boolean verbose )
	{
		var response = new TableReadResponse();
		var items = new List<TextLogEntry>();
		ReadEntriesPerPage( s, dataProvider, host, log, itemModel, d, response, verbose, items );
		if( null != items &&
			items.Count < d.XPerPage &&
			d.AutoAdvance )
		{
			while( items.Count < d.XPerPage )
			{
				// Here MoveToPage is an entry position, not a page number, so it steps by
				// XPerPage. Example: with XPerPage 50, a first read from position 1 keeps 30; the
				// next read starts at 51 and adds at most 20, since the inner reader stops at
				// XPerPage items.
				d.MoveToPage += d.XPerPage;
				if( d.MoveToPage > response.TotalEntryCount )
				{
					break;
				}
				// StartDate is cleared so later reads take the position branch instead of
				// repeating the date lookup.
				d.StartDate = null;
				TableReadResponse nextResponse = new TableReadResponse();
				ReadEntriesPerPage( s, dataProvider, host, log, itemModel, d, nextResponse, verbose, items );
				// The oldest position and total come from the latest read and filtered counts add
				// up. LatestPosition keeps the first read's value, so the response spans every
				// block read.
				response.OldestPosition = nextResponse.OldestPosition;
				response.FilteredCount += nextResponse.FilteredCount;
				response.TotalEntryCount = nextResponse.TotalEntryCount;
			}
		}
		response.DataTable = CreateDataTableFromEntries( host, log, itemModel, items );
		return response;
	}

	/// <summary>
	/// Fetches up to XPerPage entries, appends the matches to itemsToAdd and writes the covered
	/// position range and the counts to response.
	/// </summary>
	private void ReadEntriesPerPage( Sender s, DataProviderModel dataProvider, HostModel host, string log,
		TextLogMonitorBaseItemModel itemModel, TextLogReaderParams d, BaseReadResponse response, Boolean verbose, List<TextLogEntry> itemsToAdd )
	{
		int totalRead = 0;
		int currentPosition = 1;
		var clear = true;
		var filteredCount = 0;
		int totalCount = 0;
		List<TextLogEntry> entries;
		using( IRepositoryTextLog repo = TextLogRepositoryFactory.Create( host.Name, log, dataProvider, this, cts.Token ) )
		{
			if( verbose )
			{
				FireCommandProgress( s, Level.Information, Resources.OPENING + "  " + Resources.LOG_REPOSITORY + ": " + repo.GetConnectionInformation(), 0 );
			}

			if( itemModel != null )
			{
				repo.ColumnModels = itemModel.ColumnsModel.Columns;
			}
			repo.Open();
			try
			{
				// A positive StartDate asks the repository for entries up to the last tick of that
				// day, and the repository reports the position it started from. Otherwise reading
				// starts at MoveToPage.
				if( d.StartDate.HasValue && d.StartDate.Value.Ticks > 0 )
				{
					DateTime readDT = d.StartDate.Value;
					DateTime toDT = readDT.AddTicks( ReaderParams.TICKS_PER_DAY - 1 );

					if( verbose )
					{
						FireCommandProgress( s, Level.Information, string.Format( "{0}  {1}: {2}", Resources.QUERYING, Resources.SINCE, d.StartDate ), 0 );
					}
					entries = repo.GetRange( toDT, d.XPerPage, out currentPosition, out totalCount );
				}
				else
				{
					currentPosition = d.MoveToPage;
					if( verbose )
					{
						FireCommandProgress( s, Level.Information, string.Format( "{0}  {1}: {2} - {3}", Resources.QUERYING, Resources.RANGE, currentPosition, currentPosition + d.XPerPage - 1 ), 0 );
					}
					entries = repo.GetRange( d.MoveToPage, d.XPerPage, out totalCount );
				}
			}
			finally
			{
				repo.Close();
			}
		}

		totalRead = 0;
		FilterExecuter<TextLogEntry> filterExecuter = new FilterExecuter<TextLogEntry>(d.FilterModel);
		foreach( var entry in entries )
		{
			// The cap includes items from earlier calls, so during auto-advance this call only
			// fills the remainder. Entries past the cap are not counted as read, which keeps
			// OldestPosition at the last entry examined.
			if( itemsToAdd.Count >= d.XPerPage )
			{
				break;
			}
			var added = false;
			if( d.FilterModel == null )
			{
				itemsToAdd.Add( entry );
				added = true;
			}
			else if( filterExecuter.IsMatch( entry ) )
			{
				itemsToAdd.Add( entry );
				added = true;
			}
			if( !added )
			{
				filteredCount++;
			}
			totalRead++;
			if( verbose && 0 == totalRead % 1000 )
			{
				FireCommandProgress( s, Level.Information, Resources.READING + "  " + Resources.COUNT + ": " + totalRead.ToIntegerString(), 0 );
			}
		}
		// totalRead becomes the offset of the last examined entry, so the reported range is
		// inclusive. Example: starting at 51 and examining 50 entries gives 51 - 100.
		if( totalRead > 0 )
		{
			totalRead--;
		}
		var newPosition = currentPosition + totalRead;
		if( verbose )
		{
			FireCommandProgress( s, Level.Information, string.Format( "{0}  {1}: {2} - {3}  {4}: {5}  {6}: {7}", Resources.READ_COMPLETE, Resources.RANGE, currentPosition, newPosition, Resources.COUNT, itemsToAdd.Count, Resources.TOTAL_COUNT, totalCount ), 0 );
		}

		response.State = LogReaderStates.Eof;
		response.LatestPosition = currentPosition;
		// Clamped so the oldest position never exceeds the repository's total.
		response.OldestPosition = Math.Min( newPosition, totalCount );
		response.Clear = clear;
		response.AutoAdvance = d.AutoAdvance;
		response.TotalEntryCount = totalCount;
		response.FilteredCount = filteredCount;
	}

	/// <summary>
	/// Returns the day-window entries as Items, leaving Items unset when the reader returns null.
	/// </summary>
	private TextLogRepositoryReadResponse ReadTextLogDaysPerPage( Sender s, DataProviderModel dataProvider, HostModel host, string log, TextLogMonitorBaseItemModel itemModel, TextLogReaderParams d, Boolean verbose )
	{
		var response = new TextLogRepositoryReadResponse();
		var entries = ReadTextLogDaysPerPage( s, dataProvider, host, log, itemModel, d, response, verbose );
		if( null != entries )
		{
			response.Items = entries;
		}
		return response;
	}

	/// <summary>
	/// Same day-window read, but the entries become a DataTable, which is left unset when the
	/// reader returns null.
	/// </summary>
	private TableReadResponse ReadDaysPerPage( Sender s, DataProviderModel dataProvider, HostModel host, string log, TextLogMonitorBaseItemModel itemModel, TextLogReaderParams d, Boolean verbose )
	{
		var response = new TableReadResponse();
		var entries = ReadTextLogDaysPerPage( s, dataProvider, host, log, itemModel, d, response, verbose );
		if( null != entries )
		{
			response.DataTable = CreateDataTableFromEntries( host, log, itemModel, entries );
		}
		return response;
	}

	/// <summary>
	/// Uses the same window arithmetic, AutoAdvance retry and page count as the syslog reader. It
	/// has no priority groups and no version stamp, and MoveToPage stays as given when StartDate is
	/// null.
	/// </summary>
	private List<TextLogEntry> ReadTextLogDaysPerPage( Sender s, DataProviderModel dataProvider, HostModel host, string log, TextLogMonitorBaseItemModel itemModel, TextLogReaderParams d, BaseReadResponse response, Boolean verbose )
	{
		if( d.StartDate != null )
		{
			d.MoveToPage = GetInitialPage( d.StartDate.Value, d.XPerPage );
		}

		var entries = new List<TextLogEntry>();
		// Kept across passes like the syslog reader's count, so entries dropped on skipped windows
		// are included.
		int filteredCount = 0;
		while( 0 == entries.Count && !cts.IsCancellationRequested )
		{
			DateTime dtLatestCandidate = DateTime.Now;
			dtLatestCandidate = new DateTime( dtLatestCandidate.Year, dtLatestCandidate.Month, dtLatestCandidate.Day, 0, 0, 0 );
			Int64 latestPageDT = ( dtLatestCandidate.Ticks + ReaderParams.TICKS_PER_DAY ) - 1;
			Int64 oldestPageDT = ( latestPageDT + 1 ) - ( d.XPerPage * ReaderParams.TICKS_PER_DAY );
			for( int i = 1; i < d.MoveToPage; ++i )
			{
				oldestPageDT -= d.XPerPage * ReaderParams.TICKS_PER_DAY;
				latestPageDT -= d.XPerPage * ReaderParams.TICKS_PER_DAY;
			}

			var dtPageLatest = new DateTime( latestPageDT );
			var dtPageOldest = new DateTime( oldestPageDT );
			var clear = true;
			var totalEntryCount = 0;

			using( var repo = TextLogRepositoryFactory.Create( host.Name, log, dataProvider, this, cts.Token ) )
			{
				if( verbose )
				{
					FireCommandProgress( s, Level.Information, Resources.OPENING + "  " +
						Resources.LOG_REPOSITORY + ": " + repo.GetConnectionInformation(), 0 );
				}
				if( itemModel != null )
				{
					repo.ColumnModels = itemModel.ColumnsModel.Columns;
				}
				repo.Open( dtPageOldest, dtPageLatest );
				try
				{
					if( verbose )
					{
						FireCommandProgress( s, Level.Information, Resources.QUERYING + "  " +
							Resources.RANGE + ": " + dtPageOldest.ToShortDisplayString() + " - " +
							dtPageLatest.ToShortDisplayString(), 0 );
					}
					var entry = repo.GetNext();
					FilterExecuter<TextLogEntry> filterExecuter = new FilterExecuter<TextLogEntry>(d.FilterModel);
					while( entry != null )
					{
						totalEntryCount++;
						if( verbose && 0 == totalEntryCount % 1000 )
						{
							FireCommandProgress( s, Level.Information, Resources.READING + "  " + Resources.COUNT +
								": " + totalEntryCount.ToIntegerString(), 0 );
						}
						var added = false;

						if( d.FilterModel == null )
						{
							entries.Add( entry );
							added = true;
						}
						else if( filterExecuter.IsMatch( entry ) )
						{
							entries.Add( entry );
							added = true;
						}
						if( !added )
							filteredCount++;
						entry = repo.GetNext();
					}
				}
				finally
				{
					repo.Close();
				}
				// When AutoAdvance returns true, the loop recomputes the window from d.MoveToPage.
				// With entries already collected, it exits and null is returned instead.
				if( AutoAdvance( s, entries, repo, d, verbose ) )
					continue;
				int totalPages = 1;
				var oldestEntry = repo.GetOldestDateTime();
				if( 0 == oldestEntry.Ticks )
				{
					totalPages = 1;
				}
				else
				{
					dtLatestCandidate = DateTime.Now;
					dtLatestCandidate = new DateTime( dtLatestCandidate.Year, dtLatestCandidate.Month, dtLatestCandidate.Day, 0, 0, 0 );
					Int64 latestEntryDay = ( dtLatestCandidate.Ticks + ReaderParams.TICKS_PER_DAY ) - 1;
					TimeSpan totalDays = new TimeSpan( latestEntryDay - oldestEntry.Ticks );
					// Uses the same rounded-up page count as the syslog reader, never below the
					// requested page.
					totalPages = Math.DivRem( totalDays.Days + 1, d.XPerPage, out int rem ) + ( rem == 0 ? 0 : 1 );
					totalPages = Math.Max( d.MoveToPage, totalPages );
				}
				if( verbose )
				{
					FireCommandProgress( s, Level.Information, string.Format( "{0}  {1}: {2}  {3}: {4}  {5}: {6}",
						Resources.READ_COMPLETE, Resources.CURRENT_PAGE, d.MoveToPage, Resources.COUNT, totalEntryCount, Resources.TOTAL_PAGES,
						totalPages ), 0 );
				}

				response.State = LogReaderStates.Eof;
				response.PageLatestDT = dtPageLatest;
				response.PageOldestDT = dtPageOldest;
				response.CurrentPage = (ushort)d.MoveToPage;
				response.TotalPages = (ushort)totalPages;
				response.Clear = clear;
				response.AutoAdvance = d.AutoAdvance;
				response.TotalEntryCount = totalEntryCount;
				response.FilteredCount = filteredCount;

				return entries;
			}
		}
		return null;
	}
}
