/*
 * Keeps a SQLite catalogue of which per-host logs the service stores, and builds summaries across
 * them. Initialize creates each missing lookup and index table, seeds the level, facility and
 * priority tables with reference rows, and reports each table it creates through the progress
 * callback. Read methods scan one index table and list or group its rows by host; most of them
 * return an empty result when that table does not exist yet. Summary methods pass those host and
 * log names to one per-log database object each, merge the results, and log and skip any log that
 * fails. GetMetaDataAsync adds the engine version, the file size and the index counts.
 */
using EvriVio;
using ServerManagerLibrary;
using ServerManagerService.LogRepository.Sqlite;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using XPlatformShared;
using XPlatformShared.Data;
using XPlatformWindowsShared.Data;
using Resources = ServerManagerLibrary.Resources;

namespace ServerManagerService
{
    /// <summary>
    /// Gets connection handling, TableExists, Execute and the query helpers from SqliteBase; its
    /// own queries run against the file at model.Path.
    /// </summary>
    public class LMSqlite : SqliteBase, IRepository
    {
        /// <summary>
        /// Table names used by the existence checks, the progress messages and the generic
        /// templates QUERY_GET_ALL and QUERY_COUNT. The CREATE statements in SqliteResources are
        /// separate strings that take no table name, so a name changed here must still match them.
        /// </summary>
        private static readonly string TABLE_LEVEL = "level";
        private static readonly string TABLE_FACILITY = "facility";
        private static readonly string TABLE_PRIORITY = "priority";
        private static readonly string TABLE_EVENT_LOGS = "event_logs";
        private static readonly string TABLE_SYSLOGS = "syslogs";
        private static readonly string TABLE_TEXT_LOGS = "text_logs";
        private static readonly string TABLE_GRAPH_AUDIT_LOGS = "graph_audit_logs";
        private static readonly string TABLE_SNMP_TRAPS = "snmptraps";
        /// <summary>
        /// Only read, by GetMonitors; Initialize does not create this table.
        /// </summary>
        private static readonly string TABLE_MONITORS = "monitors";

        private readonly SqliteDataProviderModel model;
        private readonly IBaseLogger logger;
        /// <summary>
        /// Kept so it can be handed to each per-log database object the summary methods build, in
        /// addition to the copy the base class receives.
        /// </summary>
        private CancellationToken cancellationToken;
        /// <summary>
        /// The model's path and timeouts go to SqliteBase; the model itself is kept because the
        /// summary methods pass it to every per-log database they create.
        /// </summary>
        public LMSqlite(SqliteDataProviderModel model, IBaseLogger logger, CancellationToken cancellationToken) : base(model.Path, model.ConnectionTimeout, model.CommandTimeout, cancellationToken)
        {
            this.model = model;
            this.logger = logger;
            this.cancellationToken = cancellationToken;
        }

        /// <summary>
        /// Each step calls TableExists first, so calling Initialize on an existing database only
        /// creates what is missing and leaves existing tables and their rows untouched. The
        /// monitors table is not among these steps.
        /// </summary>
        public void Initialize(Action<Level, string> progressCallback)
        {
            CreateTable_Level(progressCallback);
            CreateTable_Facility(progressCallback);
            CreateTable_Priority(progressCallback);
            CreateTable_EventLogs(progressCallback);
            CreateTable_Syslogs(progressCallback);
            CreateTable_TextLogs(progressCallback);
            CreateTable_GraphAuditLogs(progressCallback);
            CreateTable_SnmpTraps(progressCallback);
        }

        /// <summary>
        /// Static so it can seed any SqliteBase; the instance overload below passes this. Rows are
        /// inserted only in the call that creates the table. Ids are the numeric EventLogEntryType
        /// values and names are the enum names, except that the two audit types get the spaced
        /// display names written below.
        /// </summary>
        public static void CreateTable_Level(SqliteBase db, Action<Level, string> progressCallback)
        {
            if (db.TableExists(TABLE_LEVEL) == false)
            {
                Log(TABLE_LEVEL, progressCallback);
                db.Execute(SqliteResources.CREATE_TABLE_LEVEL);
                db.Execute(string.Format(SqliteResources.INSERT_ID_NAME_REF, TABLE_LEVEL, (long)EventLogEntryType.Error, EventLogEntryType.Error.ToString()));
                db.Execute(string.Format(SqliteResources.INSERT_ID_NAME_REF, TABLE_LEVEL, (long)EventLogEntryType.Warning, EventLogEntryType.Warning.ToString()));
                db.Execute(string.Format(SqliteResources.INSERT_ID_NAME_REF, TABLE_LEVEL, (long)EventLogEntryType.Information, EventLogEntryType.Information.ToString()));
                db.Execute(string.Format(SqliteResources.INSERT_ID_NAME_REF, TABLE_LEVEL, (long)EventLogEntryType.SuccessAudit, "Audit Success"));
                db.Execute(string.Format(SqliteResources.INSERT_ID_NAME_REF, TABLE_LEVEL, (long)EventLogEntryType.FailureAudit, "Audit Failure"));
            }
        }

        /// <summary>
        /// Instance wrapper that lets Initialize run the static seeding routine on this database;
        /// the facility and priority wrappers follow the same pattern.
        /// </summary>
        private void CreateTable_Level(Action<Level, string> progressCallback)
        {
            CreateTable_Level(this, progressCallback);
        }

        /// <summary>
        /// Writes one row per member of Facility, with Convert.ToInt32 for the id and the member
        /// name for the name, so the table mirrors the enum as it was when the table was first
        /// created.
        /// </summary>
        public static void CreateTable_Facility(SqliteBase db, Action<Level, string> progressCallback)
        {
            if (db.TableExists(TABLE_FACILITY) == false)
            {
                Log(TABLE_FACILITY, progressCallback);
                db.Execute(SqliteResources.CREATE_TABLE_FACILITY);
                foreach (var syslogFacility in Enum.GetValues(typeof(Facility)))
                {
                    db.Execute(string.Format(SqliteResources.INSERT_ID_NAME_REF, TABLE_FACILITY, Convert.ToInt32(syslogFacility), syslogFacility.ToString()));
                }
            }
        }

        private void CreateTable_Facility(Action<Level, string> progressCallback)
        {
            CreateTable_Facility(this, progressCallback);
        }

        /// <summary>
        /// Same pattern as the facility table, driven by the Priority enum.
        /// </summary>
        public static void CreateTable_Priority(SqliteBase db, Action<Level, string> progressCallback)
        {
            if (db.TableExists(TABLE_PRIORITY) == false)
            {
                Log(TABLE_PRIORITY, progressCallback);
                db.Execute(SqliteResources.CREATE_TABLE_PRIORITY);
                foreach (var syslogPriority in Enum.GetValues(typeof(Priority)))
                {
                    db.Execute(string.Format(SqliteResources.INSERT_ID_NAME_REF, TABLE_PRIORITY, Convert.ToInt32(syslogPriority), syslogPriority.ToString()));
                }
            }
        }

        private void CreateTable_Priority(Action<Level, string> progressCallback)
        {
            CreateTable_Priority(this, progressCallback);
        }

        /// <summary>
        /// Index tables get only their CREATE statement; no rows are seeded.
        /// </summary>
        private void CreateTable_EventLogs(Action<Level, string> progressCallback)
        {
            if (TableExists(TABLE_EVENT_LOGS) == false)
            {
                Log(TABLE_EVENT_LOGS, progressCallback);
                Execute(SqliteResources.CREATE_TABLE_EVENT_LOGS);
            }
        }

        private void CreateTable_Syslogs(Action<Level, string> progressCallback)
        {
            if (TableExists(TABLE_SYSLOGS) == false)
            {
                Log(TABLE_SYSLOGS, progressCallback);
                Execute(SqliteResources.CREATE_TABLE_SYSLOGS);
            }
        }

        private void CreateTable_TextLogs(Action<Level, string> progressCallback)
        {
            if (TableExists(TABLE_TEXT_LOGS) == false)
            {
                Log(TABLE_TEXT_LOGS, progressCallback);
                Execute(SqliteResources.CREATE_TABLE_TEXT_LOGS);
            }
        }

        private void CreateTable_GraphAuditLogs(Action<Level, string> progressCallback)
        {
            if (TableExists(TABLE_GRAPH_AUDIT_LOGS) == false)
            {
                Log(TABLE_GRAPH_AUDIT_LOGS, progressCallback);
                Execute(SqliteResources.CREATE_TABLE_GRAPH_AUDIT_LOGS);
            }
        }

        private void CreateTable_SnmpTraps(Action<Level, string> progressCallback)
        {
            if (TableExists(TABLE_SNMP_TRAPS) == false)
            {
                Log(TABLE_SNMP_TRAPS, progressCallback);
                Execute(SqliteResources.CREATE_TABLE_SNMP_TRAPS_INDEX);
            }
        }

        /// <summary>
        /// Groups the log column of event_logs by host. Hosts are upper-cased so rows that differ
        /// only in case share one key: rows (web01, Application) and (WEB01, System) give WEB01
        /// mapped to [Application, System].
        /// </summary>
        public Dictionary<string, List<string>> GetEventLogs()
        {
            var results = new Dictionary<string, List<string>>();
            try
            {
                foreach (DataRow dr in ExecuteQuery(string.Format(SqliteResources.QUERY_GET_ALL, TABLE_EVENT_LOGS)).Rows)
                {
                    var host = ((string)dr["host"]).ToUpper();
                    var log = (string)dr["log"];

                    List<string> logs;

                    if (results.ContainsKey(host) == false)
                    {
                        logs = new List<string>();
                        results.Add(host, logs);
                    }
                    else
                    {
                        logs = results[host];
                    }

                    logs.Add(log);
                }
            }
            catch (SQLiteException ex)
            {
                // Only the missing-table error is swallowed, so a database whose event_logs table
                // was never created reads as having no event logs; every other SQLite error
                // propagates.
                if (ex.GetNumber() != SQLiteExceptionExtensions.NO_SUCH_TABLE)
                {
                    throw;
                }
            }
            return results;
        }

        /// <summary>
        /// Runs the QUERY_COUNT template against event_logs; GetAttributes uses the result as the
        /// event log count.
        /// </summary>
        public Task<int> GetEventLogCount()
        {
            return ExecuteQueryIdentityAsync(string.Format(SqliteResources.QUERY_COUNT, TABLE_EVENT_LOGS));
        }

        /// <summary>
        /// Opens a SqliteEventLogDatabase for every host and log pair from GetEventLogs and adds
        /// each summary to one model. The try sits inside the inner loop, so a log whose query
        /// fails is logged at Exception level and left out while the remaining logs are still
        /// summarised.
        /// </summary>
        public TableMetaDataModel GetEventLogSummary()
        {
            var model = new TableMetaDataModel();

            foreach (var result in GetEventLogs())
            {
                var host = result.Key;
                var logs = result.Value;
                foreach (var log in logs)
                {
                    try
                    {
                        model.Add(new SqliteEventLogDatabase(host, log, this.model, logger, cancellationToken).GetSummary());
                    }
                    catch (Exception ex)
                    {
                        Log(Level.Exception, string.Format(Resources.LOG_RESPOSITORY_QUERY_ERROR, host, log, ex.Message));
                    }
                }
            }

            return model;
        }

        /// <summary>
        /// Same traversal as GetEventLogSummary, but merges each log's level summary instead.
        /// </summary>
        public EventLogLevelSummary GetEventLogLevelSummary()
        {
            var result = new EventLogLevelSummary();

            foreach (var entry in GetEventLogs())
            {
                var host = entry.Key;
                var logs = entry.Value;
                foreach (var log in logs)
                {
                    try
                    {
                        result.Add(new SqliteEventLogDatabase(host, log, this.model, logger, cancellationToken).GetLevelSummary());
                    }
                    catch (Exception ex)
                    {
                        Log(Level.Exception, string.Format(Resources.LOG_RESPOSITORY_QUERY_ERROR, host, log, ex.Message));
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Returns one upper-cased host per syslogs row. The list is not de-duplicated, so two rows
        /// for the same host yield that host twice and the summary methods below visit it twice.
        /// </summary>
        public List<string> GetSyslogs()
        {
            var results = new List<string>();
            try
            {
                foreach (DataRow dr in ExecuteQuery(string.Format(SqliteResources.QUERY_GET_ALL, TABLE_SYSLOGS)).Rows)
                {
                    var host = ((string)dr["host"]).ToUpper();
                    results.Add(host);
                }
            }
            catch (SQLiteException ex)
            {
                if (ex.GetNumber() != SQLiteExceptionExtensions.NO_SUCH_TABLE)
                {
                    throw;
                }
            }
            return results;
        }

        public Task<int> GetSyslogCount()
        {
            return ExecuteQueryIdentityAsync(string.Format(SqliteResources.QUERY_COUNT, TABLE_SYSLOGS));
        }

        /// <summary>
        /// Builds one SqliteSyslogDatabase per host. Syslogs are indexed by host alone, so failures
        /// are reported with the fixed name Syslog where the other summaries give a log path.
        /// </summary>
        public TableMetaDataModel GetSyslogSummary()
        {
            var model = new TableMetaDataModel();

            foreach (var host in GetSyslogs())
            {
                try
                {
                    model.Add(new SqliteSyslogDatabase(host, this.model, logger, cancellationToken).GetSummary());
                }
                catch (Exception ex)
                {
                    Log(Level.Exception, string.Format(Resources.LOG_RESPOSITORY_QUERY_ERROR, host, "Syslog", ex.Message));
                }
            }
            return model;
        }

        /// <summary>
        /// Pairs each host with its entry count; a host whose count query throws is logged and left
        /// out rather than listed with zero.
        /// </summary>
        public List<KeyValuePair<string, int>> GetSyslogHostSummary()
        {
            var result = new List<KeyValuePair<string, int>>();

            foreach (var host in GetSyslogs())
            {
                try
                {
                    var count = new SqliteSyslogDatabase(host, this.model, logger, cancellationToken).GetEntryCount();
                    result.Add(new KeyValuePair<string, int>(host, count));
                }
                catch (Exception ex)
                {
                    Log(Level.Exception, string.Format(Resources.LOG_RESPOSITORY_QUERY_ERROR, host, "Syslog", ex.Message));
                }
            }
            return result;
        }

        /// <summary>
        /// Merges each host's facility summary into one result and skips hosts that fail.
        /// </summary>
        public SyslogFacilitySummary GetSyslogFacilitySummary()
        {
            var result = new SyslogFacilitySummary();

            foreach (var host in GetSyslogs())
            {
                try
                {
                    result.Add(new SqliteSyslogDatabase(host, this.model, logger, cancellationToken).GetFacilitySummary());
                }
                catch (Exception ex)
                {
                    Log(Level.Exception, string.Format(Resources.LOG_RESPOSITORY_QUERY_ERROR, host, "Syslog", ex.Message));
                }
            }
            return result;
        }

        /// <summary>
        /// Merges each host's priority summary into one result and skips hosts that fail.
        /// </summary>
        public SyslogPrioritySummary GetSyslogPrioritySummary()
        {
            var result = new SyslogPrioritySummary();

            foreach (var host in GetSyslogs())
            {
                try
                {
                    result.Add(new SqliteSyslogDatabase(host, this.model, logger, cancellationToken).GetPrioritySummary());
                }
                catch (Exception ex)
                {
                    Log(Level.Exception, string.Format(Resources.LOG_RESPOSITORY_QUERY_ERROR, host, "Syslog", ex.Message));
                }
            }
            return result;
        }

        /// <summary>
        /// Groups the fullPath values by upper-cased host, the same way GetEventLogs groups log
        /// names.
        /// </summary>
        public Dictionary<string, List<string>> GetTextLogs()
        {
            var results = new Dictionary<string, List<string>>();
            foreach (DataRow dr in ExecuteQuery(string.Format(SqliteResources.QUERY_GET_ALL, TABLE_TEXT_LOGS)).Rows)
            {
                var host = ((string)dr["host"]).ToUpper();
                var path = (string)dr["fullPath"];

                List<string> logs;

                if (results.ContainsKey(host) == false)
                {
                    logs = new List<string>();
                    results.Add(host, logs);
                }
                else
                {
                    logs = results[host];
                }

                logs.Add(path);
            }
            return results;
        }

        /// <summary>
        /// The host goes through EscapeString before it is formatted into QUERY_GET_HOST_TEXT_LOGS
        /// and is not upper-cased here; the first column of each result row is returned.
        /// </summary>
        public List<string> GetTextLogs(string host)
        {
            var results = new List<string>();
            foreach (DataRow dr in ExecuteQuery(string.Format(SqliteResources.QUERY_GET_HOST_TEXT_LOGS, EscapeString(host))).Rows)
            {
                results.Add((string)dr[0]);
            }
            return results;
        }

        public Task<int> GetTextLogCount()
        {
            return ExecuteQueryIdentityAsync(string.Format(SqliteResources.QUERY_COUNT, TABLE_TEXT_LOGS));
        }

        /// <summary>
        /// Opens a SqliteTextLogDatabase for each host and file path and merges the summaries,
        /// logging and skipping any path that fails.
        /// </summary>
        public TableMetaDataModel GetTextLogSummary()
        {
            var model = new TableMetaDataModel();

            foreach (var result in GetTextLogs())
            {
                var host = result.Key;
                var logs = result.Value;
                foreach (var log in logs)
                {
                    try
                    {
                        model.Add(new SqliteTextLogDatabase(host, log, this.model, logger, cancellationToken).GetSummary());
                    }
                    catch (Exception ex)
                    {
                        Log(Level.Exception, string.Format(Resources.LOG_RESPOSITORY_QUERY_ERROR, host, log, ex.Message));
                    }
                }
            }
            return model;
        }

        /// <summary>
        /// Keyed by the upper-cased clientId column rather than a host column; otherwise this
        /// follows GetEventLogs, including the empty result when the table is missing.
        /// </summary>
        public Dictionary<string, List<string>> GetGraphAuditLogs()
        {
            var results = new Dictionary<string, List<string>>();
            try
            {
                foreach (DataRow dr in ExecuteQuery(string.Format(SqliteResources.QUERY_GET_ALL, TABLE_GRAPH_AUDIT_LOGS)).Rows)
                {
                    var host = ((string)dr["clientId"]).ToUpper();
                    var log = (string)dr["log"];

                    List<string> logs;

                    if (results.ContainsKey(host) == false)
                    {
                        logs = new List<string>();
                        results.Add(host, logs);
                    }
                    else
                    {
                        logs = results[host];
                    }

                    logs.Add(log);
                }
            }
            catch (SQLiteException ex)
            {
                if (ex.GetNumber() != SQLiteExceptionExtensions.NO_SUCH_TABLE)
                {
                    throw;
                }
            }
            return results;
        }

        /// <summary>
        /// Lists one upper-cased host per snmptraps row, or nothing when the table is missing.
        /// </summary>
        public List<string> GetSnmpTraps()
        {
            var results = new List<string>();
            try
            {
                foreach (DataRow dr in ExecuteQuery(string.Format(SqliteResources.QUERY_GET_ALL, TABLE_SNMP_TRAPS)).Rows)
                {
                    var host = ((string)dr["host"]).ToUpper();
                    results.Add(host);
                }
            }
            catch (SQLiteException ex)
            {
                if (ex.GetNumber() != SQLiteExceptionExtensions.NO_SUCH_TABLE)
                {
                    throw;
                }
            }
            return results;
        }

        /// <summary>
        /// Maps host names to the names of their templates by resolving the stored ids through the
        /// HostsObject and TemplatesObject singletons; a row whose host or template is not found is
        /// dropped. Keys are host names as the host object holds them, not upper-cased like the
        /// other readers.
        /// </summary>
        public Dictionary<string, List<string>> GetMonitors()
        {
            var results = new Dictionary<string, List<string>>();
            try
            {
                foreach (DataRow dr in ExecuteQuery(string.Format(SqliteResources.QUERY_GET_ALL, TABLE_MONITORS)).Rows)
                {
                    // System.Data.SQLite returns integer columns as boxed long, which must be
                    // unboxed as long before narrowing to uint; unboxing straight to uint would
                    // throw InvalidCastException.
                    var hostId = (uint)(long)dr["host_id"];
                    var templateId = (uint)(long)dr["template_id"];

                    var host = HostsObject.Instance.Get(hostId, false);
                    var template = TemplatesObject.Instance.Get(templateId, false);

                    if (host != null && template != null)
                    {
                        if (!(results.ContainsKey(host.Name)))
                        {
                            var list = new List<string>();
                            list.Add(template.Name);
                            results.Add(host.Name, list);
                        }
                        else
                        {
                            results[host.Name].Add(template.Name);
                        }
                    }
                }
            }
            catch (SQLiteException ex)
            {
                if (ex.GetNumber() != SQLiteExceptionExtensions.NO_SUCH_TABLE)
                {
                    throw;
                }
            }
            return results;
        }

        /// <summary>
        /// Awaits the three counts one after another and sums them; graph audit logs and SNMP traps
        /// are not part of the total. For example, counts of 3, 5 and 2 give a total of 10, which
        /// is stored with its three parts as formatted strings under resource keys.
        /// </summary>
        private async Task<Dictionary<string, string>> GetAttributes()
        {
            var results = new Dictionary<string, string>();

            var eventLogCount = await GetEventLogCount();
            var syslogCount = await GetSyslogCount();
            var textLogCount = await GetTextLogCount();
            var totalLogCount = eventLogCount + syslogCount + textLogCount;

            results.Add(Resources.REPOSITORY_STATS_LOG_COUNT, totalLogCount.ToIntegerString());
            results.Add(Resources.REPOSITORY_STATS_EVENT_LOG_COUNT, eventLogCount.ToIntegerString());
            results.Add(Resources.REPOSITORY_STATS_SYSLOG_COUNT, syslogCount.ToIntegerString());
            results.Add(Resources.REPOSITORY_STATS_TEXT_LOG_COUNT, textLogCount.ToIntegerString());

            return results;
        }


        /// <summary>
        /// Builds one flat key/value model from the engine version, the database name, the file
        /// size and the entries from GetAttributes. The version query must return a row, because
        /// Rows[0] is read directly, and the file at Path must exist for FileInfo.Length to
        /// succeed.
        /// </summary>
        public async Task<MetaDataModel> GetMetaDataAsync()
        {
            MetaDataModel vm = new MetaDataModel();

            // version
            var version = DBBase.GetString((await ExecuteQueryAsync(SqliteResources.QUERY_VERSION)).Rows[0], 0);
            vm.MetaData.Add(Resources.VERSION, version);
            vm.MetaData.Add(Resources.DATABASE, Database);

            // db size
            var fileInfo = new FileInfo(Path);
            var size = (ulong)fileInfo.Length;
            vm.MetaData.Add(Resources.SIZE, size.ToFileSystemString());

            // other attributes
            foreach (var entry in await GetAttributes())
            {
                vm.MetaData.Add(entry.Key, entry.Value);
            }

            return vm;
        }
        /// <summary>
        /// Prefixes each message with the class name in brackets, as in [LMSqlite] followed by the
        /// text.
        /// </summary>
        private void Log(Level level, string message)
        {
            logger.Log(level, $"[{nameof(LMSqlite)}] {message}");
        }

        /// <summary>
        /// Static so the static table creators can call it. Reports at Trace level through the
        /// optional callback and does nothing when the callback is null; the message is the
        /// creating-table resource text, two spaces, then the table setting rendered by ToLine.
        /// </summary>
        private static void Log(string table, Action<Level, string> progressCallback)
        {
            var settings = new Dictionary<string, object>();
            settings.Add(Resources.TABLE, table);

            var line = settings.ToLine();
            progressCallback?.Invoke(Level.Trace, Resources.DATABASE_CREATING_TABLE + "  " + line);
        }
    }
}
