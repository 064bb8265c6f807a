/*
 * Stores and reads text log entries in MySQL, one table per host and file path, with the table
 * name kept in an index table keyed by the escaped host and path. The constructors resolve a table
 * name but record nothing. StartSession opens the connection, records the name and creates the
 * table if needed, then begins a transaction; WriteToSession is meant to be called after that.
 * Each write inserts a row and sets the entry's Id from the new identity, and in hash mode the
 * last stored row is read first so a hash can be written for the new row. Append retries once
 * after creating the table when MySQL reports it missing.
 */
using MySql.Data.MySqlClient;
using ServerManagerLibrary;
using ServerManagerService.Hash;
using ServerManagerService.LogRepository.MySql;
using ServerManagerWindowsLibrary.LogRepository;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Threading;
using XPlatformShared;
using XPlatformShared.Data;
using XPlatformWindowsShared.Data;

namespace ServerManagerService
{
	public class MySqlTextLogRepository : BaseMySqlLogRepository<TextLogEntry>, IRepositoryTextLog, IRepositoryLog<TextLogEntry>, IBaseRepositoryLog, IDisposable
	{
		/// <summary>
		/// Host and path pair handed to every entry that CreateInstance builds.
		/// </summary>
		private readonly HostLog hostLog;

		public string FullName { get; private set; }

		protected override string DeleteIndexSql
		{
			get
			{
				// Host and FullName are escaped before being formatted into the delete statement,
				// the same way LoadTableName escapes them for its lookup.
				return string.Format(MySqlResources.DELETE_TEXTLOG_INDEX, db.EscapeString(Host), db.EscapeString(FullName));
			}
		}

		protected override string QueryEntriesRangeSql
		{
			get
			{
				return MySqlResources.QUERY_ENTRIES_RANGE;
			}
		}

		protected override string QueryEntriesDateRangeSql
		{
			get
			{
				return MySqlResources.QUERY_ENTRIES_DATE_RANGE;
			}
		}

		protected override string QueryGetStartPositionSql
		{
			get
			{
				return MySqlResources.QUERY_START_POSITION;
			}
		}

		public MySqlTextLogRepository(string host, string fullPath, ServerManagerLibrary.MySqlDataProviderModel model, IBaseLogger logger, CancellationToken cancellationToken) : base(model, logger, cancellationToken)
		{
			this.Host = host;
			this.LogName = fullPath;
			this.hostLog = new HostLog(host, fullPath);
			this.FullName = fullPath;
			// Passing false resolves or generates the table name without inserting an index row;
			// CreateTable records it later.
			this.LoadTableName(false);
		}

		public MySqlTextLogRepository(string host, string fullPath, ServerManagerLibrary.MySqlDataProviderModel model, string auxilary, IBaseLogger logger, CancellationToken cancellationToken) : base(model, auxilary, logger, cancellationToken)
		{
			this.Host = host;
			this.LogName = fullPath;
			this.hostLog = new HostLog(host, fullPath);
			this.FullName = fullPath;
			this.LoadTableName(false);
		}

		public void StartSession()
		{
			this.Open();
			this.CreateTable();
			// The transaction begins only after CreateTable, so the index lookup and table
			// creation come first.
			this.db.BeginTransaction();
		}

		public void WriteToSession(TextLogEntry e)
		{
			// HashMode comes from the provider model, so it applies to every entry written through
			// this repository.
			if (this.model.HashMode)
			{
				this.WriteWithHash(e);
				return;
			}
			this.Write(e);
		}

		private void Write(TextLogEntry e)
		{
			string columnNames = this.ConvertColumnNamesToInsert(e);
			string columnValues = this.ConvertColumnValuesToInsert(e);
			// The message is passed with a length argument of 8000, and the custom column names
			// and values are spliced into the same statement.
			string sql = string.Format(MySqlResources.INSERT_TEXTLOG_ENTRY, new object[] { this.table, this.db.FormatString(e.Message, 8000), MySqlBase.Format(e.DateTime), columnNames, columnValues });
			try
			{
				e.Id = this.db.ExecuteQueryIdentity(sql);
			}
			catch (MySqlException ex)
			{
				// Only entries carrying custom column values qualify for a retry. An
				// unknown-column error there leads AddColumns to add the missing columns, and the
				// identical statement runs once more; a second failure propagates.
				if (e.ColumnValueModels != null && e.ColumnValueModels.Count != 0)
				{
					if (ex.Number != (int)MySqlErrorCode.BadFieldError)
					{
						throw;
					}
					else
					{
						this.AddColumns();
						e.Id = this.db.ExecuteQueryIdentity(sql);
					}
				}
				else
				{
					throw;
				}
			}
		}

		private void WriteWithHash(TextLogEntry e)
		{
			// counter and algorithm are passed by reference and may be replaced by
			// VerifyLastRecordWithHash from the last stored row; 2 remains if it leaves algorithm
			// unchanged.
			int counter = 0;
			int algorithm = 2;
			// The last row is read before Write, so it reflects the table as it was before this
			// entry.
			DataRow dataRow = ClsMiscellaneous.MySqlGetLastRowWithHashEvaluation(this.db, MySqlResources.QUERY_LASTROW_WITH_HASH, this.table);
			bool withHash = ClsMiscellaneous.VerifyLastRecordWithHash(dataRow, this.ColumnModels, ref counter, ref algorithm);
			this.Write(e);
			// A hash is written for the new row, located by its Id, only when the previous row
			// passed the check.
			if (withHash)
			{
				ClsMiscellaneous.MySqlWriteHash(this.db, this.table, MySqlResources.QUERY_ENTRY_BY_ID, MySqlResources.UPDATE_HASH_P, MySqlResources.UPDATE_HASH_F, e.Id, dataRow, counter, algorithm, this.ColumnModels);
			}
		}

		public void Append(TextLogEntry e)
		{
			try
			{
				this.WriteToSession(e);
			}
			catch (MySqlException ex)
			{
				// Only a missing-table error is handled here. CreateTable runs and the write is
				// tried once more, and a second failure of any kind propagates.
				if (ex.Number != (int)MySqlErrorCode.NoSuchTable)
				{
					throw;
				}
				else
				{
					this.CreateTable();
					this.WriteToSession(e);
					return;
				}
			}
		}

		protected override TextLogEntry CreateInstance(DbDataReader dr)
		{
			TextLogEntry textLogEntry;
			// A non-null auxiliary selects the entry constructor that also receives it.
			if (this.auxiliary != null)
			{
				textLogEntry = new TextLogEntry(this.hostLog, this.auxiliary, dr);
			}
			else
			{
				textLogEntry = new TextLogEntry(this.hostLog, dr);
			}
			// Each configured custom column is read from the same record after the base fields.
			if (this.ColumnModels != null && this.ColumnModels.Count > 0)
			{
				foreach (ColumnModel value in this.ColumnModels.Items)
				{
					textLogEntry.AddColumn(value, dr);
				}
			}
			return textLogEntry;
		}

		protected override TextLogEntry CreateInstance(DataRow dr)
		{
			TextLogEntry textLogEntry;
			if (this.auxiliary != null)
			{
				textLogEntry = new TextLogEntry(this.hostLog, this.auxiliary, dr);
			}
			else
			{
				textLogEntry = new TextLogEntry(this.hostLog, dr);
			}
			if (this.ColumnModels != null && this.ColumnModels.Count > 0)
			{
				foreach (ColumnModel value in this.ColumnModels.Items)
				{
					textLogEntry.AddColumn(value, dr);
				}
			}
			return textLogEntry;
		}

		private void LoadTableName(bool createIndex)
		{
			// Both parts are escaped before being formatted into the SQL text.
			string fullPath = this.db.EscapeString(this.FullName);
			string host = this.db.EscapeString(this.Host);
			string sql = string.Format(MySqlResources.QUERY_TEXTLOG_TABLENAME, host, fullPath);
			// The connection is opened here and closed in finally, so this method leaves it closed
			// whether or not the query succeeds.
			this.db.Open();
			try
			{
				DataTable dataTable = this.db.ExecuteQuery(sql);
				// When there is no index row yet, a table name already held is kept so repeated
				// calls reuse it. Otherwise a new Guid without hyphens, 32 hex characters, becomes
				// the name.
				if (dataTable.Rows.Count == 0)
				{
					if (string.IsNullOrEmpty(this.table))
					{
						this.table = Guid.NewGuid().ToString().Replace("-", "");
					}
					// Only CreateTable passes true, so the index row is written when a session
					// starts or Append recovers, not at construction.
					if (createIndex)
					{
						sql = string.Format(MySqlResources.INSERT_TEXTLOG_INDEX, host, fullPath, this.table);
						this.db.Execute(sql);
					}
				}
				else
				{
					// A recorded name replaces any name generated earlier.
					this.table = (string)dataTable.Rows[0][0];
				}
			}
			finally
			{
				this.db.Close();
			}
		}

		private void CreateTable()
		{
			this.LoadTableName(true);
			if (!this.db.TableExists(this.table))
			{
				// A fresh Guid string is passed as the second format argument to both the table
				// script and the date index script.
				string pkName = Guid.NewGuid().ToString();
				string sql = string.Format(MySqlResources.CREATE_TABLE_TEXTLOG, this.table, pkName);
				this.db.Execute(sql);
				sql = string.Format(MySqlResources.CREATE_INDEX_DATE, this.table, pkName);
				this.db.Execute(sql);
			}
			if (this.model.HashMode)
			{
				// In hash mode the hash columns are checked on every call, including for tables
				// that already existed, and findings are reported through Log.
				ClsMiscellaneous.MySqlVerifyExistenceHashColumns(this.db, MySqlResources.QUERY_COLUMN, MySqlResources.ALTER_TABLE_ADD_COLUMN_HASH, this.table, new Action<Level, string, Dictionary<string, object>>(this.Log));
			}
		}
	}
}
