namespace ServerManagerService
{
    using System;
    using System.Data;
    using System.Data.Common;
    using System.Threading;
    using ServerManagerLibrary;
    using ServerManagerService.Hash;
    using ServerManagerService.LogRepository.SqlServer;
    using ServerManagerWindowsLibrary.LogRepository;
    using XPlatformShared;
    using XPlatformWindowsShared.Data;

    /// <summary>Implementación del repositorio SqlServer para logs de Hash Check</summary>
    public class SqlServerHashCheckRepository : BaseSqlServerLogRepository<HashCheckEntry>, IRepositoryHashCheck
    {
        private readonly HostLog hostLog;
        private SqlServerBase dbCheck;

        /// <summary> Gets the full name of this log (Ex: system)</summary>
        public string FullName
        {
            get;
            private set;
        }

        /// <summary>Type of the log</summary>
        public LogTypes LogType
        {
            get;
            set;
        }

        /// <summary>
        /// Gets SQL query to delete from index
        /// </summary>
        protected override string DeleteIndexSql
        {
            get
            {
                throw new NotSupportedException();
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
        /// Initializes a new instance of the <see cref="SqlServerHashCheckRepository"/> class
        /// </summary>
        /// <param name="host">Host of the repository</param>
        /// <param name="fullName">Full name (SourceName)</param>
        /// <param name="logType">Log type</param>
        /// <param name="model">Data provider model</param>
        /// <param name="logger">Logger to use</param>
        /// <param name="cancellationToken">Cancellation Token</param>
        public SqlServerHashCheckRepository(string host, string fullName, LogTypes logType, SqlServerDataProviderModel model, IBaseLogger logger, CancellationToken cancellationToken)
            : base(model, logger, cancellationToken)
        {
            this.Host = host;
            this.LogName = fullName;
            // hostLog is built once here and shared by every entry this repository creates, so
            // Host and LogName must be set before it.
            this.hostLog = new HostLog(host, fullName);
            this.FullName = fullName;
            this.LogType = logType;
            // LoadTableName needs Host, LogName, FullName and LogType already assigned; passing
            // false means a text-file log with no index row gets a new table name but nothing is
            // written to the index.
            this.LoadTableName(false);
            // A second connection is kept for hash verification so the per-row lookups run apart
            // from the base connection that may be streaming the reader being read.
            this.dbCheck = new SqlServerBase(
                model.Host,
                model.Database,
                model.IntegratedSecurity,
                model.UserName,
                model.Pswd,
                model.ConnectionTimeout,
                model.CommandTimeout,
                model.Encrypt,
                model.Unicode,
                model.MaxPoolSize,
                cancellationToken);
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="SqlServerHashCheckRepository"/> class
        /// </summary>
        /// <param name="host">Host of the repository</param>
        /// <param name="fullName">Full name (SourceName)</param>
        /// <param name="logType">Log type</param>
        /// <param name="model">Data provider model</param>
        /// <param name="auxilary">Some data that can be usefull for the repository like Channel</param>
        /// <param name="logger">Logger to use</param>
        /// <param name="cancellationToken">Cancellation Token</param>
        public SqlServerHashCheckRepository(string host, string fullName, LogTypes logType, SqlServerDataProviderModel model, string auxilary, IBaseLogger logger, CancellationToken cancellationToken)
            : base(model, auxilary, logger, cancellationToken)
        {
            this.Host = host;
            this.LogName = fullName;
            this.hostLog = new HostLog(host, fullName);
            this.FullName = fullName;
            this.LogType = logType;
            this.LoadTableName(false);
            this.dbCheck = new SqlServerBase(
                model.Host,
                model.Database,
                model.IntegratedSecurity,
                model.UserName,
                model.Pswd,
                model.ConnectionTimeout,
                model.CommandTimeout,
                model.Encrypt,
                model.Unicode,
                model.MaxPoolSize,
                cancellationToken);
        }

        /// <summary>
        /// Free object resources
        /// </summary>
        public override void Dispose()
        {
            // dbCheck is owned by this repository and is disposed before the base connection.
            this.dbCheck.Dispose();
            base.Dispose();
        }

        /// <summary>
        /// Starts a session
        /// </summary>
        public void StartSession()
        {
            // This repository only reads hash-check entries; session writing is not supported.
            throw new NotSupportedException();
        }

        /// <summary>
        /// Writes an entry to session
        /// </summary>
        /// <param name="e">Entry to write</param>
        public void WriteToSession(HashCheckEntry e)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Create a log entry instance from the datareader
        /// </summary>
        /// <param name="dr">Datarow</param>
        /// <returns>Instance of log entry</returns>
        protected override HashCheckEntry CreateInstance(DbDataReader dr)
        {
            // The auxiliary overload is used whenever the base was built with the auxiliary
            // constructor, so entries carry that extra data.
            var r = this.auxiliary == null ? new HashCheckEntry(this.hostLog, this.LogType, dr) : new HashCheckEntry(this.hostLog, this.LogType, this.auxiliary, dr);
            // With hash mode off, HashStatus, Database and Table are left at their defaults.
            if (this.model.HashMode)
            {
                // Each row is verified against its stored hash and its neighbours (the row by id,
                // the last row before it and the first row after it), so this costs extra queries
                // per entry read.
                r.HashStatus = ClsMiscellaneous.SqlServerVerifyHashInformationOnRow(
                    this.dbCheck,
                    this.table,
                    SqlServerResources.QUERY_ENTRY_BY_ID,
                    SqlServerResources.QUERY_LAST_ROW_ANTE,
                    SqlServerResources.QUERY_FIRST_ROW_POST,
                    r.Id,
                    this.ColumnModels);

                r.Database = this.model.Database;
                r.Table = this.table;
            }

            return r;
        }

        /// <summary>
        /// Create a log entry instance from the datarow
        /// </summary>
        /// <param name="dr">Datarow</param>
        /// <returns>Instance of log entry</returns>
        protected override HashCheckEntry CreateInstance(DataRow dr)
        {
            // Same rules as the reader overload: entries built from a DataRow get the same hash
            // verification.
            var r = this.auxiliary == null ? new HashCheckEntry(this.hostLog, this.LogType, dr) : new HashCheckEntry(this.hostLog, this.LogType, this.auxiliary, dr);
            if (this.model.HashMode)
            {
                r.HashStatus = ClsMiscellaneous.SqlServerVerifyHashInformationOnRow(
                                                this.dbCheck,
                                                this.table,
                                                SqlServerResources.QUERY_ENTRY_BY_ID,
                                                SqlServerResources.QUERY_LAST_ROW_ANTE,
                                                SqlServerResources.QUERY_FIRST_ROW_POST,
                                                r.Id,
                                                this.ColumnModels);

                r.Database = this.model.Database;
                r.Table = this.table;
            }

            return r;
        }

        /// <summary>
        /// Load table name if its applicable and cache it
        /// </summary>
        /// <param name="createIndex">If it is true this function will create the index for text files</param>
        private void LoadTableName(bool createIndex)
        {
            // Any LogType not listed leaves table unchanged.
            switch (this.LogType)
            {
                case LogTypes.Elfl:
                    // Windows and Elfl logs share the "{host}_evt_{log}" naming; Iis and Syslog
                    // use "{host}_{log}".
                    this.table = this.db.EscapeTableName(string.Format("{0}_evt_{1}", this.Host, this.LogName));
                    break;
                case LogTypes.Windows:
                    this.table = this.db.EscapeTableName(string.Format("{0}_evt_{1}", this.Host, this.LogName));
                    break;
                case LogTypes.Iis:
                    this.table = this.db.EscapeTableName(this.Host + "_" + this.LogName);
                    break;
                case LogTypes.Syslog:
                    this.table = this.db.EscapeTableName(this.Host + "_" + this.LogName);
                    break;
                case LogTypes.TextFile:
                    // Host and full name are escaped before being formatted into the index query
                    // text.
                    var hostEscaped = this.db.EscapeString(this.Host);
                    var fullNameEscaped = this.db.EscapeString(this.FullName);
                    var queryIndexTablename = string.Format(SqlServerResources.QUERY_TEXTLOG_TABLENAME, hostEscaped, fullNameEscaped);

                    // Open a connection (maybe there is a parent that is using it)
                    this.db.Open();
                    try
                    {
                        var dt = this.db.ExecuteQuery(queryIndexTablename);
                        // No index row means this text log has no known table yet.
                        if (dt.Rows.Count == 0)
                        {
                            // There is no index for this files, create it for future usage
                            if (string.IsNullOrEmpty(this.table))
                            {
                                // Generate a new table name
                                this.table = Guid.NewGuid().ToString().Replace("-", string.Empty);
                            }

                            // Create entry in index when required
                            if (createIndex)
                            {
                                queryIndexTablename = string.Format(SqlServerResources.INSERT_TEXTLOG_INDEX, hostEscaped, fullNameEscaped, this.table);
                                this.db.Execute(queryIndexTablename);
                            }
                        }
                        else
                        {
                            // The index stores the table name in the first column of the first
                            // row.
                            this.table = (string)dt.Rows[0][0];
                        }
                    }
                    finally
                    {
                        // The connection is closed even if the index query fails, so a failed
                        // lookup leaves no open connection behind.
                        this.db.Close();
                    }

                    break;
                default:
                    break;
            }
        }
    }
}
