/*
 * Reads SIEM entries from SQL Server tables for several log kinds, deriving the table name from
 * LogType at construction. Audit and Graph audit logs use a host_evt_log name, and file system
 * logs use a host_log name. Text logs look up their table in an index by host and path, while
 * other kinds leave the table unset. Each row read becomes a SiemEntry carrying the host and log,
 * the syslog and SNMP trap server settings, the database and table it came from, and any
 * configured custom columns.
 */
using ServerManagerLibrary;
using ServerManagerService.LogRepository.SqlServer;
using ServerManagerWindowsLibrary.LogRepository;
using System;
using System.Data;
using System.Data.Common;
using System.Threading;
using XPlatformShared;
using XPlatformShared.Data;

namespace ServerManagerService
{
	public class SqlServerGenericRepository : BaseSqlServerLogRepository<SiemEntry>, IRepositoryLog<SiemEntry>, IBaseRepositoryLog, IDisposable
	{
		/// <summary>
		/// Shared by every entry that CreateInstance builds.
		/// </summary>
		private readonly HostLog hostLog;

		public string FullName { get; private set; }

		protected override string DeleteIndexSql
		{
			get
			{
				throw new NotImplementedException();
			}
		}

		/// <summary>
		/// Selects the table naming in LoadTableName and is passed into each SiemEntry.
		/// </summary>
		public LogTypes LogType { get; set; }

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

		public SqlServerGenericRepository(string host, string fullName, LogTypes logType, ServerManagerLibrary.SqlServerDataProviderModel model, IBaseLogger logger, CancellationToken cancellationToken) : base(model, logger, cancellationToken)
		{
			this.Host = host;
			this.LogName = fullName;
			this.hostLog = new HostLog(host, fullName);
			this.FullName = fullName;
			this.LogType = logType;
			// Runs after LogType is set, because the switch in LoadTableName depends on it.
			this.LoadTableName(false);
		}

		public SqlServerGenericRepository(string host, string fullName, LogTypes logType, ServerManagerLibrary.SqlServerDataProviderModel model, string auxilary, IBaseLogger logger, CancellationToken cancellationToken) : base(model, auxilary, logger, cancellationToken)
		{
			this.Host = host;
			this.LogName = fullName;
			this.hostLog = new HostLog(host, fullName);
			this.FullName = fullName;
			this.LogType = logType;
			this.LoadTableName(false);
		}

		protected override SiemEntry CreateInstance(DbDataReader dr)
		{
			SiemEntry siemEntry;
			if (this.auxiliary != null)
			{
				siemEntry = new SiemEntry(this.hostLog, this.LogType, this.auxiliary, dr, SyslogServerObject.Instance.Model, SnmpTrapServerObject.Instance.Model);
			}
			else
			{
				siemEntry = new SiemEntry(this.hostLog, this.LogType, dr, SyslogServerObject.Instance.Model, SnmpTrapServerObject.Instance.Model);
			}
			// The database and table are stamped on each entry so it records where it was read
			// from.
			siemEntry.Database = this.model.Database;
			siemEntry.Table = this.table;
			// Custom columns are read from the same reader after construction.
			if (this.ColumnModels != null && this.ColumnModels.Count > 0)
			{
				foreach (ColumnModel value in this.ColumnModels.Items)
				{
					siemEntry.AddColumn(value, dr);
				}
			}
			return siemEntry;
		}

		protected override SiemEntry CreateInstance(DataRow dr)
		{
			throw new NotImplementedException();
		}

		private void LoadTableName(bool createIndex)
		{
			switch (this.LogType)
			{
				case LogTypes.AuditLog:
				{
					// For host h and log L, the escaped name is built from h_evt_L.
					this.table = this.db.EscapeTableName(string.Format("{0}_evt_{1}", this.Host, this.LogName));
					return;
				}
				case LogTypes.GraphAuditLog:
				{
					this.table = this.db.EscapeTableName(string.Format("{0}_evt_{1}", this.Host, this.LogName));
					return;
				}
				case LogTypes.FileSystemLog:
				{
					// File system logs join host and log with a single underscore, without the evt
					// part.
					this.table = this.db.EscapeTableName(this.Host + "_" + this.LogName);
					return;
				}
				case LogTypes.FileSystemRaw:
				{
					this.table = this.db.EscapeTableName(this.Host + "_" + this.LogName);
					return;
				}
				// Text logs have no fixed name, so the index is queried with the escaped host and
				// path.
				case LogTypes.TextLog:
				{
					string fullPath = this.db.EscapeString(this.FullName);
					string host = this.db.EscapeString(this.Host);
					string sql = string.Format(SqlServerResources.QUERY_TEXTLOG_TABLENAME, host, fullPath);
					this.db.Open();
					try
					{
						DataTable dataTable = this.db.ExecuteQuery(sql);
						if (dataTable.Rows.Count == 0)
						{
							// With no index row, a name already held is kept; otherwise a Guid
							// without hyphens is generated.
							if (string.IsNullOrEmpty(this.table))
							{
								this.table = Guid.NewGuid().ToString().Replace("-", "");
							}
							// Both constructors pass false, so this class never writes the index
							// row itself.
							if (createIndex)
							{
								sql = string.Format(SqlServerResources.INSERT_TEXTLOG_INDEX, host, fullPath, this.table);
								this.db.Execute(sql);
							}
						}
						else
						{
							this.table = (string)dataTable.Rows[0][0];
						}
						// break leaves the switch only after finally has closed the connection.
						break;
					}
					finally
					{
						this.db.Close();
					}
				}
				// Any other log type leaves the table name as it was.
				default:
				{
					return;
				}
			}
		}

		public void StartSession()
		{
		}

		public void WriteToSession(SiemEntry e)
		{
		}
	}
}
