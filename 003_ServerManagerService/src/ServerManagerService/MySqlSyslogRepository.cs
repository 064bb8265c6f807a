/*
 * Writes and reads syslog entries for one host in a MySQL table named from the host and the fixed
 * log name "Syslog". Writes go through StartSession followed by WriteToSession, or through Append
 * and AppendAsync, which register the host in the syslog index and create the table and retry on a
 * missing table or column. Write also stores any extra per-entry columns and adds missing ones
 * before a retry. With HashMode on, each write is preceded by reading the last hashed row and
 * followed by writing the new row's hash. Reads rebuild entries together with their extra columns,
 * and two methods return facility and priority counts for the table.
 */
using MySql.Data.MySqlClient;
using ServerManagerLibrary;
using ServerManagerService.Hash;
using ServerManagerService.LogRepository.MySql;
using ServerManagerWindowsLibrary.LogRepository;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Threading;
using System.Threading.Tasks;
using XPlatformShared;
using XPlatformWindowsShared.Data;

namespace ServerManagerService
{
    public class MySqlSyslogRepository : BaseMySqlLogRepository<SyslogEntry>, IRepositorySyslog
    {
        /// <summary>
        /// Deletes by the escaped host, the same key AddHostToIndex inserts.
        /// </summary>
        protected override string DeleteIndexSql => string.Format(MySqlResources.DELETE_SYSLOG_INDEX, db.EscapeString(Host));

        protected override string QueryEntriesRangeSql
        {
            get { return MySqlResources.QUERY_ENTRIES_RANGE; }
        }

        protected override string QueryEntriesDateRangeSql
        {
            get { return MySqlResources.QUERY_ENTRIES_DATE_RANGE; }
        }

        protected override string QueryGetStartPositionSql
        {
            get { return MySqlResources.QUERY_START_POSITION; }
        }

        public MySqlSyslogRepository(string host, MySqlDataProviderModel model, IBaseLogger logger, CancellationToken cancellationToken)
             : base(model, logger, cancellationToken)
        {
            Initialize(host);
        }

        public MySqlSyslogRepository(string host, MySqlDataProviderModel model, string auxilary, IBaseLogger logger, CancellationToken cancellationToken)
             : base(model, auxilary, logger, cancellationToken)
        {
            Initialize(host);
        }

        /// <summary>
        /// For example, host sw1 gives the table sw1_Syslog before escaping.
        /// </summary>
        private void Initialize(string host)
        {
            Host = host;
            LogName = "Syslog";

            table = db.EscapeTableName($"{host}_{LogName}");
        }

        #region IRepositorySiemFilter

        /// <summary>
        /// Prefixes the host with the Id of model.Parent; parent 3 and host sw1 give 3\sw1.
        /// </summary>
        public string RepositoryHost => $"{model.Parent.Id}\\{Host}";

        #endregion IRepositorySiemFilter

        #region IRepositoryLog

        /// <summary>
        /// Always uses the literal Syslog, which is the value Initialize assigns to LogName.
        /// </summary>
        public string FullName => $"{Host}\\Syslog";

        /// <summary>
        /// The connection is opened before the index and table steps that use it; the transaction
        /// begins only after the table is ensured.
        /// </summary>
        public void StartSession()
        {
            Open();

            AddHostToIndex();
            CreateTable();

            db.BeginTransaction();
        }

        /// <summary>
        /// HashMode alone decides whether a write also maintains the hash.
        /// </summary>
        public void WriteToSession(SyslogEntry e)
        {
            if (model.HashMode)
                WriteWithHash(e);
            else
                Write(e);
        }

        /// <summary>
        /// Extra column names and values come from the entry and are placed after the fixed fields.
        /// Priority and facility are stored as bytes, and Message is passed through FormatString
        /// with 8000.
        /// </summary>
        private void Write(SyslogEntry e)
        {
            string columnNames = ConvertColumnNamesToInsert(e);
            string columnData = ConvertColumnValuesToInsert(e);

            string sql = string.Format(MySqlResources.INSERT_SYSLOG_ENTRY, table, db.EscapeString(e.Host), (byte)e.Priority, (byte)e.Facility, db.FormatString(e.Message, 8000), MySqlBase.Format(e.DateTime), columnNames, columnData);
            try
            {
                e.Id = db.ExecuteQueryIdentity(sql);
            }
            catch (MySqlException ex)
            {
                // Entries without extra columns rethrow at once, because adding columns can't help
                // them.
                if (e.ColumnValueModels == null || e.ColumnValueModels.Count == 0)
                    throw;

                // An unknown column is handled by adding the missing columns and running the same
                // statement again; a second failure propagates.
                if (ex.Number == (int)MySqlErrorCode.BadFieldError)  // Unknown column in field list
                {
                    AddColumns();

                    e.Id = db.ExecuteQueryIdentity(sql);
                }
                else
                    throw;
            }
        }

        /// <summary>
        /// cryptoIndex and verifyHashIndex start at 0 and 2 and may be changed through ref. The
        /// last hashed row is read before the insert so that it precedes the new row.
        /// </summary>
        private void WriteWithHash(SyslogEntry e)
        {
            int cryptoIndex = 0;
            int verifyHashIndex = 2;

            DataRow lastEntryRow = ClsMiscellaneous.MySqlGetLastRowWithHashEvaluation(db, MySqlResources.QUERY_LASTROW_WITH_HASH, table);

            bool evaluateLastEntry = ClsMiscellaneous.VerifyLastRecordWithHash(lastEntryRow, ColumnModels, ref cryptoIndex,
                ref verifyHashIndex);

            Write(e);

            // Runs only when the last-row check returned true, and it uses the e.Id that Write
            // just set.
            if (evaluateLastEntry)
                ClsMiscellaneous.MySqlWriteHash(db, table, MySqlResources.QUERY_ENTRY_BY_ID, MySqlResources.UPDATE_HASH_P, MySqlResources.UPDATE_HASH_F, e.Id, lastEntryRow,
                    cryptoIndex, verifyHashIndex, ColumnModels);
        }

        /// <summary>
        /// Returns true only when this call added the host to the index; an unknown column or
        /// missing table triggers CreateTable and one retry.
        /// </summary>
        public bool Append(SyslogEntry e)
        {
            bool addedHostToIndex = AddHostToIndex();

            try
            {
                WriteToSession(e);
            }
            catch (MySqlException ex)
            {
                if (ex.Number == (int)MySqlErrorCode.BadFieldError   // Unknown column in field list
                    || ex.Number == (int)MySqlErrorCode.NoSuchTable // Table does not exist
                )
                {
                    CreateTable();

                    WriteToSession(e);
                }
                else
                    throw;
            }

            return addedHostToIndex;
        }

        /// <summary>
        /// Every write runs synchronously, and the only await is on an already completed task, so
        /// the returned task has finished by the time the method returns.
        /// </summary>
        public async Task<bool> AppendAsync(List<SyslogEntry> entries)
        {
            bool addedHostToIndex = AddHostToIndex();
            // Counts successful writes; for example, if the fourth of six entries fails, written
            // is 3 and the retry covers indexes 3 to 5.
            int written = 0;

            try
            {
                foreach (SyslogEntry entry in entries)
                {
                    WriteToSession(entry);
                    written++;
                }
            }
            catch (MySqlException ex)
            {
                if (ex.Number == (int)MySqlErrorCode.BadFieldError   // Unknown column in field list
                    || ex.Number == (int)MySqlErrorCode.NoSuchTable // Table does not exist
                )
                {
                    CreateTable();

                    // The retry resumes at the entry that failed, so rows written before the
                    // failure are not written again.
                    for (int i = written; i < entries.Count; i++)
                        WriteToSession(entries[i]);
                }
                else
                    throw;
            }

            await Task.CompletedTask;

            return addedHostToIndex;
        }

        #endregion IRepositoryLog

        protected override SyslogEntry CreateInstance(DbDataReader dr)
        {
            SyslogEntry entry;

            if (auxiliary == null)
                entry = new SyslogEntry(dr, SyslogServerObject.Instance.Model);
            else
                entry = new SyslogEntry(auxiliary, dr, SyslogServerObject.Instance.Model);

            // When column models exist, each one reads its value from the row, so entries include
            // the extra columns that Write stored.
            if (ColumnModels != null && ColumnModels.Count > 0)
            {
                foreach (ColumnModel model in ColumnModels.Items)
                    entry.AddColumn(model, dr);
            }

            return entry;
        }

        protected override SyslogEntry CreateInstance(DataRow dr)
        {
            SyslogEntry entry;

            if (auxiliary == null)
                entry = new SyslogEntry(dr, SyslogServerObject.Instance.Model);
            else
                entry = new SyslogEntry(auxiliary, dr, SyslogServerObject.Instance.Model);

            if (ColumnModels != null && ColumnModels.Count > 0)
            {
                foreach (ColumnModel model in ColumnModels.Items)
                    entry.AddColumn(model, dr);
            }

            return entry;
        }

        /// <summary>
        /// Runs the facility count query on this host's table and wraps the resulting DataTable.
        /// </summary>
        public SyslogFacilitySummary GetFacilitySummary()
        {
            string sql = string.Format(MySqlResources.QUERY_SYSLOG_FACILITY_COUNT, table);

            DataTable dt = db.ExecuteQuery(sql);

            return new SyslogFacilitySummary(dt);
        }

        /// <summary>
        /// Runs the priority count query on this host's table and wraps the resulting DataTable.
        /// </summary>
        public SyslogPrioritySummary GetPrioritySummary()
        {
            string sql = string.Format(MySqlResources.QUERY_SYSLOG_PRIORITY_COUNT, table);

            DataTable dt = db.ExecuteQuery(sql);

            return new SyslogPrioritySummary(dt);
        }

        /// <summary>
        /// An existence result of 0 means the host isn't indexed yet: the host is inserted and true
        /// is returned. Any other value writes nothing.
        /// </summary>
        private bool AddHostToIndex()
        {
            string sql = string.Format(MySqlResources.QUERY_SYSLOG_INDEX_EXISTS, db.EscapeString(Host));

            int i = db.ExecuteQueryIdentity(sql);

            if (i == 0)
            {
                sql = string.Format(MySqlResources.INSERT_SYSLOG_INDEX, db.EscapeString(Host));

                db.Execute(sql);
            }

            return i == 0;
        }

        /// <summary>
        /// Creates the table only if it is missing; one new GUID string goes into both the
        /// create-table and the date-index statements.
        /// </summary>
        private void CreateTable()
        {
            if (!db.TableExists(table))
            {
                string concat = System.Guid.NewGuid().ToString();

                string sql = string.Format(MySqlResources.CREATE_TABLE_SYSLOG, table, concat);

                db.Execute(sql);

                sql = string.Format(MySqlResources.CREATE_INDEX_DATE, table, concat);

                db.Execute(sql);
            }

            // Runs even when the table already existed, so older tables also get the hash-column
            // check.
            if (model.HashMode)
                ClsMiscellaneous.MySqlVerifyExistenceHashColumns(db, MySqlResources.QUERY_COLUMN, MySqlResources.ALTER_TABLE_ADD_COLUMN_HASH, table, Log);
        }
    }
}
