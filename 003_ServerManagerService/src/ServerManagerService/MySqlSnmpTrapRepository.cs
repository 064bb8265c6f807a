/*
 * Writes and reads SNMP trap entries for one host in a MySQL table named from the host and the
 * fixed log name "SNMP Traps". Callers either use StartSession and then WriteToSession, or use
 * Append. StartSession opens the connection, registers the host in the trap index, ensures the
 * table exists and begins a transaction. Append registers the host and writes, then creates the
 * table and retries when MySQL reports a missing table or column. With HashMode on, each write
 * reads the last hashed row first and afterwards records a hash for the new row through the shared
 * helpers.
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
using XPlatformShared;
using XPlatformWindowsShared.Data;

namespace ServerManagerService
{
    public class MySqlSnmpTrapRepository : BaseMySqlLogRepository<SnmpTrapEntry>, IRepositorySnmpTrap
    {
        /// <summary>
        /// Deletes by the escaped host, matching the index row that AddHostToIndex inserts.
        /// </summary>
        protected override string DeleteIndexSql => string.Format(MySqlResources.DELETE_SNMP_TRAP_INDEX, db.EscapeString(Host));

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

        public MySqlSnmpTrapRepository(string host, MySqlDataProviderModel model, IBaseLogger logger, CancellationToken cancellationToken)
             : base(model, logger, cancellationToken)
        {
            Initialize(host);
        }

        public MySqlSnmpTrapRepository(string host, MySqlDataProviderModel model, string auxilary, IBaseLogger logger, CancellationToken cancellationToken)
             : base(model, auxilary, logger, cancellationToken)
        {
            Initialize(host);
        }

        /// <summary>
        /// For example, host sw1 gives the table sw1_SNMP Traps before escaping.
        /// </summary>
        private void Initialize(string host)
        {
            Host = host;
            LogName = "SNMP Traps";

            table = db.EscapeTableName($"{host}_{LogName}");
        }

        #region IRepositorySiemFilter

        /// <summary>
        /// Prefixes the host with the Id of model.Parent; parent 3 and host sw1 give 3\sw1.
        /// </summary>
        public string RepositoryHost => $"{model.Parent.Id}\\{Host}";

        #endregion IRepositorySiemFilter

        #region IRepositoryLog

        public string FullName => $"{Host}\\{LogName}";

        /// <summary>
        /// The connection is opened before the index and table checks that use it, and the
        /// transaction is begun only after the table is ensured.
        /// </summary>
        public void StartSession()
        {
            Open();

            AddHostToIndex();
            CreateTable();

            db.BeginTransaction();
        }

        /// <summary>
        /// Every write path goes through here, so HashMode alone decides whether hashing happens.
        /// </summary>
        public void WriteToSession(SnmpTrapEntry e)
        {
            if (model.HashMode)
                WriteWithHash(e);
            else
                Write(e);
        }

        /// <summary>
        /// TrapOid and Oid are passed through FormatString with 256 and Value with 8000, and the
        /// data type is stored as its int value. The returned identity becomes e.Id, which the hash
        /// step reads.
        /// </summary>
        private void Write(SnmpTrapEntry e)
        {
            string sql = string.Format(MySqlResources.INSERT_SNMP_TRAP_ENTRY, table, db.EscapeString(e.Host), db.FormatString(e.TrapOid, 256), db.FormatString(e.Oid, 256), (int)e.DataType, db.FormatString(e.Value, 8000), MySqlBase.Format(e.DateTime));

            e.Id = db.ExecuteQueryIdentity(sql);
        }

        /// <summary>
        /// cryptoIndex and verifyHashIndex start at 0 and 2 and may be changed through ref by
        /// VerifyLastRecordWithHash. The last hashed row is read before the insert so that it is
        /// the row preceding the new one.
        /// </summary>
        private void WriteWithHash(SnmpTrapEntry e)
        {
            int cryptoIndex = 0;
            int verifyHashIndex = 2;

            DataRow lastEntryRow = ClsMiscellaneous.MySqlGetLastRowWithHashEvaluation(db, MySqlResources.QUERY_LASTROW_WITH_HASH, table);

            bool evaluateLastEntry = ClsMiscellaneous.VerifyLastRecordWithHash(lastEntryRow, ColumnModels, ref cryptoIndex,
                ref verifyHashIndex);

            Write(e);

            // The hash is written only when the last-row check returned true, and it needs e.Id,
            // so it must follow Write.
            if (evaluateLastEntry)
                ClsMiscellaneous.MySqlWriteHash(db, table, MySqlResources.QUERY_ENTRY_BY_ID, MySqlResources.UPDATE_HASH_P, MySqlResources.UPDATE_HASH_F, e.Id, lastEntryRow,
                    cryptoIndex, verifyHashIndex, ColumnModels);
        }

        /// <summary>
        /// Returns true only when this call inserted the host into the index.
        /// </summary>
        public bool Append(SnmpTrapEntry e)
        {
            bool addedHostToIndex = AddHostToIndex();

            try
            {
                WriteToSession(e);
            }
            catch (MySqlException ex)
            {
                // Only an unknown column or a missing table leads to CreateTable and a single
                // retry; any other MySQL error, or a failure on the retry, propagates.
                if (ex.Number == (int)MySqlErrorCode.BadFieldError    // Unknown column in field list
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

        public bool Append(List<SnmpTrapEntry> entries)
        {
            bool addedHostToIndex = AddHostToIndex();
            // Counts entries that succeeded; for example, with five entries and the third failing,
            // written is 2 and the retry covers indexes 2 to 4.
            int written = 0;

            try
            {
                foreach (SnmpTrapEntry entry in entries)
                {
                    WriteToSession(entry);
                    written++;
                }
            }
            catch (MySqlException ex)
            {
                if (ex.Number == (int)MySqlErrorCode.BadFieldError    // Unknown column in field list
                    || ex.Number == (int)MySqlErrorCode.NoSuchTable // Table does not exist
                )
                {
                    CreateTable();

                    // The retry resumes at the entry that failed, so entries written before the
                    // failure are not written again.
                    for (int i = written; i < entries.Count; i++)
                        WriteToSession(entries[i]);
                }
                else
                    throw;
            }

            return addedHostToIndex;
        }

        #endregion IRepositoryLog

        /// <summary>
        /// Picks the SnmpTrapEntry overload by whether auxiliary is set, passing the SNMP trap
        /// server model in both cases.
        /// </summary>
        protected override SnmpTrapEntry CreateInstance(DbDataReader dr)
        {
            return auxiliary == null
                ? new SnmpTrapEntry(dr, SnmpTrapServerObject.Instance.Model)
                : new SnmpTrapEntry(auxiliary, dr, SnmpTrapServerObject.Instance.Model);
        }

        protected override SnmpTrapEntry CreateInstance(DataRow dr)
        {
            return auxiliary == null
                ? new SnmpTrapEntry(dr, SnmpTrapServerObject.Instance.Model)
                : new SnmpTrapEntry(auxiliary, dr, SnmpTrapServerObject.Instance.Model);
        }

        /// <summary>
        /// The existence query's result is compared with 0; at 0 the host is inserted and true is
        /// returned, otherwise nothing is written.
        /// </summary>
        private bool AddHostToIndex()
        {
            string sql = string.Format(MySqlResources.QUERY_SNMP_TRAP_INDEX_EXISTS, db.EscapeString(Host));

            int i = db.ExecuteQueryIdentity(sql);

            if (i == 0)
            {
                sql = string.Format(MySqlResources.INSERT_SNMP_TRAP_INDEX, db.EscapeString(Host));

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

                string sql = string.Format(MySqlResources.CREATE_TABLE_SNMP_TRAPS, table, concat);

                db.Execute(sql);

                sql = string.Format(MySqlResources.CREATE_INDEX_DATE, table, concat);

                db.Execute(sql);
            }

            // Runs even when the table already existed, so the hash-column check also covers
            // tables created earlier.
            if (model.HashMode)
                ClsMiscellaneous.MySqlVerifyExistenceHashColumns(db, MySqlResources.QUERY_COLUMN, MySqlResources.ALTER_TABLE_ADD_COLUMN_HASH, table, Log);
        }
    }
}
