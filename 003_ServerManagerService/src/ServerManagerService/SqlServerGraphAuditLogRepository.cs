/*
 * Stores and reads Graph audit log entries in SQL Server, one table per client id and log name.
 * The constructors fix the host, log, table name and log type. StartSession then opens the
 * connection, adds the log to an index, creates the table if needed and begins a transaction, and
 * WriteToSession is meant to follow. Writes insert a row and take the new identity as the entry's
 * Id; when custom columns are present, one specific error number triggers a single retry after
 * AddColumns. In hash mode the last stored row is checked first so a hash can be written for the
 * new row, and reads rebuild entries with their metadata loaded into column values.
 */
using ServerManagerLibrary;
using ServerManagerService.Hash;
using ServerManagerService.LogRepository.SqlServer;
using ServerManagerWindowsLibrary.LogRepository;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.Threading;
using XPlatformShared;
using XPlatformShared.Data;
using XPlatformWindowsShared.Data;

namespace ServerManagerService
{
	public class SqlServerGraphAuditLogRepository : BaseSqlServerLogRepository<GraphAuditLogEntry>, IRepositoryGraphAuditLog, IRepositoryLog<GraphAuditLogEntry>, IBaseRepositoryLog, IDisposable
	{
		/// <summary>
		/// Set once in Initialize from the log name and passed to every entry that CreateInstance
		/// builds.
		/// </summary>
		private GraphAuditLogTypes type;

		protected override string DeleteIndexSql
		{
			get
			{
				// Uses the same escaped Host and LogName pair that AddLogToIndex inserts.
				return string.Format(SqlServerResources.DELETE_GRAPH_AUDIT_LOG_INDEX, this.db.EscapeString(this.Host), this.db.EscapeString(this.LogName));
			}
		}

		protected override string QueryEntriesRangeSql
		{
			get
			{
				return SqlServerResources.QUERY_ENTRIES_RANGE;
			}
		}

		protected override string QueryEntriesDateRangeSql
		{
			get
			{
				return SqlServerResources.QUERY_ENTRIES_DATE_RANGE;
			}
		}

		protected override string QueryGetStartPositionSql
		{
			get
			{
				return SqlServerResources.QUERY_START_POSITION;
			}
		}

		public string RepositoryHost
		{
			get
			{
				// For parent Id p and host h, the result is p\h.
				return string.Format("{0}\\{1}", this.model.Parent.Id, this.Host);
			}
		}

		public string FullName
		{
			get
			{
				return this.Host + "\\" + this.LogName;
			}
		}

		public bool IsAscending
		{
			get
			{
				return false;
			}
		}

		public SqlServerGraphAuditLogRepository(string clientId, string log, ServerManagerLibrary.SqlServerDataProviderModel model, ISenderLogger logger, CancellationToken cancellationToken) : base(model, logger, cancellationToken)
		{
			// The client id becomes Host and so forms the first part of the table name.
			this.Initialize(clientId, log);
		}

		public SqlServerGraphAuditLogRepository(string clientId, string log, ServerManagerLibrary.SqlServerDataProviderModel model, string auxilary, ISenderLogger logger, CancellationToken cancellationToken) : base(model, auxilary, logger, cancellationToken)
		{
			this.Initialize(clientId, log);
		}

		private void AddLogToIndex()
		{
			string sql = string.Format(SqlServerResources.INSERT_GRAPH_AUDIT_LOG_INDEX, this.db.EscapeString(this.Host), this.db.EscapeString(this.LogName));
			// Runs at each StartSession, before the table is created.
			this.db.Execute(sql);
		}

		private void CreateTable()
		{
			if (!this.db.TableExists(this.table))
			{
				string identityName = Guid.NewGuid().ToString();
				// model.Unicode selects the create script, and a fresh Guid string is passed to
				// both the table script and the date index script.
				string sql = string.Format((this.model.Unicode ? SqlServerResources.CREATE_TABLE_GRAPH_AUDIT_LOG_UNICODE : SqlServerResources.CREATE_TABLE_GRAPH_AUDIT_LOG), this.table, identityName);
				this.db.Execute(sql);
				sql = string.Format(SqlServerResources.CREATE_INDEX_DATE, this.table, identityName);
				this.db.Execute(sql);
			}
			if (this.model.HashMode)
			{
				// Hash columns are checked whenever HashMode is on, even for an existing table,
				// and findings go to Log.
				ClsMiscellaneous.SqlServerVerifyExistenceHashColumns(this.db, SqlServerResources.ALTER_TABLE_ADD_COLUMN_HASH, this.table, new Action<Level, string, Dictionary<string, object>>(this.Log));
			}
		}

		protected override GraphAuditLogEntry CreateInstance(DbDataReader dr)
		{
			GraphAuditLogEntry graphAuditLogEntry;
			if (this.auxiliary == null)
			{
				graphAuditLogEntry = new GraphAuditLogEntry(this.type, dr);
			}
			else
			{
				graphAuditLogEntry = new GraphAuditLogEntry(this.auxiliary, this.type, dr);
			}
			if (this.ColumnModels != null && this.ColumnModels.Count > 0)
			{
				foreach (ColumnModel value in this.ColumnModels.Items)
				{
					graphAuditLogEntry.AddColumn(value, dr);
				}
			}
			// Metadata is loaded into column values last, after the custom columns have been
			// added.
			graphAuditLogEntry.LoadMetaDataIntoColumnValues(this.type);
			return graphAuditLogEntry;
		}

		protected override GraphAuditLogEntry CreateInstance(DataRow dr)
		{
			GraphAuditLogEntry graphAuditLogEntry;
			if (this.auxiliary == null)
			{
				graphAuditLogEntry = new GraphAuditLogEntry(this.type, dr);
			}
			else
			{
				graphAuditLogEntry = new GraphAuditLogEntry(this.auxiliary, this.type, dr);
			}
			if (this.ColumnModels != null && this.ColumnModels.Count > 0)
			{
				foreach (ColumnModel value in this.ColumnModels.Items)
				{
					graphAuditLogEntry.AddColumn(value, dr);
				}
			}
			graphAuditLogEntry.LoadMetaDataIntoColumnValues(this.type);
			return graphAuditLogEntry;
		}

		private void Initialize(string host, string log)
		{
			this.Host = host;
			this.LogName = log;
			// For client c and log L, the escaped name is built from c_evt_L, the same form
			// SqlServerGenericRepository uses for Graph audit logs.
			this.table = this.db.EscapeTableName(string.Format("{0}_evt_{1}", this.Host, this.LogName));
			// The type is derived from LogName here and reused by every CreateInstance call.
			this.type = GraphAuditLogTypeHelper.Get(this.LogName);
		}

		public void StartSession()
		{
			// The connection opens first, then the index row and table are created, and only then
			// does the transaction begin.
			this.Open();
			this.AddLogToIndex();
			this.CreateTable();
			this.db.BeginTransaction();
		}

		public void WriteToSession(GraphAuditLogEntry e)
		{
			if (this.model.HashMode)
			{
				this.WriteWithHash(e);
				return;
			}
			this.Write(e);
		}

		private void Write(GraphAuditLogEntry e)
		{
			string columnNames = this.ConvertColumnNamesToInsert(e);
			string columnValues = this.ConvertColumnValuesToInsert(e);
			// Status and CorrelationId are passed with a length argument of 255, and MetaData and
			// Json with 8000.
			string sql = string.Format(SqlServerResources.INSERT_GRAPH_AUDIT_LOG_ENTRY, new object[] { this.table, this.db.FormatString(e.Status, 255), this.db.FormatString(e.CorrelationId, 255), this.db.FormatString(e.MetaData, 8000), this.db.FormatString(e.Json, 8000), SqlServerBase.Format(e.DateTime), columnNames, columnValues });
			try
			{
				e.Id = this.db.ExecuteQueryIdentity(sql);
			}
			catch (SqlException ex)
			{
				// A retry happens only for entries with custom column values and only for error
				// number 207. AddColumns runs and the same statement executes once more, so any
				// further failure propagates.
				if (e.ColumnValueModels != null && e.ColumnValueModels.Count != 0)
				{
					if (ex.Number != 207)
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

		private void WriteWithHash(GraphAuditLogEntry e)
		{
			int counter = 0;
			// counter and algorithm are by-reference outputs of VerifyLastRecordWithHash; 2
			// remains if it leaves algorithm unchanged.
			int algorithm = 2;
			// The previous row is read before Write, so the check sees the table as it was before
			// this entry.
			DataRow dataRow = ClsMiscellaneous.SqlServerGetLastRowWithHashEvaluation(this.db, SqlServerResources.QUERY_LASTROW_WITH_HASH, this.table);
			bool withHash = ClsMiscellaneous.VerifyLastRecordWithHash(dataRow, this.ColumnModels, ref counter, ref algorithm);
			this.Write(e);
			// A hash is written for the new row, located by its Id, only when the previous row
			// passed the check.
			if (withHash)
			{
				ClsMiscellaneous.SqlServerWriteHash(this.db, this.table, SqlServerResources.QUERY_ENTRY_BY_ID, SqlServerResources.UPDATE_HASH_P, SqlServerResources.UPDATE_HASH_F, e.Id, dataRow, counter, algorithm, this.ColumnModels);
			}
		}
	}
}
