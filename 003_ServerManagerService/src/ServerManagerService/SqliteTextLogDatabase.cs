/*
 * Lines of one text log, identified by host and full path, are stored in a SQLite table whose name
 * is a GUID kept in an index table keyed by host and path. The constructor only resolves that name
 * without writing to the index. CreateTable resolves it again with index writing enabled, then
 * creates the table and its date index if they are missing. StartSession, StartArchiveSession and
 * Append all go through CreateTable before inserting. Entries are rebuilt with a HostLog for the
 * host and path, plus any custom columns.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Data.SQLite;
using System.Threading;
using XPlatformShared;
using ServerManagerLibrary;
using ServerManagerWindowsLibrary.LogRepository;
using ServerManagerService.LogRepository.Sqlite;
using XPlatformWindowsShared.Data;

namespace ServerManagerService
{
    public class SqliteTextLogDatabase : BaseSqliteLogDatabase<TextLogEntry>, IRepositoryTextLog
    {
        /// <summary>
        /// Built once from host and path and passed to every entry read back, so each entry carries
        /// its source.
        /// </summary>
        readonly HostLog hostLog;
        public string FullName { get; private set; }

        /// <summary>
        /// The index row is keyed by host and full path.
        /// </summary>
        protected override string DeleteIndexSql => string.Format(SqliteResources.DELETE_TEXTLOG_INDEX, db.EscapeString(Host), db.EscapeString(FullName));

        protected override string QueryEntriesRangeSql => SqliteResources.QUERY_ENTRIES_RANGE;

        protected override string QueryEntriesDateRangeSql => SqliteResources.QUERY_ENTRIES_DATE_RANGE;

        protected override string QueryGetStartPositionSql => SqliteResources.QUERY_START_POSITION;

        public SqliteTextLogDatabase(string host, string fullPath, SqliteDataProviderModel model, IBaseLogger logger, CancellationToken cancellationToken) : base(model, logger, cancellationToken)
        {
            this.Host = host;
            this.LogName = fullPath;
            this.hostLog = new HostLog(host, fullPath);
            this.FullName = fullPath;
            // With false, an unindexed log gets a GUID table name held only in memory, so
            // constructing an instance for reading adds nothing to the index.
            LoadTableName(false);
        }

        public SqliteTextLogDatabase(string host, string fullPath, SqliteDataProviderModel model, string auxilary, IBaseLogger logger, CancellationToken cancellationToken) : base(model, auxilary, logger, cancellationToken)
        {
            this.Host = host;
            this.LogName = fullPath;
            this.hostLog = new HostLog(host, fullPath);
            this.FullName = fullPath;
            LoadTableName(false);
        }

        public void StartSession()
        {
            Open();
            this.CreateTable();
            db.BeginTransaction();
        }

        /// <summary>Like StartSession, the archive's table is created first (a new archive has none).</summary>
        public override void StartArchiveSession(DateTime oldesdDT, DateTime latestDT)
        {
            // Opens with the archive's date range instead of the plain Open.
            Open(oldesdDT, latestDT);
            this.CreateTable();
            db.BeginTransaction();
        }

        public void WriteToSession(TextLogEntry e)
        {
            // Custom columns from the entry's column value models are appended to the fixed
            // message and date insert.
            string columnNames = this.ConvertColumnNamesToInsert(e);
            string columnValues = this.ConvertColumnValuesToInsert(e);

            string sql = string.Format(SqliteResources.INSERT_TEXTLOG_ENTRY, table, db.FormatString(e.Message, 1000000000), SqliteBase.Format(e.DateTime), columnNames, columnValues);
            try
            {
                e.Id = db.ExecuteQueryIdentity(sql);
            }
            catch(SQLiteException ex)
            {
                // With no custom column values the error cannot come from a missing custom column,
                // so it is rethrown.
                if (e.ColumnValueModels is null || e.ColumnValueModels.Count == 0) throw;
                if (ex.GetNumber() == SQLiteExceptionExtensions.NO_SUCH_COLUMN)
                {
                    // Adds the columns the table lacks, then retries the same statement once.
                    AddColumns();
                    e.Id = db.ExecuteQueryIdentity(sql);
                    return;
                }
                throw;
            }
        }

        /// <summary>
        /// Only a missing table triggers creation here. A missing column is handled inside
        /// WriteToSession when the entry has custom column values.
        /// </summary>
        public void Append(TextLogEntry e)
        {
            try
            {
                WriteToSession(e);
            }
            catch (SQLiteException ex)
            {
                if (ex.GetNumber() == SQLiteExceptionExtensions.NO_SUCH_TABLE)
                {
                    CreateTable();
                    WriteToSession(e);
                }
                else
                {
                    throw;
                }
            }
        }

        protected override TextLogEntry CreateInstance(DbDataReader dr)
        {
            TextLogEntry e;
            if (auxiliary is null)
            {
                e = new TextLogEntry(hostLog, dr);
            }
            else
            {
                e = new TextLogEntry(hostLog, auxiliary, dr);
            }
            // Custom columns are read only when ColumnModels is non-null and non-empty.
            if (ColumnModels is object && ColumnModels.Count > 0)
            {
                foreach (ColumnModel columnModel in ColumnModels.Items)
                {
                    e.AddColumn(columnModel, dr);
                }
            }
            return e;
        }

        protected override TextLogEntry CreateInstance(DataRow dr)
        {
            TextLogEntry e;
            if (auxiliary is null)
            {
                e = new TextLogEntry(hostLog, dr);
            }
            else
            {
                e = new TextLogEntry(hostLog, auxiliary, dr);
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
        /// Looks up the table name for this host and path, and on a hit takes it from the first
        /// column of the first row. On a miss it keeps the current name, or generates a GUID if
        /// there is none, so the name chosen at construction is the one later written to the index.
        /// </summary>
        void LoadTableName(bool createIndex)
        {
            string fullPath = db.EscapeString(FullName);
            string host = db.EscapeString(Host);
            string sql = string.Format(SqliteResources.QUERY_TEXTLOG_TABLENAME, host, fullPath);
            db.Open();
            try
            {
                DataTable dt = db.ExecuteQuery(sql);
                if (dt.Rows.Count == 0)
                {
                    if (string.IsNullOrEmpty(table))
                    {
                        // "N" format gives 32 hex digits with no hyphens.
                        this.table = Guid.NewGuid().ToString("N");
                    }
                    if (createIndex)
                    {
                        sql = string.Format(SqliteResources.INSERT_TEXTLOG_INDEX, host, fullPath, table);
                        db.Execute(sql);
                    }
                }
                else
                {
                    this.table = (string)dt.Rows[0][0];
                }
            }
            finally
            {
                // The connection opened above is closed even when the query or insert throws.
                db.Close();
            }
        }

        void CreateTable()
        {
            // Passing true inserts the index row for host and path when none exists, recording the
            // table name chosen earlier.
            LoadTableName(true);

            // The table and a date index with a fresh GUID name are created only when the table is
            // missing.
            if (!db.TableExists(table))
            {
                string sql = string.Format(SqliteResources.CREATE_TABLE_TEXTLOG, table);
                db.Execute(sql);

                string indexName = Guid.NewGuid().ToString("N");
                sql = string.Format(SqliteResources.CREATE_INDEX_DATE, table, indexName);
                db.Execute(sql);
            }
        }
    }

}
