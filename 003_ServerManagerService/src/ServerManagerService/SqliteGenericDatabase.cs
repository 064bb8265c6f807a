/*
 * Reads one stored log of any log type as SiemEntry rows, supplying the base class with its range
 * and start-position SQL and a factory for each reader row. The constructors record the host and
 * log, then resolve the table name once through LoadTableName without adding index rows. Each
 * entry is stamped with its database and table, so results from several logs can be told apart.
 */
using ServerManagerLibrary;
using ServerManagerService.LogRepository.Sqlite;
using ServerManagerWindowsLibrary.LogRepository;
using System;
using System.Data;
using System.Data.Common;
using System.Data.SQLite;
using System.Threading;
using XPlatformShared;
using Resources = ServerManagerLibrary.Resources;

namespace ServerManagerService
{
    public class SqliteGenericDatabase : BaseSqliteLogDatabase<SiemEntry>, IRepositoryLog<SiemEntry>
    {
        /// <summary>
        /// Built from the host and full path in the constructor and handed to every SiemEntry.
        /// </summary>
        private readonly HostLog hostLog;
        public string FullName { get; private set; }
        /// <summary>
        /// Settable, but the table name is derived from it only once, in the constructor, so
        /// changing it later does not change which table is read.
        /// </summary>
        public LogTypes LogType { get; set; }

        // The generic database only reads (the SIEM report); its log's own database writes and
        // deletes it, as in MySqlGenericRepository.
        protected override string DeleteIndexSql => throw new NotImplementedException();

        public void StartSession()
        {
            throw new NotImplementedException();
        }

        public void WriteToSession(SiemEntry e)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Query templates the base class uses for its range and start-position reads.
        /// </summary>
        protected override string QueryEntriesRangeSql { get { return SqliteResources.QUERY_ENTRIES_RANGE; } }
        protected override string QueryEntriesDateRangeSql { get { return SqliteResources.QUERY_ENTRIES_DATE_RANGE; } }
        protected override string QueryGetStartPositionSql { get { return SqliteResources.QUERY_START_POSITION; } }

        public SqliteGenericDatabase(string host, string fullPath, LogTypes logType, SqliteDataProviderModel model, IBaseLogger logger, CancellationToken cancellationToken) : base(model, logger, cancellationToken)
        {
            Host = host;
            LogName = fullPath;
            hostLog = new HostLog(host, fullPath);
            FullName = fullPath;
            LogType = logType;
            LoadTableName(false);
        }

        /// <summary>
        /// Same as the first constructor but also passes auxilary to the base; CreateInstance picks
        /// its SiemEntry overload by whether the base's auxiliary field is null.
        /// </summary>
        public SqliteGenericDatabase(string host, string fullPath, LogTypes logType, SqliteDataProviderModel model, string auxilary, IBaseLogger logger, CancellationToken cancellationToken) : base(model, auxilary, logger, cancellationToken)
        {
            Host = host;
            LogName = fullPath;
            hostLog = new HostLog(host, fullPath);
            FullName = fullPath;
            LogType = logType;
            LoadTableName(false);
        }

        /// <summary>
        /// Called for each reader row. Passes the syslog and SNMP trap server models to every entry
        /// and sets Database and Table so the entry carries where it was read from.
        /// </summary>
        protected override SiemEntry CreateInstance(DbDataReader dr)
        {
            var results = auxiliary == null
                ? new SiemEntry(hostLog, LogType, dr, SyslogServerObject.Instance.Model, SnmpTrapServerObject.Instance.Model)
                : new SiemEntry(hostLog, LogType, auxiliary, dr, SyslogServerObject.Instance.Model, SnmpTrapServerObject.Instance.Model);

            results.Database = model.Database;
            results.Table = table;
            return results;
        }

        protected override SiemEntry CreateInstance(DataRow dr)
        {
            throw new NotFiniteNumberException();
        }

        /// <summary>
        /// Non-text types build the name from host and log: host WEB01 with log Application becomes
        /// WEB01_evt_Application for event logs and WEB01_Application for the other three, each
        /// passed through EscapeTableName. A type not listed leaves table unchanged.
        /// </summary>
        private void LoadTableName(bool createIndex)
        {
            switch (LogType)
            {
                case LogTypes.EventLog:
                    table = db.EscapeTableName(Host + "_evt_" + LogName);
                    break;
                case LogTypes.Syslog:
                    table = db.EscapeTableName(Host + "_" + LogName);
                    break;
                case LogTypes.SnmpTrap:
                    table = db.EscapeTableName(Host + "_" + LogName);
                    break;
                case LogTypes.GraphAuditLog:
                    table = db.EscapeTableName(Host + "_" + LogName);
                    break;
                // Text logs are looked up in the text log index by escaped host and full path.
                // With no match, an unset table gets a new GUID in N format (32 hex digits), which
                // is written to the index only when createIndex is true; both constructors pass
                // false.
                case LogTypes.TextLog:
                    string filter = db.EscapeString(FullName);
                    var expression = string.Format(SqliteResources.QUERY_TEXTLOG_TABLENAME, db.EscapeString(Host), filter);
                    // Opened here and closed in finally, so the connection is released even if the
                    // lookup or insert throws.
                    db.Open();
                    try
                    {
                        var r = db.ExecuteQuery(expression);
                        if (r.Rows.Count == 0)
                        {
                            if (string.IsNullOrEmpty(table))
                            {
                                table = Guid.NewGuid().ToString("N");
                            }

                            if (createIndex)
                            {
                                expression = string.Format(SqliteResources.INSERT_TEXTLOG_INDEX, db.EscapeString(Host), filter, table);
                                db.Execute(expression);
                            }
                        }
                        else
                        {
                            table = (string)r.Rows[0][0];
                        }
                    }
                    finally
                    {
                        db.Close();
                    }
                    break;
            }
        }
    }
}
