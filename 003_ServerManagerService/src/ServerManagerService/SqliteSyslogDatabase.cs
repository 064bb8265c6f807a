/*
 * Syslog entries for one host are stored in a SQLite table named from the host and "Syslog", with
 * optional custom columns beyond the fixed fields. A writer either runs StartSession and then
 * WriteToSession per entry, or calls Append or AppendAsync. Those register the host in the index
 * and create the table on demand when an insert fails with a missing table or missing column
 * error. Entries are rebuilt with the syslog server's shared model plus any custom columns.
 * Facility and priority count summaries can also be queried over the host's table.
 */
using System;
using System.Data.Common;
using System.Data.SQLite;
using System.Data;
using System.Threading;
using XPlatformShared;
using ServerManagerLibrary;
using ServerManagerWindowsLibrary.LogRepository;
using XPlatformWindowsShared.Data;
using ServerManagerService.LogRepository.Sqlite;
using System.Threading.Tasks;
using System.Collections.Generic;

namespace ServerManagerService
{
    public class SqliteSyslogDatabase : BaseSqliteLogDatabase<SyslogEntry>, IRepositorySyslog
    {
        /// <summary>
        /// The index row is keyed by host alone, one syslog table per host.
        /// </summary>
        protected override string DeleteIndexSql => string.Format(SqliteResources.DELETE_SYSLOG_INDEX, db.EscapeString(Host));

        protected override string QueryEntriesRangeSql => SqliteResources.QUERY_ENTRIES_RANGE;

        protected override string QueryEntriesDateRangeSql => SqliteResources.QUERY_ENTRIES_DATE_RANGE;

        protected override string QueryGetStartPositionSql => SqliteResources.QUERY_START_POSITION;

        public SqliteSyslogDatabase(string host, SqliteDataProviderModel model, IBaseLogger logger, CancellationToken cancellationToken) : base(model, logger, cancellationToken)
        {
            Initialize(host);
        }

        public SqliteSyslogDatabase(string host, SqliteDataProviderModel model, string auxilary, IBaseLogger logger, CancellationToken cancellationToken) : base(model, auxilary, logger, cancellationToken)
        {
            Initialize(host);
        }

        void Initialize(string host)
        {
            this.Host = host;
            LogName = "Syslog";
            // For example, host "srv1" gives the escaped form of "srv1_Syslog".
            table = db.EscapeTableName($"{Host}_{LogName}");
        }

        public string RepositoryHost => $"{model.Parent.Id}\\{Host}";
        /// <summary>
        /// Uses the literal "Syslog" rather than LogName, which Initialize sets to the same text.
        /// </summary>
        public string FullName { get { return $"{Host}\\Syslog"; } }

        public void StartSession()
        {
            // The index row and table are written before BeginTransaction, so they run outside the
            // transaction that the later inserts share.
            Open();
            this.AddHostToIndex();
            this.CreateTable();
            db.BeginTransaction();
        }

        public void WriteToSession(SyslogEntry e)
        {
            string columnNames = this.ConvertColumnNamesToInsert(e);
            string columnValues = this.ConvertColumnValuesToInsert(e);

            // Priority and facility are stored as byte values, and the message is limited to
            // 1000000000 in length. The custom column name and value lists are appended to the
            // fixed insert.
            string sql = string.Format(SqliteResources.INSERT_SYSLOG_ENTRY, table, db.EscapeString(e.Host), (byte)e.Priority, (byte)e.Facility,
                db.FormatString(e.Message, 1000000000), SqliteBase.Format(e.DateTime), columnNames, columnValues);
            try
            {
                e.Id = db.ExecuteQueryIdentity(sql);
            }
            catch (SQLiteException ex)
            {
                // With no custom column values, a failure cannot come from a missing custom
                // column, so it is rethrown.
                if (e.ColumnValueModels is null || e.ColumnValueModels.Count == 0) throw;
                if (ex.GetNumber() == SQLiteExceptionExtensions.NO_SUCH_COLUMN)
                {
                    // Adds the columns the table lacks, then retries the same statement once. A
                    // second failure propagates.
                    AddColumns();
                    e.Id = db.ExecuteQueryIdentity(sql);
                    return;
                }
                throw;
            }
        }

        /// <summary>
        /// Returns true only when this call inserted the host's index row.
        /// </summary>
        public bool Append(SyslogEntry e)
        {
            bool result = this.AddHostToIndex();
            try
            {
                WriteToSession(e);
            }
            catch (SQLiteException ex)
            {
                int code = ex.GetNumber();
                if (code == SQLiteExceptionExtensions.NO_SUCH_TABLE || code == SQLiteExceptionExtensions.NO_SUCH_COLUMN)
                {
                    // When the table already exists CreateTable does nothing, so a missing-column
                    // error that WriteToSession did not resolve is retried once against the same
                    // table.
                    this.CreateTable(); 
                    WriteToSession(e);
                }
                else
                {
                    throw;
                }
            }
            return result;
        }

        /// <summary>
        /// All work runs synchronously on the caller's thread. The returned task is complete by the
        /// time the method returns.
        /// </summary>
        public async Task<bool> AppendAsync(List<SyslogEntry> entries)
        {
            bool addedHostToIndex = this.AddHostToIndex();
            try
            {
                foreach(var e in entries)
                {
                    WriteToSession(e);
                }
            }
            catch (SQLiteException ex)
            {
                int code = ex.GetNumber();
                if (code == SQLiteExceptionExtensions.NO_SUCH_TABLE || code == SQLiteExceptionExtensions.NO_SUCH_COLUMN)
                {
                    this.CreateTable();
                    // The retry loops over the whole list again, starting from its first entry.
                    foreach (var e in entries)
                    {
                        WriteToSession(e);
                    }
                }
                else
                {
                    throw;
                }
            }
            // Awaiting an already completed task does not yield, and it lets the method keep its
            // async signature.
            await Task.CompletedTask;
            return addedHostToIndex;
        }

        protected override SyslogEntry CreateInstance(DbDataReader dr)
        {
            SyslogEntry e;
            if (auxiliary is null)
            {
                e = new SyslogEntry(dr, SyslogServerObject.Instance.Model);
            }
            else
            {
                e = new SyslogEntry(auxiliary, dr, SyslogServerObject.Instance.Model);
            }
            // Custom columns are read only when ColumnModels is non-null and non-empty, after the
            // fixed fields.
            if (ColumnModels is object && ColumnModels.Count > 0)
            {
                foreach(ColumnModel columnModel in ColumnModels.Items)
                {
                    e.AddColumn(columnModel, dr);
                }
            }
            return e;
        }

        protected override SyslogEntry CreateInstance(DataRow dr)
        {
            SyslogEntry e;
            if (auxiliary is null)
            {
                e = new SyslogEntry(dr, SyslogServerObject.Instance.Model);
            }
            else
            {
                e = new SyslogEntry(auxiliary, dr, SyslogServerObject.Instance.Model);
            }
            if (ColumnModels is object && ColumnModels.Count > 0)
            {
                foreach (ColumnModel columnModel in ColumnModels.Items)
                {
                    e.AddColumn(columnModel, dr);
                }
            }
            return e;
        }

        /// <summary>
        /// Runs the facility count query over this host's table and hands the resulting DataTable
        /// to the summary's constructor.
        /// </summary>
        public SyslogFacilitySummary GetFacilitySummary()
        {
            var sql = string.Format(SqliteResources.QUERY_SYSLOG_FACILITY_COUNT, table);
            DataTable dt = db.ExecuteQuery(sql);
            return new SyslogFacilitySummary(dt);
        }

        /// <summary>
        /// Same as the facility summary, but grouped by priority.
        /// </summary>
        public SyslogPrioritySummary GetPrioritySummary()
        {
            var sql = string.Format(SqliteResources.QUERY_SYSLOG_PRIORITY_COUNT, table);
            DataTable dt = db.ExecuteQuery(sql);
            return new SyslogPrioritySummary(dt);
        }

        /// <summary>
        /// The existence query's scalar result is read as a count. Returns true when it was zero
        /// and the index row was inserted here.
        /// </summary>
        bool AddHostToIndex()
        {
            string sql = string.Format(SqliteResources.QUERY_SYSLOG_INDEX_EXISTS, db.EscapeString(Host));
            int count = db.ExecuteQueryIdentity(sql);
            if (count == 0)
            {
                sql = string.Format(SqliteResources.INSERT_SYSLOG_INDEX, db.EscapeString(Host));
                db.Execute(sql);
            }
            return count == 0;
        }

        /// <summary>
        /// Creates the table and a date index with a fresh GUID name, but only when the table is
        /// missing.
        /// </summary>
        void CreateTable()
        {
            if (!db.TableExists(table))
            {
                string sql = string.Format(SqliteResources.CREATE_TABLE_SYSLOG, table);
                db.Execute(sql);

                string indexName = Guid.NewGuid().ToString("N");
                sql = string.Format(SqliteResources.CREATE_INDEX_DATE, table, indexName);
                db.Execute(sql);
            }
        }
    }

}
