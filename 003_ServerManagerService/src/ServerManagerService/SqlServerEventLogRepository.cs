/*
 * Stores and reads event log entries for one host and log pair in a SQL Server table named from
 * both, for example host SRV1 and log System give "SRV1_evt_System" before escaping. Writers
 * either call StartSession and then WriteToSession per entry, or call AppendAsync, which
 * bulk-inserts batches and retries after creating the table or adding extended columns when the
 * server reports an unknown column or object. Readers call GetNext repeatedly: the first call
 * builds one filtered query from EventIds, EventLogEntryType and the date fields, and later calls
 * step the same reader until it returns null. Other queries return level counts, top events and
 * entries by event id. In hash mode each single insert reads the previous row first and then
 * writes hash values for the new row.
 */
namespace ServerManagerService
{
	using EvriVio;
	using Hash;
	using ServerManagerLibrary;
	using ServerManagerService.LogRepository.SqlServer;
	using ServerManagerWindowsLibrary.LogRepository;
	using System;
	using System.Collections.Generic;
	using System.Data;
	using System.Data.Common;
	using System.Data.SqlClient;
	using System.Text;
	using System.Threading;
	using System.Threading.Tasks;
	using XPlatformWindowsShared.Data;
	using XPlatformShared;

	public class SqlServerEventLogRepository :
		BaseSqlServerLogRepository<CBEventLogEntry>,
		IRepositoryEventLog
	{
		/// <summary>
		/// Fills the delete-index template with Host and LogName, both passed through
		/// EscapeSqlLiteral because they sit inside quoted literals.
		/// </summary>
		protected override string DeleteIndexSql
		{
			get
			{
				return
					string.Format
					(
						SqlServerResources.DELETE_EVENTLOG_INDEX,
						EscapeSqlLiteral( Host ),
						EscapeSqlLiteral( LogName )
					);
			}
		}

		/// <summary>
		/// Doubles single quotes so the value can be placed inside a SQL string literal
		/// </summary>
		/// <param name="value"></param>
		private static string EscapeSqlLiteral( string value )
		{
			// Example: O'Brien becomes O''Brien. A null input returns null, which string.Format
			// renders as an empty string.
			return value?.Replace( "'", "''" );
		}

		/// <summary>
		/// Supplies this repository's range-query template to the base class.
		/// </summary>
		protected override string QueryEntriesRangeSql
		{
			get => SqlServerResources.QUERY_ENTRIES_RANGE_DESC_ASC;
		}

		protected override string QueryEntriesDateRangeSql
		{
			get => SqlServerResources.QUERY_ENTRIES_DATE_RANGE_DESC_ASC;
		}

		protected override string QueryGetStartPositionSql
		{
			get =>
				SqlServerResources.QUERY_START_POSITION_DESC_ASC;
		}

		/// <summary>
		/// Event id filter read only by GetNext, and only when its reader is created, so set it
		/// before the first call. The ids are ORed together.
		/// </summary>
		public HashSet<int> EventIds
		{
			get;
			set;
		}

		/// <summary>
		/// Level filter read only when GetNext creates its reader; when set, only rows whose
		/// level_id equals this value's integer form are returned.
		/// </summary>
		public EventLogEntryType? EventLogEntryType
		{
			get;
			set;
		}

		/// <summary>
		/// Builds an entry from a DataTable row, as GetEntries does. The auxiliary value picks the
		/// constructor, and each configured column model then copies its extended column from the
		/// same row.
		/// </summary>
		override protected CBEventLogEntry CreateInstance
		(
			DataRow dr
		)
		{
			CBEventLogEntry qdr;

			if( this.auxiliary == null )
			{
				qdr = new CBEventLogEntry( this.LogName, dr );
			}
			else
			{
				qdr = new CBEventLogEntry( this.auxiliary, this.LogName, dr );
			}

			if( ColumnModels != null && ColumnModels.Count > 0 )
			{
				foreach( var columnModel in ColumnModels.Items )
				{
					qdr.AddColumn( columnModel, dr );
				}
			}

			return qdr;
		}

		/// <summary>
		/// Reader-based twin of the DataRow overload, used by GetNext. Both must add extended
		/// columns the same way so entries look alike whichever path read them.
		/// </summary>
		override protected CBEventLogEntry CreateInstance
		(
			DbDataReader dr
		)
		{
			CBEventLogEntry qdr;

			if( this.auxiliary == null )
			{
				qdr = new CBEventLogEntry( this.LogName, dr );
			}
			else
			{
				qdr = new CBEventLogEntry( this.auxiliary, this.LogName, dr );
			}

			if( ColumnModels != null && ColumnModels.Count > 0 )
			{
				foreach( var columnModel in ColumnModels.Items )
				{
					qdr.AddColumn( columnModel, dr );
				}
			}

			return qdr;
		}

		#region Constructors

		/// <summary>
		/// Initializes a new instance of the SqlServerEventLogRepository class.
		/// </summary>
		/// <param name="host"></param>
		/// <param name="log"></param>
		/// <param name="model"></param>
		/// <param name="logger"></param>
		/// <param name="cancellationToken"></param>
		public SqlServerEventLogRepository
		(
			string host,
			string log,
			SqlServerDataProviderModel model,
			IBaseLogger logger,
			CancellationToken cancellationToken
		)

			: base
			(
				model,
				logger,
				cancellationToken
			)
		{
			// Both constructors finish here so the table name is always derived the same way.
			this.initialize( host, log );

		}

		/// <summary>
		/// Initializes a new instance of the SqlServerEventLogRepository class.
		/// </summary>
		/// <param name="host"></param>
		/// <param name="log"></param>
		/// <param name="model"></param>
		/// <param name="auxilary"></param>
		/// <param name="logger"></param>
		/// <param name="cancellationToken"></param>
		public SqlServerEventLogRepository
		(
			string host,
			string log,
			SqlServerDataProviderModel model,
			string auxilary,
			IBaseLogger logger,
			CancellationToken cancellationToken
		)

			: base
			(
				model,
				auxilary,
				logger,
				cancellationToken
			)
		{
			this.initialize( host, log );
		}

		/// <summary>
		/// Initializes host and Log
		/// </summary>
		/// <param name="host"></param>
		/// <param name="log"></param>
		private void initialize( string host, string log )
		{
			// Host and LogName must be set before anything else runs, because the table name,
			// DeleteIndexSql, FullName and every query depend on them.
			this.Host = host;
			this.LogName = log;

			this.table = this.db.EscapeTableName
			(
				string.Format
				(
					"{0}_evt_{1}",
					this.Host,
					this.LogName
				)
			);
		}

		#endregion

		#region IRepositoryEventLog

		/// <summary>
		/// Joins the model's parent Id and Host with a backslash.
		/// </summary>
		public string RepositoryHost
		{
			get
			{
				return
					string.Format
					(
						"{0}\\{1}",
						this.model.Parent.Id,
						this.Host
					);
			}
		}

		/// <summary>
		/// Example: host SRV1 and log System give "SRV1\System".
		/// </summary>
		public string FullName
		{
			get
			{
				return
					this.Host + "\\" + this.LogName;
			}
		}

		public bool IsAscending
		{
			get
			{
				// Always false, so callers treat this repository's ordering as not ascending.
				return false;
			}
		}

		/// <summary>
		/// The order matters: Open makes db usable, AddLogToIndex registers the log, and
		/// CreateTable ensures the table and any hash columns exist before the transaction starts.
		/// Later WriteToSession calls then run inside that transaction.
		/// </summary>
		public void StartSession()
		{
			this.Open();

			this.AddLogToIndex();
			this.CreateTable();

			this.db.BeginTransaction();
		}


		public void WriteToSession( CBEventLogEntry e )
		{
			// The literal text null is placed in the INSERT, so the column gets SQL NULL unless
			// insertion strings are packed below.
			var sqlInsertionStrings = "null";

			// Only when the entry has no actual message, each insertion string is written as
			// UTF-16 followed by two zero bytes. Example: "ab" and "c" give a,0,b,0,0,0 then
			// c,0,0,0, which is 10 bytes.
			if ( string.IsNullOrEmpty( e.ActualMessage ) &&
				e.InsertionStrings != null &&
				e.InsertionStrings.Length > 0 )
			{
				var lb = new List<byte>();

				foreach ( var s in e.InsertionStrings )
				{
					var b = Encoding.Unicode.GetBytes( s );

					lb.AddRange( b );
					lb.AddRange( new byte[2] );
				}

				// The packed bytes are cut at 4096 even if that splits a string or drops its
				// terminator.
				if ( lb.Count > 4096 )
				{
					lb.RemoveRange( 4096, lb.Count - 4096 );
				}

				sqlInsertionStrings = this.db.ByteArrayAsSqlString( lb.ToArray() );
			}

			if( model.HashMode )
			{
				this.WriteWithHash( e, sqlInsertionStrings );
			}
			else
			{
				this.Write( e, sqlInsertionStrings );
			}
		}

		/// <summary>
		/// Writes an event to session
		/// </summary>
		/// <param name="e"></param>
		/// <param name="sqlInsertionStrings"></param>
		private void Write
		(
			CBEventLogEntry e,
			string sqlInsertionStrings
		)
		{
			// Builds one INSERT from the resource template. Text fields are trimmed by
			// FormatString to 256, 128 or 8000 characters and Data to 2048 bytes. The argument
			// order must match the template's placeholders.
			var sqlColumnNames = this.ConvertColumnNamesToInsert( e );
			var sqlColumnValues = this.ConvertColumnValuesToInsert( e );

			var sql =
				string.Format
				(
					SqlServerResources.INSERT_EVENTLOG_ENTRY,
					this.table,
					EscapeSqlLiteral( e.Host ),
					( byte )e.Level,
					this.db.FormatString( e.Source, 256 ),
					this.db.FormatString( e.Category, 256 ),
					e.EventIdentifier,
					this.db.FormatString( e.User, 128 ),
					this.db.FormatString( e.Message, 8000 ),
					this.db.ByteArrayAsSqlString( e.Data, 2048 ),
					e.CategoryId,
					sqlInsertionStrings,
					SqlServerBase.Format( e.DateTime ),
					sqlColumnNames,
					sqlColumnValues
				);

			// Error 207 means invalid column name. The insert is retried once after AddColumns,
			// and only when this entry carries extended column values. A second failure
			// propagates.
			try
			{
				e.Id = this.db.ExecuteQueryIdentity( sql );
			}
			catch( SqlException ex )
			{
				if( e.ColumnValueModels == null || e.ColumnValueModels.Count == 0 )
				{
					throw;
				}

				if( ex.Number != 207 )
				{
					throw;
				}

				this.AddColumns();

				e.Id = this.db.ExecuteQueryIdentity( sql );
			}
		}

		private void WriteWithHash
		(
			CBEventLogEntry e,
			string sqlInsertionStrings
		)
		{
			// These defaults are passed by ref to VerifyLastRecordWithHash and may be changed by
			// it before SqlServerWriteHash receives them.
			var action = 0;
			var hashMode = 2;

			// The last row is read before this entry is inserted, so it refers to the previous
			// record.
			var lastRecord =
				ClsMiscellaneous.SqlServerGetLastRowWithHashEvaluation
				(
					db,
					SqlServerResources.QUERY_LASTROW_WITH_HASH,
					this.table
				);

			bool verify =
				ClsMiscellaneous.VerifyLastRecordWithHash
				(
					lastRecord,
					ColumnModels,
					ref action,
					ref hashMode
				);

			this.Write
			(
				e,
				sqlInsertionStrings
			);

			// The hash is written only when verification passed, using the Id that Write just
			// stored on the entry.
			if( verify )
			{
				ClsMiscellaneous.SqlServerWriteHash
				(
					db,
					table,
					SqlServerResources.QUERY_ENTRY_BY_ID,
					SqlServerResources.UPDATE_HASH_P,
					SqlServerResources.UPDATE_HASH_F,
					e.Id,
					lastRecord,
					action,
					hashMode,
					ColumnModels
				);
			}
		}

		/// <summary>
		/// Appends entries to log
		/// </summary>
		/// <param name="entries"></param>
		public async Task AppendAsync( List<CBEventLogEntry> entries )
		{
			// if only one entry was specified
			// we will issue a simple insert
			if( entries.Count == 1 )
			{
				// A single entry goes through WriteToSession, so hash mode and insertion strings
				// apply. The bulk path fills only the columns set in BulkInsert, plus extended
				// columns. An empty list takes the bulk path.
				this.WriteToSession( entries[0] );
			}
			else
			{
				// otherwise perform a bulk insert
				try
				{
					await
					this.BulkInsert( entries );
				}
				catch( System.InvalidOperationException ex )
				{
					// An SqlException wrapped in InvalidOperationException is handled like a
					// direct one: 208 creates the table, 207 also adds columns, and then the batch
					// is retried once. Any other SQL error number is rethrown.
					if( ex.InnerException is SqlException se )
					{
						switch( se.Number )
						{
							case 207:
							case 208:
								// 207 is 'invalid column name',
								// 208 is 'invalid object name' (the table does not exist)
								this.CreateTable();

								if( se.Number == 207 )
								{
									this.AddColumns();
								}

								await
								this.BulkInsert( entries );
								return;
						}

						throw;
					}

					// Without an inner SqlException, extended columns are added and the batch
					// retried once. If that fails, a warning is logged and the original
					// InvalidOperationException is rethrown.
					try
					{
						this.AddColumns();

						await
						this.BulkInsert( entries );
						return;
					}
					catch( Exception addColumnsEx )
					{
						this.Log
						(
							Level.Warning,
							Resources.ERROR_UNABLE_TO_ADD_EXTENDED_COLUMNS,
							new Dictionary<string, object>
							{
								{
									Resources.ERROR,
									addColumnsEx.Message
								}
							}
						);
					}

					throw;
				}
				catch( SqlException se )
				{
					// Same recovery as the wrapped case, for SqlException thrown directly.
					switch( se.Number )
					{
						case 207:
						case 208:
							// 207 is 'invalid column name',
							// 208 is 'invalid object name' (the table does not exist)
							this.CreateTable();

							if( se.Number == 207 )
							{
								this.AddColumns();
							}

							await
							this.BulkInsert( entries );
							return;
					}

					throw;
				}
			}

		}

		/// <summary>
		/// performs a bulk insert
		/// </summary>
		/// <param name="entries"></param>
		async private Task BulkInsert( List<CBEventLogEntry> entries )
		{
			// The DataTable name is the bracketed table name. The base columns come first, then
			// AddColumns appends one column per extended model, and each row fills both sets.
			// Data, category id and insertion strings are not among these columns.
			var bulkInsert = new DataTable( string.Format("[{0}]", this.table ));

			bulkInsert.Columns.Add( new DataColumn( "host", typeof( string ) ) );
			bulkInsert.Columns.Add( new DataColumn( "level_id", typeof( byte ) ) );
			bulkInsert.Columns.Add( new DataColumn( "source", typeof( string ) ) );
			bulkInsert.Columns.Add( new DataColumn( "category", typeof( string ) ) );
			bulkInsert.Columns.Add( new DataColumn( "eventId", typeof( UInt32 ) ) );
			bulkInsert.Columns.Add( new DataColumn( "user", typeof( string ) ) );
			bulkInsert.Columns.Add( new DataColumn( "message", typeof( string ) ) );
			bulkInsert.Columns.Add( new DataColumn( "date", typeof( DateTime ) ) );

			// add the columns for entry models
			this.AddColumns( bulkInsert );

			// add the rows
			foreach( var entry in entries )
			{
				var newRow = bulkInsert.NewRow();

				newRow["host"] = entry.Host;
				newRow["level_id"] = ( byte )entry.Level;
				newRow["source"] = entry.Source;
				newRow["category"] = entry.Category;
				newRow["eventId"] = entry.EventIdentifier;
				newRow["user"] = entry.User;
				newRow["message"] = entry.Message;
				newRow["date"] = entry.DateTime;

				// set the value for any extended properties
				this.AddColumns( entry, newRow );

				bulkInsert.Rows.Add( newRow );
			}

			await
			this.db.BulkInsert( bulkInsert );

			return;
		}



		/// <summary>
		/// Gets a summary of event counts grouped by level
		/// </summary>
		public EventLogLevelSummary GetLevelSummary()
		{
			// Counts rows per level with the resource query. EventLogLevelSummary is built from
			// the whole result table.
			var sql =
				string.Format
				(
					SqlServerResources.QUERY_EVENTLOG_LEVEL_COUNT,
					table
				);

			return
				new EventLogLevelSummary( db.ExecuteQuery( sql ) );
		}

		#endregion

		#region Top Events Range
		/// <summary>
		/// Gets the top events within a range of dates
		/// </summary>
		/// <param name="oldestDT"></param>
		/// <param name="latestDT"></param>
		/// <param name="maxResults"></param>
		public List<SourceIdentifier> GetTopEvents
		(
			DateTime oldestDT,
			DateTime latestDT,
			ushort maxResults
		)
		{
			// maxResults fills the first placeholder, ahead of the table and the two dates, to
			// match the template's order.
			var sql =
				string.Format
				(
					SqlServerResources.QUERY_EVENTLOG_TOP_EVENTS,
					maxResults,
					table,
					SqlServerBase.Format( oldestDT ),
					SqlServerBase.Format( latestDT )
				);

			// try to get the events
			return
				this.GetTopEvents( sql );
		}

		/// <summary>
		/// Gets the top events returned by the specified query
		/// </summary>
		/// <param name="sql"></param>
		private List<SourceIdentifier> GetTopEvents( string sql )
		{
			try
			{
				var tops = new List<SourceIdentifier>();

				foreach( DataRow dr in db.ExecuteQuery( sql ).Rows )
				{
					tops.Add( new SourceIdentifier( this.Host, this.LogName, dr ) );
				}

				return tops;
			}
			catch( SqlException ex )
			{
				// Error 208 means the table does not exist. It becomes a not-consolidated error
				// carrying Host and LogName; every other SQL error is rethrown unchanged.
				if( ex.Number != 208 )
				{
					throw;
				}

				// this is the 'Invalid Object Name' error
				// Item has not been consolidated
				var msg = Resources.ERROR_LOG_NOT_CONSOLIDATED;
				var dict =
					new Dictionary<string, object>
					{
						{
							Resources.HOST,
							this.Host
						},
						{
							Resources.LOG,
							this.LogName
						}
					};

				throw ExceptionExtensions.Create
				(
					msg,
					dict
				);
			}
		}

		#endregion

		#region Top Events

		/// <summary>
		/// Same missing-table handling as GetTopEvents, applied to the per-level grouping query.
		/// </summary>
		public List<LevelEventIdCountModel> GetTopEventsGroupedByLevel()
		{
			var sql =
				string.Format
				(
					SqlServerResources.QUERY_EVENTLOG_TOP_EVENTS_GROUP_BY_LEVEL,
					this.table
				);

			try
			{
				var tots = new List<LevelEventIdCountModel>();

				foreach( DataRow dr in db.ExecuteQuery( sql ).Rows )
				{
					tots.Add( new LevelEventIdCountModel( dr ) );
				}

				return tots;
			}
			catch( SqlException ex )
			{
				if( ex.Number == 208 )
				{
					// this is the 'Invalid Object Name' error
					// Item has not been consolidated
					var msg = Resources.ERROR_LOG_NOT_CONSOLIDATED;
					var dict =
						new Dictionary<string, object>
						{
							{
								Resources.HOST,
								this.Host
							},
							{
								Resources.LOG,
								this.LogName
							}
						};

					throw ExceptionExtensions.Create
					(
						msg,
						dict
					);

				}

				throw;
			}
		}

		#endregion

		/// <summary>
		/// returns the next item
		/// or null if we are in he end of the file
		/// </summary>
		public override CBEventLogEntry GetNext()
		{
			try
			{
				// The reader is created once and kept between calls, so filters and dates are read
				// only here. If the table is missing, null is returned and the reader stays unset.
				if( this.sqlDataReader == null )
				{
					if( !this.db.TableExists( this.table ) )
					{
						return null;
					}

					string eventIdsFilter = null;

					if( this.EventIds != null && this.EventIds.Count > 0 )
					{
						// Example: EventIds 10 and 20 give "([eventId]=10 or [eventId]=20)".
						var sb = new StringBuilder();

						sb.Append( "(" );

						int idx = 0;
						foreach( var id in this.EventIds )
						{
							if( idx == 0 )
							{
								sb.Append( "[eventId]=" + id );
							}
							else
							{
								sb.Append( " or [eventId]=" + id );
							}

							++idx;
						}

						sb.Append( ")" );

						eventIdsFilter = sb.ToString();

						sb = null;
					}

					string levelFilter = null;

					if( this.EventLogEntryType.HasValue )
					{
						levelFilter =
							string.Format
							(
								"[level_id]={0}",
								(int)this.EventLogEntryType.Value
							);
					}

					string sql;

					// Both dates set uses the range template, and only latestDT set uses the
					// single-date template; in both cases each filter is prefixed with " and ".
					// With oldestDT alone no date is applied.
					if( this.oldestDT.Ticks > 0 &&
						this.latestDT.Ticks > 0 )
					{
						if( !string.IsNullOrEmpty( eventIdsFilter ) )
						{
							eventIdsFilter = " and " + eventIdsFilter;
						}

						if( !string.IsNullOrEmpty( levelFilter ) )
						{
							levelFilter = " and " + levelFilter;
						}

						sql =
							string.Format
							(
								SqlServerResources.QUERY_EVENT_LOG_ENTRIES_DATE_RANGE_DESC_ASC,
								this.table,
								SqlServerBase.Format( this.oldestDT ),
								SqlServerBase.Format( this.latestDT ),
								eventIdsFilter + levelFilter
							);
					}
					else if( this.latestDT.Ticks > 0 )
					{
						if( !string.IsNullOrEmpty( eventIdsFilter ) )
						{
							eventIdsFilter = " and " + eventIdsFilter;
						}

						if( !string.IsNullOrEmpty( levelFilter ) )
						{
							levelFilter = " and " + levelFilter;
						}

						sql =
							string.Format
							(
								SqlServerResources.QUERY_EVENT_LOG_ENTRIES_DATE,
								this.table,
								SqlServerBase.Format( this.latestDT ),
								eventIdsFilter + levelFilter
							);
					}
					else
					{
						// Without dates, the filters form their own where clause. Example: ids 10
						// and 20 plus a level give " where ([eventId]=10 or [eventId]=20) and
						// [level_id]=N".
						string whereClause = null;

						if( !string.IsNullOrEmpty( eventIdsFilter ) )
						{
							whereClause = " where " + eventIdsFilter;

							if( !string.IsNullOrEmpty( levelFilter ) )
							{
								whereClause += " and " + levelFilter;
							}
						}
						else if( !string.IsNullOrEmpty( levelFilter ) )
						{
							whereClause = " where " + levelFilter;
						}

						sql =
							string.Format
							(
								SqlServerResources.QUERY_EVENT_LOG_ENTRIES,
								this.table,
								whereClause
							);
					}

					sqlDataReader = this.db.ExecuteReader( sql );
				}

				if( sqlDataReader.Read() )
				{
					return this.CreateInstance( sqlDataReader );
				}

				// At the end the reader is closed and cleared, so a later call rebuilds the query
				// and starts over with the current filters.
				sqlDataReader.Close();
				sqlDataReader = null;

				return null;
			}
			catch( SqlException ex )
			{
				// this is the 'Invalid Object Name' error
				if( ex.Number == 208 )
				{
					return null;
				}

				throw;
			}
			catch( Exception )
			{
				this.Close();
				throw;
			}
		}

		/// <summary>
		/// Gets entries identified by the specified eventIds
		/// </summary>
		/// <param name="eventIds"></param>
		/// <param name="oldestDT"></param>
		/// <param name="latestDT"></param>
		/// <returns>List(Of CBEventLogEntry)</returns>
		public List<CBEventLogEntry> GetEntries
		(
			List<int> eventIds,
			DateTime oldestDT,
			DateTime latestDT
		)
		{
			// Example: ids 1 and 2 give "([eventId]=1 or [eventId]=2)", which the template
			// combines with the two formatted dates.
			var query =
				"(" +
				string.Join
				(
					" or ",
					eventIds.ConvertAll
					(
						x =>
						"[eventId]=" + x
					).ToArray()
				) +
				")";

			var sql =
				string.Format
				(
					SqlServerResources.QUERY_EVENTLOG_EVENT_IDS,
					table,
					query,
					SqlServerBase.Format( oldestDT ),
					SqlServerBase.Format( latestDT )
				);

			var data = db.ExecuteQuery( sql );
			var entries = new List<CBEventLogEntry>();

			foreach( DataRow dr in data.Rows )
			{
				entries.Add
				(
					CreateInstance( dr )
				);
			}

			return entries;
		}

		/// <summary>
		/// Gets entries identified by the specified eventIds
		/// </summary>
		/// <param name="level"></param>
		/// <param name="eventIds"></param>
		/// <param name="oldestDT"></param>
		/// <param name="latestDT"></param>
		public List<CBEventLogEntry> GetEntries(
			EventLogEntryType level, List<int> eventIds, DateTime oldestDT, DateTime latestDT )
		{
			var entries = new List<CBEventLogEntry>();
			var query = "(" + string.Join( " or ",
			                               eventIds.ConvertAll( x => "[eventId]=" + x ).ToArray() ) + ")";

			// The level test is appended after the closing parenthesis, so it applies to every id
			// in the OR list.
			query += " and [level_id]=" + ( int )level;

			var sql = string.Format(
						SqlServerResources.QUERY_EVENTLOG_EVENT_IDS, table, query,
						SqlServerBase.Format( oldestDT ), SqlServerBase.Format( latestDT )
					);

			var data = db.ExecuteQuery( sql );

			foreach( DataRow dr in data.Rows )
			{
				entries.Add( CreateInstance( dr ) );
			}

			return entries;
		}

		/// <summary>
		/// Adds log to index
		/// </summary>
		private void AddLogToIndex()
		{
			// Registers Host and LogName in the event log index, escaping both for their quoted
			// literals.
			var sql1 =
				string.Format
				(
					SqlServerResources.INSERT_EVENTLOG_INDEX,
					EscapeSqlLiteral( Host ),
					EscapeSqlLiteral( LogName )
				);

			db.Execute( sql1 );
		}

		/// <summary>
		/// Creates log table
		/// </summary>
		private void CreateTable()
		{
			// The table and date index are created only when the table is missing. One new GUID
			// string is passed to both templates, and the model's Unicode flag picks the table
			// template.
			if( !this.db.TableExists( this.table ) )
			{
				// create the unique identifier
				var constraintId =
					Guid.NewGuid().ToString();

				// create the sql
				var sql =
					string.Format
					(
						this.model.Unicode
							? SqlServerResources.CREATE_TABLE_EVENTLOG_UNICODE
							: SqlServerResources.CREATE_TABLE_EVENTLOG,
						this.table,
						constraintId
					);

				// create the table
				this.db.Execute( sql );

				// create the indexes
				sql =
					string.Format
					(
						SqlServerResources.CREATE_INDEX_DATE,
						this.table,
						constraintId
					);

				this.db.Execute( sql );
			}

			// if hash mode was requested
			// verify
			if( model.HashMode )
			{
				// Hash columns are checked on every call, including for existing tables, so hash
				// mode can be enabled on a log that was created without it.
				ClsMiscellaneous.SqlServerVerifyExistenceHashColumns
				(
					db,
					SqlServerResources.ALTER_TABLE_ADD_COLUMN_HASH,
					table,
					new Action<Level,string,Dictionary<string,object>>
					(
						this.Log
					)
				);
			}
		}
	}

}
