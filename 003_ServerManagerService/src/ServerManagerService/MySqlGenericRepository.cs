/*
 * Reads stored log entries for one host and log out of MySQL and turns each result row into a
 * SiemEntry. Both constructors record the host and log path, build the HostLog that every entry
 * carries, and resolve the table name once through LoadTableName before any query runs. Event,
 * IIS, SNMP trap and syslog logs get a table name built from host and log name, while text logs
 * have their table looked up through an index query. The three query properties give the base
 * class the SQL it runs for range, date-range and start-position reads.
 */
using MySql.Data.MySqlClient;
using ServerManagerLibrary;
using ServerManagerService.LogRepository.MySql;
using ServerManagerWindowsLibrary.LogRepository;
using System;
using System.Data;
using System.Data.Common;
using System.Threading;
using XPlatformShared;

namespace ServerManagerService
{
    public class MySqlGenericRepository : BaseMySqlLogRepository<SiemEntry>, IRepositoryLog<SiemEntry>
    {
        /// <summary>
        /// Built once in the constructor from host and path, and handed to every entry
        /// CreateInstance creates.
        /// </summary>
        private readonly HostLog hostLog;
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
        /// Host, LogName and LogType are set before LoadTableName because the table name is derived
        /// from them.
        /// </summary>
        public MySqlGenericRepository(string host, string fullPath, LogTypes logType, MySqlDataProviderModel model, IBaseLogger logger,
            CancellationToken cancellationToken) : base(model, logger, cancellationToken)
        {
            Host = host;
            LogName = fullPath;
            hostLog = new HostLog(host, fullPath);
            FullName = fullPath;
            LogType = logType;

            // Passing false means a text log that is missing from the index gets a fresh table
            // name, but no index row is inserted.
            LoadTableName(false);
        }

        /// <summary>
        /// Same steps as the first constructor, except that auxilary goes to the base constructor.
        /// </summary>
        public MySqlGenericRepository(string host, string fullPath, LogTypes logType, MySqlDataProviderModel model,
            string auxilary, IBaseLogger logger, CancellationToken cancellationToken)
            : base(model, auxilary, logger, cancellationToken)
        {
            Host = host;
            LogName = fullPath;
            hostLog = new HostLog(host, fullPath);
            FullName = fullPath;
            LogType = logType;

            LoadTableName(false);
        }

        public void StartSession()
        {
            throw new NotImplementedException();
        }

        public void WriteToSession(SiemEntry e)
        {
            throw new NotImplementedException();
        }

        protected override SiemEntry CreateInstance(DbDataReader dr)
        {
            // The SiemEntry overload depends on whether auxiliary is set; both overloads also get
            // the syslog and SNMP trap server models from their singletons.
            SiemEntry se = auxiliary == null
                ? new SiemEntry(hostLog, LogType, dr, SyslogServerObject.Instance.Model, SnmpTrapServerObject.Instance.Model)
                : new SiemEntry(hostLog, LogType, auxiliary, dr, SyslogServerObject.Instance.Model, SnmpTrapServerObject.Instance.Model);

            // Tags the entry with the model's database and with the table resolved in
            // LoadTableName.
            se.Database = model.Database;
            se.Table = table;

            return se;
        }

        protected override SiemEntry CreateInstance(DataRow dr)
        {
            throw new NotFiniteNumberException();
        }

        /// <summary>
        /// Sets table from LogType. For example, host sw1 and log Application give
        /// sw1_evt_Application as an EventLog and sw1_Application as a Syslog, each before
        /// escaping.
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

                // Text logs don't derive a name: the escaped host and full path are put into the
                // index query, and the first column of the first row becomes the table name.
                case LogTypes.TextLog:
                    string sLogName = db.EscapeString(FullName);
                    string sHost = db.EscapeString(Host);

                    string query = string.Format(MySqlResources.QUERY_TEXTLOG_TABLENAME, sHost, sLogName);

                    db.Open();
                    try
                    {
                        DataTable dt = db.ExecuteQuery(query);

                        // With no index row, a table name that is already set is kept; otherwise a
                        // 32-character hex name is made from a GUID with its dashes removed.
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
                        // Runs even when the query throws, so the connection isn't left open after
                        // construction.
                        db.Close();
                    }
                    break;

                // Hash and any other type leave table as it was.
                case LogTypes.Hash:
                default:
                    break;
            }
        }
    }
}
