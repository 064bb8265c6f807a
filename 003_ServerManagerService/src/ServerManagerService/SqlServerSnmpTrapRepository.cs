namespace ServerManagerService
{
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Data.Common;
    using System.Data.SqlClient;
    using System.Threading;
    using ServerManagerLibrary;
    using ServerManagerService.Hash;
    using ServerManagerService.LogRepository.SqlServer;
    using ServerManagerWindowsLibrary.LogRepository;
    using XPlatformShared;
    using XPlatformWindowsShared.Data;

    /// <summary>
    /// Implementación del repositorio SqlServer para logs de SNMP Traps
    /// </summary>
    public class SqlServerSnmpTrapRepository : BaseSqlServerLogRepository<SnmpTrapEntry>, IRepositorySnmpTrap
    {
        /// <summary>
        /// Gets SQL statement to delete a log from index
        /// </summary>
        protected override string DeleteIndexSql
        {
            get
            {
                // Host and LogName are escaped before being formatted into the statement.
                return string.Format(SqlServerResources.DELETE_SNMP_TRAP_INDEX, this.db.EscapeString(this.Host), this.db.EscapeString(this.LogName));
            }
        }

        /// <summary>
        /// Gets query entries range
        /// </summary>
        protected override string QueryEntriesRangeSql
        {
            get
            {
                return SqlServerResources.QUERY_ENTRIES_RANGE;
            }
        }

        /// <summary>
        /// Gets query entries range
        /// </summary>
        protected override string QueryEntriesDateRangeSql
        {
            get
            {
                return SqlServerResources.QUERY_ENTRIES_DATE_RANGE;
            }
        }

        /// <summary>
        /// Gets query start position
        /// </summary>
        protected override string QueryGetStartPositionSql
        {
            get
            {
                return SqlServerResources.QUERY_START_POSITION;
            }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="SqlServerSnmpTrapRepository"/> class
        /// </summary>
        /// <param name="host">Host of the repository</param>
        /// <param name="model">Data provider model</param>
        /// <param name="logger">Logger to use</param>
        /// <param name="cancellationToken">Cancellation Token</param>
        public SqlServerSnmpTrapRepository(string host, SqlServerDataProviderModel model, IBaseLogger logger, CancellationToken cancellationToken)
            : base(model, logger, cancellationToken)
        {
            // Both constructors share Initialize so host, log name and table are set the same way.
            this.Initialize(host);
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="SqlServerSnmpTrapRepository"/> class
        /// </summary>
        /// <param name="host">Host of the repository</param>
        /// <param name="model">Data provider model</param>
        /// <param name="auxilary">Some data that can be usefull for the repository like Channel</param>
        /// <param name="logger">Logger to use</param>
        /// <param name="cancellationToken">Cancellation Token</param>
        public SqlServerSnmpTrapRepository(string host, SqlServerDataProviderModel model, string auxilary, IBaseLogger logger, CancellationToken cancellationToken)
            : base(model, auxilary, logger, cancellationToken)
        {
            this.Initialize(host);
        }

        /// <summary>
        /// Sets host, log name and table name
        /// </summary>
        /// <param name="host">Host of the repository</param>
        private void Initialize(string host)
        {
            this.Host = host;
            this.LogName = "SNMP Traps";
            // The log name is fixed, so each host has exactly one trap table, named "{host}_SNMP
            // Traps" before escaping.
            this.table = this.db.EscapeTableName(host + "_" + this.LogName);
        }

        /// <summary>
        /// Gets host of the repository
        /// </summary>
        public string RepositoryHost
        {
            get
            {
                // Prefixes the host with the parent id, e.g. parent 3 and host "srv1" give
                // "3\srv1".
                return string.Format("{0}\\{1}", this.model.Parent.Id, this.Host);
            }
        }

        /// <summary>
        /// Gets full name
        /// </summary>
        public string FullName
        {
            get
            {
                return this.Host + "\\" + this.LogName;
            }
        }

        /// <summary>
        /// Starts a session
        /// </summary>
        public void StartSession()
        {
            // Order matters: the host is indexed and the table created before the transaction
            // opens, so the DDL does not run inside it.
            this.Open();
            this.AddHostToIndex();
            this.CreateTable();
            this.db.BeginTransaction();
        }

        /// <summary>
        /// Writes to session
        /// </summary>
        /// <param name="e">Entry to write</param>
        public void WriteToSession(SnmpTrapEntry e)
        {
            // In hash mode every write goes through WriteWithHash so the chain stays unbroken.
            if (this.model.HashMode)
            {
                this.WriteWithHash(e);
                return;
            }

            this.Write(e);
        }

        private void Write(SnmpTrapEntry e)
        {
            // TrapOid and Oid are limited to 256 characters and Value to 8000 by FormatString; the
            // generated identity is stored back on the entry.
            string query = string.Format(
                SqlServerResources.INSERT_SNMP_TRAP_ENTRY,
                this.table,
                this.db.EscapeString(e.Host),
                this.db.FormatString(e.TrapOid, 256),
                this.db.FormatString(e.Oid, 256),
                (int)e.DataType,
                this.db.FormatString(e.Value, 8000),
                SqlServerBase.Format(e.DateTime));
            e.Id = this.db.ExecuteQueryIdentity(query);
        }

        private void WriteWithHash(SnmpTrapEntry e)
        {
            // columnCount starts at 2; VerifyLastRecordWithHash may change it together with
            // idLastRowHash from the last hashed row.
            int idLastRowHash = 0, columnCount = 2;
            // The last hashed row is read before the insert; reading it afterwards would return
            // the new, still unhashed row.
            var dr = ClsMiscellaneous.SqlServerGetLastRowWithHashEvaluation(
                this.db,
                SqlServerResources.QUERY_LASTROW_WITH_HASH,
                this.table);

            bool calcHash = ClsMiscellaneous.VerifyLastRecordWithHash(
                dr,
                this.ColumnModels,
                ref idLastRowHash,
                ref columnCount);

            // The entry must be inserted first so e.Id exists for the hash update.
            this.Write(e);

            // If the last row check fails, the new row is written with no hash.
            if (calcHash)
            {
                ClsMiscellaneous.SqlServerWriteHash(
                    this.db,
                    this.table,
                    SqlServerResources.QUERY_ENTRY_BY_ID,
                    SqlServerResources.UPDATE_HASH_P,
                    SqlServerResources.UPDATE_HASH_F,
                    e.Id,
                    dr,
                    idLastRowHash,
                    columnCount,
                    this.ColumnModels);
            }
        }

        /// <summary>
        /// Writes a log entry to repository
        /// </summary>
        /// <param name="e">Log entry</param>
        /// <returns>True if a new index was created</returns>
        public bool Append(SnmpTrapEntry e)
        {
            // The index is updated first so it already exists when the table has to be created in
            // the catch block below.
            var res = this.AddHostToIndex();

            try
            {
                this.WriteToSession(e);
            }
            catch (SqlException ex)
            {
                // Errors 207 and 208 mean the table or its columns are missing; it is created or
                // extended once and the write retried. A second failure propagates.
                switch (ex.Number)
                {
                    case 207: // Invalid column name
                    case 208: // Invalid object name
                        this.CreateTable();
                        this.WriteToSession(e);
                        break;
                    default:
                        throw;
                }
            }

            return res;
        }

        /// <summary>
        /// Writes entries in a table
        /// </summary>
        /// <param name="entries">Entries to write</param>
        /// <returns>True if a new index was created</returns>
        public bool Append(List<SnmpTrapEntry> entries)
        {
            var res = this.AddHostToIndex();
            var written = 0;

            try
            {
                // A failure partway through resumes at the failed entry after CreateTable, so
                // entries written before the error are not written twice.
                foreach (var e in entries)
                {
                    this.WriteToSession(e);
                    written++;
                }
            }
            catch (SqlException ex)
            {
                switch (ex.Number)
                {
                    case 207: // Invalid column name
                    case 208: // Invalid object name
                        this.CreateTable();
                        for (var i = written; i < entries.Count; i++)
                        {
                            this.WriteToSession(entries[i]);
                        }

                        break;
                    default:
                        throw;
                }
            }

            return res;
        }

        /// <summary>
        /// Create a log entry instance from the datareader
        /// </summary>
        /// <param name="dr">Datarow</param>
        /// <returns>Instance of log entry</returns>
        protected override SnmpTrapEntry CreateInstance(DbDataReader dr)
        {
            if (this.auxiliary == null)
            {
                // Entries take the model from the shared SnmpTrapServerObject instance, which must
                // be set up before reading.
                return new SnmpTrapEntry(dr, SnmpTrapServerObject.Instance.Model);
            }

            return new SnmpTrapEntry(this.auxiliary, dr, SnmpTrapServerObject.Instance.Model);
        }

        /// <summary>
        /// Create a log entry instance from the datarow
        /// </summary>
        /// <param name="dr">Datarow</param>
        /// <returns>Instance of log entry</returns>
        protected override SnmpTrapEntry CreateInstance(DataRow dr)
        {
            if (this.auxiliary == null)
            {
                return new SnmpTrapEntry(dr, SnmpTrapServerObject.Instance.Model);
            }

            return new SnmpTrapEntry(this.auxiliary, dr, SnmpTrapServerObject.Instance.Model);
        }

        private bool AddHostToIndex()
        {
            string query = string.Format(SqlServerResources.QUERY_SNMP_TRAP_INDEX_EXISTS, this.db.EscapeString(this.Host));
            var id = this.db.ExecuteQueryIdentity(query);
            // An id of 0 means the host has no index row yet.
            if (id == 0)
            {
                query = string.Format(SqlServerResources.INSERT_SNMP_TRAP_INDEX, this.db.EscapeString(this.Host));
                this.db.Execute(query);
            }

            // True only when this call added the host to the index.
            return id == 0;
        }

        /// <summary>
        /// Create the table
        /// </summary>
        private void CreateTable()
        {
            if (!this.db.TableExists(this.table))
            {
                // A new GUID gives the identity constraint a unique name; the date index uses the
                // same name.
                string identityName = Guid.NewGuid().ToString();
                string query = string.Format(
                    this.model.Unicode ? SqlServerResources.CREATE_TABLE_SNMP_TRAP_UNICODE : SqlServerResources.CREATE_TABLE_SNMP_TRAP,
                    this.table,
                    identityName);
                this.db.Execute(query);
                query = string.Format(SqlServerResources.CREATE_INDEX_DATE, this.table, identityName);
                this.db.Execute(query);
            }

            // Runs even when the table already existed, so older tables gain the hash columns once
            // hash mode is turned on.
            if (this.model.HashMode)
            {
                ClsMiscellaneous.SqlServerVerifyExistenceHashColumns(
                    this.db,
                    SqlServerResources.ALTER_TABLE_ADD_COLUMN_HASH,
                    this.table,
                    this.Log);
            }
        }
    }
}
