/*
 * Reads stored log entries as HashCheckEntry objects and, when the model's HashMode is on, checks
 * each row's hash against the rows around it. Construction records host, path and log type,
 * resolves the table once through LoadTableName, and then creates a second MySqlBase, dbCheck,
 * from the same connection settings. CreateInstance builds each entry and runs the per-row
 * verification queries through dbCheck rather than db. A MySQL connection can't run another
 * command while a DbDataReader is open on it, so this keeps the checks off the connection being
 * read. Dispose releases dbCheck before the base resources.
 */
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
using XPlatformShared.Data;
using XPlatformWindowsShared.Data;

namespace ServerManagerService
{
    public class MySqlHashCheckRepository : BaseMySqlLogRepository<HashCheckEntry>, IRepositoryHashCheck
    {
        private readonly HostLog hostLog;

        /// <summary>
        /// Second connection object used only for the hash verification queries made while rows are
        /// being read.
        /// </summary>
        private MySqlBase dbCheck;

        public string FullName { get; private set; }

        public LogTypes LogType { get; set; }

        protected override string DeleteIndexSql => throw new NotImplementedException();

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

        /// <summary>
        /// Host, LogName and LogType must be set before LoadTableName, which builds the table name
        /// from them.
        /// </summary>
        public MySqlHashCheckRepository(string host, string fullPath, LogTypes logType, MySqlDataProviderModel model, IBaseLogger logger,
            CancellationToken cancellationToken) : base(model, logger, cancellationToken)
        {
            Host = host;
            LogName = fullPath;
            hostLog = new HostLog(host, fullPath);
            FullName = fullPath;
            LogType = logType;

            LoadTableName(false);

            // Uses the model's host, database, credentials and both timeouts, and shares the
            // cancellation token with the base.
            dbCheck = new MySqlBase(model.Host, model.Database, model.UserName, model.Pswd, model.ConnectionTimeout, model.CommandTimeout, cancellationToken);
        }

        public MySqlHashCheckRepository(string host, string fullPath, LogTypes logType, MySqlDataProviderModel model,
            string auxilary, IBaseLogger logger, CancellationToken cancellationToken)
            : base(model, auxilary, logger, cancellationToken)
        {
            Host = host;
            LogName = fullPath;
            hostLog = new HostLog(host, fullPath);
            FullName = fullPath;
            LogType = logType;

            LoadTableName(false);

            dbCheck = new MySqlBase(model.Host, model.Database, model.UserName, model.Pswd, model.ConnectionTimeout, model.CommandTimeout, cancellationToken);
        }

        /// <summary>
        /// dbCheck is disposed first, then the base, so that both connections are released.
        /// </summary>
        public override void Dispose()
        {
            dbCheck.Dispose();
            base.Dispose();
        }

        public void StartSession()
        {
            throw new NotImplementedException();
        }

        public void WriteToSession(HashCheckEntry e)
        {
            throw new NotImplementedException();
        }

        protected override HashCheckEntry CreateInstance(DbDataReader dr)
        {
            // The HashCheckEntry overload depends on whether auxiliary is set.
            HashCheckEntry entry = auxiliary == null
                ? new HashCheckEntry(hostLog, LogType, dr)
                : new HashCheckEntry(hostLog, LogType, auxiliary, dr);

            // Without HashMode the entry is returned unchecked. With it, the helper gets dbCheck,
            // the table, the by-id, last-row-ante and first-row-post queries, the entry's Id and
            // the column models, and returns a HashStatusTypes.
            if (model.HashMode)
            {
                entry.HashStatus = ClsMiscellaneous.MySqlVerifyHashInformationOnRow(dbCheck, table, MySqlResources.QUERY_ENTRY_BY_ID, MySqlResources.QUERY_LAST_ROW_ANTE,
                    MySqlResources.QUERY_FIRST_ROW_POST, entry.Id, ColumnModels);
                // Only entries whose status is not Intact get Database and Table, so intact
                // entries from the reader path carry neither.
                if (entry.HashStatus != HashStatusTypes.Intact)
                {
                    entry.Database = model.Database;
                    entry.Table = table;
                }
            }

            return entry;
        }

        protected override HashCheckEntry CreateInstance(DataRow dr)
        {
            HashCheckEntry entry = auxiliary == null
                ? new HashCheckEntry(hostLog, LogType, dr)
                : new HashCheckEntry(hostLog, LogType, auxiliary, dr);

            // Unlike the reader overload, this path sets Database and Table on every hash-checked
            // entry, whatever its status.
            if (model.HashMode)
            {
                entry.HashStatus = ClsMiscellaneous.MySqlVerifyHashInformationOnRow(dbCheck, table, MySqlResources.QUERY_ENTRY_BY_ID, MySqlResources.QUERY_LAST_ROW_ANTE,
                    MySqlResources.QUERY_FIRST_ROW_POST, entry.Id, ColumnModels);
                entry.Database = model.Database;
                entry.Table = table;
            }

            return entry;
        }

        /// <summary>
        /// Sets table from LogType with the same rules as the generic repository: the EventLog name
        /// includes _evt_, and the IIS, SNMP trap and syslog names are host_log.
        /// </summary>
        private void LoadTableName(bool createIndex)
        {
            switch (LogType)
            {
                case LogTypes.EventLog:
                    table = db.EscapeTableName($"{Host}_evt_{LogName}");
                    break;

                case LogTypes.IISLog:
                    table = db.EscapeTableName($"{Host}_{LogName}");
                    break;

                case LogTypes.SnmpTrap:
                    table = db.EscapeTableName($"{Host}_{LogName}");
                    break;

                case LogTypes.Syslog:
                    table = db.EscapeTableName($"{Host}_{LogName}");
                    break;

                // The escaped host and full path are put into the index query, and the first
                // column of the first returned row becomes the table name.
                case LogTypes.TextLog:
                    string sLogName = db.EscapeString(FullName);
                    string sHost = db.EscapeString(Host);

                    string query = string.Format(MySqlResources.QUERY_TEXTLOG_TABLENAME, sHost, sLogName);

                    db.Open();
                    try
                    {
                        DataTable dt = db.ExecuteQuery(query);

                        // When no index row exists, a name that is already set is kept, otherwise
                        // a dashless GUID is used; the constructors pass false, so nothing is
                        // inserted.
                        if (dt.Rows.Count == 0)
                        {
                            if (string.IsNullOrEmpty(table))
                                table = Guid.NewGuid().ToString().Replace("-", "");

                            if (createIndex)
                            {
                                query = string.Format(MySqlResources.INSERT_TEXTLOG_INDEX, sHost, sLogName, table);
                                db.Execute(query);
                            }
                        }
                        else
                            table = (string)dt.Rows[0][0];
                    }
                    finally
                    {
                        // Closes db even if the query throws, so the constructor leaves no
                        // connection open.
                        db.Close();
                    }
                    break;

                case LogTypes.Hash:
                default:
                    break;
            }
        }
    }
}
