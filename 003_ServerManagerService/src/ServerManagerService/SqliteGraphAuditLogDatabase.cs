/*
 * Graph audit log entries are stored in, and read back from, a SQLite table named from the client
 * id and the log name, using a generic SQLite log base class. A writer calls StartSession, which
 * opens the database, records the host and log pair in an index table, creates the table and its
 * date index if they are missing, and begins a transaction. WriteToSession then inserts one entry
 * per call. Reads go through the base class, which uses the range SQL properties and calls
 * CreateInstance to build each entry. The log type is derived once from the log name and passed to
 * every entry built.
 */
using System;
using System.Data.Common;
using System.Data.SQLite;
using System.Data;
using System.Threading;
using XPlatformShared;
using ServerManagerLibrary;
using ServerManagerWindowsLibrary.LogRepository;
using ServerManagerService.LogRepository.Sqlite;
using XPlatformWindowsShared.Data;

namespace ServerManagerService
{
    public class SqliteGraphAuditLogDatabase : BaseSqliteLogDatabase<GraphAuditLogEntry>, IRepositoryGraphAuditLog
    {
        /// <summary>
        /// Set once in Initialize from LogName. It is given to every entry constructed and to
        /// LoadMetaDataIntoColumnValues.
        /// </summary>
        GraphAuditLogTypes type;
        /// <summary>
        /// The index row is keyed by both host and log name, each escaped before it goes into the
        /// SQL text.
        /// </summary>
        protected override string DeleteIndexSql => string.Format(SqliteResources.DELETE_GRAPH_AUDIT_LOG_INDEX, db.EscapeString(Host), db.EscapeString(LogName));

        protected override string QueryEntriesRangeSql => SqliteResources.QUERY_ENTRIES_RANGE;

        protected override string QueryEntriesDateRangeSql => SqliteResources.QUERY_ENTRIES_DATE_RANGE;

        protected override string QueryGetStartPositionSql => SqliteResources.QUERY_START_POSITION;

        public SqliteGraphAuditLogDatabase(string clientId, string log, SqliteDataProviderModel model, ISenderLogger logger, CancellationToken cancellationToken) : base(model, logger, cancellationToken)
        {
            Initialize(clientId, log);
        }

        public SqliteGraphAuditLogDatabase(string clientId, string log, SqliteDataProviderModel model, string auxilary, ISenderLogger logger, CancellationToken cancellationToken) : base(model, auxilary, logger, cancellationToken)
        {
            Initialize(clientId, log);
        }

        /// <summary>
        /// The table name joins client id and log name with an underscore. For example, client "c1"
        /// and log "Audit" give the escaped form of "c1_Audit".
        /// </summary>
        void Initialize(string clientId, string log)
        {
            this.Host = clientId;
            this.LogName = log;
            table = db.EscapeTableName($"{Host}_{LogName}");
            type = GraphAuditLogTypeHelper.Get(LogName);
        }

        /// <summary>
        /// Prefixes the host with the id of the model's parent, separated by a backslash.
        /// </summary>
        public string RepositoryHost => $"{model.Parent.Id}\\{Host}";
        public string FullName => $"{Host}\\{LogName}";

        public bool IsAscending => false;

        /// <summary>
        /// The index row and table are written before BeginTransaction, so they run outside the
        /// transaction that the session's inserts then share.
        /// </summary>
        public void StartSession()
        {
            Open();
            this.AddLogToIndex();
            this.CreateTable();
            db.BeginTransaction();
        }

        public void WriteToSession(GraphAuditLogEntry e)
        {
            // Custom columns from the entry's column value models become name and value lists that
            // are appended to the fixed insert.
            string columnNames = this.ConvertColumnNamesToInsert(e);
            string columnValues = this.ConvertColumnValuesToInsert(e);

            // The table name is placed in the SQL as is because it was already escaped in
            // Initialize. The four text fields are each limited to 1000000000 in length by
            // FormatString.
            string sql = string.Format(SqliteResources.INSERT_GRAPH_AUDIT_LOG_ENTRY, table,
                    db.FormatString(e.Status, 1000000000),
                    db.FormatString(e.CorrelationId, 1000000000),
                    db.FormatString(e.MetaData, 1000000000),
                    db.FormatString(e.Json, 1000000000),
                    SqliteBase.Format(e.DateTime),
                    columnNames, columnValues);

            try
            {
                e.Id = db.ExecuteQueryIdentity(sql);
            }
            catch (SQLiteException ex)
            {
                // An entry with no custom column values cannot fail on a missing custom column, so
                // any error is rethrown unchanged.
                if (e.ColumnValueModels is null || e.ColumnValueModels.Count == 0) throw;
                if (ex.GetNumber() == SQLiteExceptionExtensions.NO_SUCH_COLUMN)
                {
                    // Adds the custom columns the table lacks, then retries the same statement
                    // once. A second failure propagates to the caller.
                    AddColumns();
                    e.Id = db.ExecuteQueryIdentity(sql);
                    return;
                }
                throw;
            }
        }

        protected override GraphAuditLogEntry CreateInstance(DbDataReader dr)
        {
            GraphAuditLogEntry e;
            if (auxiliary is null)
            {
                e = new GraphAuditLogEntry(type, dr);
            }
            else
            {
                e = new GraphAuditLogEntry(auxiliary, type, dr);
            }
            // Custom columns are read only when ColumnModels is non-null and non-empty. Each one
            // is read from the same row after the fixed fields.
            if (ColumnModels is object && ColumnModels.Count > 0)
            {
                foreach(ColumnModel columnModel in ColumnModels.Items)
                {
                    e.AddColumn(columnModel, dr);
                }
            }
            e.LoadMetaDataIntoColumnValues(type);
            return e;
        }

        /// <summary>
        /// Same construction as the reader overload, but for rows of a DataTable.
        /// </summary>
        protected override GraphAuditLogEntry CreateInstance(DataRow dr)
        {
            GraphAuditLogEntry e;
            if (auxiliary is null)
            {
                e = new GraphAuditLogEntry(type, dr);
            }
            else
            {
                e = new GraphAuditLogEntry(auxiliary, type, dr);
            }
            if (ColumnModels is object && ColumnModels.Count > 0)
            {
                foreach (ColumnModel columnModel in ColumnModels.Items)
                {
                    e.AddColumn(columnModel, dr);
                }
            }
            e.LoadMetaDataIntoColumnValues(type);
            return e;
        }

        /// <summary>
        /// The existence query's scalar result is read as a count through ExecuteQueryIdentity. The
        /// index row is inserted only when that count is zero, so repeated sessions for the same
        /// host and log add nothing.
        /// </summary>
        void AddLogToIndex()
        {
            string sql = string.Format(SqliteResources.QUERY_GRAPH_AUDIT_LOG_INDEX_EXISTS, db.EscapeString(Host), db.EscapeString(LogName));
            int count = db.ExecuteQueryIdentity(sql);
            if (count == 0)
            {
                sql = string.Format(SqliteResources.INSERT_GRAPH_AUDIT_LOG_INDEX, db.EscapeString(Host), db.EscapeString(LogName));
                db.Execute(sql);
            }
        }

        /// <summary>
        /// The table and its date index are created together, and only when the table is missing.
        /// The index name is a new GUID in "N" form, so each created index gets its own name.
        /// </summary>
        void CreateTable()
        {
            if (!db.TableExists(table))
            {
                string sql = string.Format(SqliteResources.CREATE_TABLE_GRAPH_AUDIT_LOG, table);
                db.Execute(sql);
                
                string indexName = Guid.NewGuid().ToString("N");
                sql = string.Format(SqliteResources.CREATE_INDEX_DATE, table, indexName);
                db.Execute(sql);
            }
        }
    }

}
