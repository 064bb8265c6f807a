/*
 * Stores and reads Graph audit log entries in a MySQL table named "<client id>_<log>", using the
 * same session and write pattern as the event log repository. StartSession opens the connection,
 * indexes the client and log pair, creates the table and begins a transaction. WriteToSession then
 * inserts each entry, adding hash values in hash mode. When reading, the log type derived from the
 * log name is passed to each entry it builds and to LoadMetaDataIntoColumnValues.
 */
using EvriVio;
using MySql.Data.MySqlClient;
using ServerManagerLibrary;
using ServerManagerService.Hash;
using ServerManagerService.LogRepository.MySql;
using ServerManagerWindowsLibrary.LogRepository;
using System;
using System.Data;
using System.Data.Common;
using System.Threading;
using XPlatformShared;
using XPlatformWindowsShared.Data;

namespace ServerManagerService
{
    public class MySqlGraphAuditLogRepository : BaseMySqlLogRepository<GraphAuditLogEntry>, IRepositoryGraphAuditLog
    {
        /// <summary>
        /// Set once in Initialize from LogName and used by both CreateInstance overloads.
        /// </summary>
        private GraphAuditLogTypes type;

        protected override string DeleteIndexSql
        {
            get { return string.Format(MySqlResources.DELETE_GRAPH_AUDIT_LOG_INDEX, EscapeValue(Host), EscapeValue(LogName)); }
        }

        /// <summary>
        /// These overrides supply the plain templates rather than the _DESC_ASC ones, although
        /// IsAscending below reports false.
        /// </summary>
        protected override string QueryEntriesRangeSql { get { return MySqlResources.QUERY_ENTRIES_RANGE; } }

        protected override string QueryEntriesDateRangeSql { get { return MySqlResources.QUERY_ENTRIES_DATE_RANGE; } }

        protected override string QueryGetStartPositionSql { get { return MySqlResources.QUERY_START_POSITION; } }

        public MySqlGraphAuditLogRepository(string clientId, string log, MySqlDataProviderModel model, ISenderLogger logger, CancellationToken cancellationToken)
            : base(model, logger, cancellationToken)
        {
            Initialize(clientId, log);
        }

        public MySqlGraphAuditLogRepository(string clientId, string log, MySqlDataProviderModel model, string auxilary, ISenderLogger logger, CancellationToken cancellationToken)
            : base(model, auxilary, logger, cancellationToken)
        {
            Initialize(clientId, log);
        }

        private void Initialize(string clientId, string log)
        {
            Host = clientId;
            this.LogName = log;
            // Unlike the event log table, no "_evt_" appears in the name: client "c1" and log "L"
            // give "c1_L" before escaping.
            table = db.EscapeTableName($"{Host}_{LogName}");

            type = GraphAuditLogTypeHelper.Get(LogName);
        }

        public string RepositoryHost { get { return $"{model.Parent.Id}\\{Host}"; } }

        public string FullName { get { return Host + "\\" + LogName; } }

        public bool IsAscending { get { return false; } }

        /// <summary>
        /// Follows the same order as the event log repository: the connection opens before the
        /// queries run, and the transaction begins after the schema steps.
        /// </summary>
        public void StartSession()
        {
            this.Open();
            this.AddLogToIndex();
            this.CreateTable();

            db.BeginTransaction();
        }

        public void WriteToSession(GraphAuditLogEntry e)
        {
            if (model.HashMode)
                this.WriteWithHash(e); 
            else
                this.Write(e);
        }

        private void Write(GraphAuditLogEntry e)
        {
            string columnNames = ConvertColumnNamesToInsert(e);
            string columnValues = ConvertColumnValuesToInsert(e);


            // FormatString limits Status and CorrelationId to 255 characters, while MetaData and
            // Json are passed with an int.MaxValue limit.
            String sqlInsert = String.Format(MySqlResources.INSERT_GRAPH_AUDIT_LOG_ENTRY, new Object[] {
                table,
                db.FormatString(e.Status, 255),
                db.FormatString(e.CorrelationId, 255),
                db.FormatString(e.MetaData, int.MaxValue),
                db.FormatString(e.Json, int.MaxValue),
                MySqlBase.Format(e.DateTime),
                columnNames,
                columnValues,
            });

            try
            {
                e.Id = db.ExecuteQueryIdentity(sqlInsert);
            }
            catch (MySqlException ex)
            {
                // Entries with no extra column values rethrow every MySQL error.
                if (e.ColumnValueModels == null || e.ColumnValueModels.Count == 0)
                    throw;

                if (ex.Number == (int)MySqlErrorCode.BadFieldError) // Unknown column in 'field list'
                {
                    // Adds the missing extra columns and retries the same statement once.
                    AddColumns();
                    e.Id = db.ExecuteQueryIdentity(sqlInsert);
                    return; // exit point
                }

                throw;
            }
        }

        private void WriteWithHash(GraphAuditLogEntry e)
        {
            int counter = 0;
            int algorithm = 2;

            // Reads the last row before the insert, so the hash step sees the predecessor of the
            // new row and uses the new e.Id afterwards.
            DataRow dr = ClsMiscellaneous.MySqlGetLastRowWithHashEvaluation(db, MySqlResources.QUERY_LASTROW_WITH_HASH, table);

            bool withHash = ClsMiscellaneous.VerifyLastRecordWithHash(dr, ColumnModels, ref counter, ref algorithm);

            this.Write(e);

            if (withHash)
                ClsMiscellaneous.MySqlWriteHash(db, table, MySqlResources.QUERY_ENTRY_BY_ID, MySqlResources.UPDATE_HASH_P, MySqlResources.UPDATE_HASH_F, e.Id, dr, counter, algorithm, ColumnModels);
        }

        protected override GraphAuditLogEntry CreateInstance(DbDataReader dr)
        {
            GraphAuditLogEntry e;
            if (auxiliary == null)
            {
                e = new GraphAuditLogEntry(this.type, dr);
            }
            else
            {
                e = new GraphAuditLogEntry(auxiliary, this.type, dr);
            }

            if (ColumnModels != null && ColumnModels.Count > 0)
            {
                foreach (ColumnModel cm in ColumnModels.Items)
                {
                    e.AddColumn(cm, dr);
                }
            }

            // Metadata is loaded after the extra columns have been added from the row.
            e.LoadMetaDataIntoColumnValues(this.type);

            return e;
        }

        protected override GraphAuditLogEntry CreateInstance(DataRow dr)
        {
            GraphAuditLogEntry e;
            if (auxiliary == null)
            {
                e = new GraphAuditLogEntry(this.type, dr);
            }
            else
            {
                e = new GraphAuditLogEntry(auxiliary, this.type, dr);
            }

            if (ColumnModels != null && ColumnModels.Count > 0)
            {
                foreach (ColumnModel cm in ColumnModels.Items)
                {
                    e.AddColumn(cm, dr);
                }
            }

            // Loads metadata in the same step order as the reader overload.
            e.LoadMetaDataIntoColumnValues(this.type);

            return e;
        }

        /**
         * 
         * Private
         * 
         * 
         * */
        private void AddLogToIndex()
        {
            string query = String.Format(MySqlResources.QUERY_GRAPH_AUDIT_LOG_INDEX_EXISTS, EscapeValue(Host), EscapeValue(LogName));
            // The index row is inserted only when the existence query returns 0.
            if (db.ExecuteQueryIdentity(query) == 0)
            {
                query = String.Format(MySqlResources.INSERT_GRAPH_AUDIT_LOG_INDEX, EscapeValue(Host), EscapeValue(LogName));
                db.Execute(query);
            }
        }

        private static string EscapeValue(string value)
        {
            return value == null ? null : MySqlHelper.EscapeString(value);
        }

        private void CreateTable()
        {
            if (!db.TableExists(table))
            {
                // Uses a fresh GUID as the primary key name for both the table and its date index;
                // hash columns are then checked on every call in hash mode.
                String pkName = Guid.NewGuid().ToString();
                var sql = String.Format(MySqlResources.CREATE_TABLE_GRAPH_AUDIT_LOG, table, pkName);
                db.Execute(sql);

                sql = String.Format(MySqlResources.CREATE_INDEX_DATE, table, pkName);
                db.Execute(sql);
            }

            if (model.HashMode)
            {
                ClsMiscellaneous.MySqlVerifyExistenceHashColumns(db, MySqlResources.QUERY_COLUMN, MySqlResources.ALTER_TABLE_ADD_COLUMN_HASH, table, Log);
            }
        }
    }
}
