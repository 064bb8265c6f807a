/*
 * Creates and reads a MySQL catalog of log sources and builds summaries from it. Initialize
 * creates the lookup tables (level, facility, priority) and then the log registry tables, and each
 * step is skipped when its table already exists. The Get* readers turn registry rows into
 * host-keyed lists of log names. The summary methods then build one per-log repository for each
 * entry, passing it the model, logger and cancellation token kept from the constructor. A
 * repository that throws is logged and skipped, so the remaining logs still contribute.
 * GetMetaDataAsync combines the server version, the database size and the row counts of three
 * registries into one model.
 */
using EvriVio;
using MySql.Data.MySqlClient;
using Renci.SshNet;
using ServerManagerLibrary;
using ServerManagerService.LogRepository.MySql;
using System;
using System.Collections.Generic;
using System.Data;
using System.Threading;
using System.Threading.Tasks;
using XPlatformShared;
using XPlatformWindowsShared.Data;

namespace ServerManagerService
{
    public class LMMySql : MySqlBase, IRepository, IDisposable
    {
        /// <summary>
        /// Kept so that every per-log repository built by the summary methods connects with the
        /// same settings as this instance.
        /// </summary>
        private readonly MySqlDataProviderModel model;
        /// <summary>
        /// May be null; the instance Log method checks for null before each call.
        /// </summary>
        private readonly IBaseLogger logger;
        /// <summary>
        /// The same token given to the base constructor, passed on to each repository this class
        /// creates.
        /// </summary>
        private CancellationToken cancellationToken;

        /// <summary>
        /// Public, and read by the public static CreateTable_Level, which can run against any
        /// MySqlBase connection.
        /// </summary>
        public static string TABLE_LEVEL = "level";

        /// <summary>
        /// TableExists and the progress messages use these names, while the tables themselves come
        /// from the matching MySqlResources CREATE statements.
        /// </summary>
        static readonly string TABLE_FACILITY = "facility";
        static readonly string TABLE_PRIORITY = "priority";
        static readonly string TABLE_EVENT_LOGS = "event_logs";
        static readonly string TABLE_SYSLOGS = "syslogs";
        static readonly string TABLE_TEXT_LOGS = "text_logs";
        static readonly string TABLE_GRAPH_AUDIT_LOGS = "graph_audit_logs";
        static readonly string TABLE_SNMP_TRAPS = "snmptraps";

        #region Constructors

        /// <summary>
        /// The base class receives host, database, credentials and both timeouts straight from the
        /// model, so the model must be fully populated before construction.
        /// </summary>
        public LMMySql(MySqlDataProviderModel model, IBaseLogger logger, CancellationToken cancellationToken) : base(model.Host, model.Database, model.UserName, model.Pswd, model.ConnectionTimeout, model.CommandTimeout, cancellationToken)
        {
            this.model = model;
            this.logger = logger;
            this.cancellationToken = cancellationToken;
        }

        #endregion Constructors

        /// <summary>
        /// Lookup tables are created before the log registries. Each step checks for its own table,
        /// so calling this again creates only the tables that are still missing. progressCallback
        /// may be null.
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
        /// Static so that another MySqlBase connection can seed the level table. The rows are
        /// inserted only in the run that creates the table; if the table already exists, nothing is
        /// inserted or corrected.
        /// </summary>
        public static void CreateTable_Level(MySqlBase db, Action<Level, string> progressCallback)
        {
            //Check if table exists
            if (!db.TableExists(TABLE_LEVEL))
            {
                Log(TABLE_LEVEL, progressCallback);

                db.Execute(MySqlResources.CREATE_TABLE_LEVEL);
                // INSERT_ID_NAME_REF is filled with the table, an id and a name. The ids used are
                // the bit values 1, 2, 4, 8 and 16.
                db.Execute(string.Format(MySqlResources.INSERT_ID_NAME_REF, TABLE_LEVEL, 1, EventLogEntryType.Information.ToString()));
                db.Execute(string.Format(MySqlResources.INSERT_ID_NAME_REF, TABLE_LEVEL, 2, EventLogEntryType.Warning.ToString()));
                db.Execute(string.Format(MySqlResources.INSERT_ID_NAME_REF, TABLE_LEVEL, 4, EventLogEntryType.Error.ToString()));
                // The two audit levels use fixed strings, while the first three take their names
                // from the enum's ToString.
                db.Execute(string.Format(MySqlResources.INSERT_ID_NAME_REF, TABLE_LEVEL, 8, "Audit Success"));
                db.Execute(string.Format(MySqlResources.INSERT_ID_NAME_REF, TABLE_LEVEL, 16, "Audit Failure"));
            }
        }

        /// <summary>
        /// Instance wrapper that lets Initialize call the static version with this connection.
        /// </summary>
        void CreateTable_Level(Action<Level, string> progressCallback)
        {
            CreateTable_Level(this, progressCallback);
        }

        /// <summary>
        /// Seeds one row per Facility enum member, with the member's numeric value as the id and
        /// its name as the text.
        /// </summary>
        static void CreateTable_Facility(MySqlBase db, Action<Level, string> progressCallback)
        {
            if (!db.TableExists(TABLE_FACILITY))
            {
                Log(TABLE_FACILITY, progressCallback);

                db.Execute(MySqlResources.CREATE_TABLE_FACILITY);
                foreach (Facility facility in Enum.GetValues(typeof(Facility)))
                {
                    db.Execute(string.Format(MySqlResources.INSERT_ID_NAME_REF, TABLE_FACILITY, (int)facility, facility.ToString()));
                }
            }
        }

        void CreateTable_Facility(Action<Level, string> progressCallback)
        {
            CreateTable_Facility(this, progressCallback);
        }

        /// <summary>
        /// Same pattern as the facility table, driven by the Priority enum.
        /// </summary>
        static void CreateTable_Priority(MySqlBase db, Action<Level, string> progressCallback)
        {
            if (!db.TableExists(TABLE_PRIORITY))
            {
                Log(TABLE_PRIORITY, progressCallback);

                db.Execute(MySqlResources.CREATE_TABLE_PRIORITY);
                foreach (Priority priority in Enum.GetValues(typeof(Priority)))
                {
                    db.Execute(string.Format(MySqlResources.INSERT_ID_NAME_REF, TABLE_PRIORITY, (int)priority, priority.ToString()));
                }
            }
        }

        void CreateTable_Priority(Action<Level, string> progressCallback)
        {
            CreateTable_Priority(this, progressCallback);
        }

        /// <summary>
        /// The registry tables from here on are created empty; their rows are written elsewhere.
        /// </summary>
        void CreateTable_EventLogs(Action<Level, string> progressCallback)
        {
            if (!TableExists(TABLE_EVENT_LOGS))
            {
                Log(TABLE_EVENT_LOGS, progressCallback);

                Execute(MySqlResources.CREATE_TABLE_EVENT_LOGS);
            }
        }

        void CreateTable_Syslogs(Action<Level, string> progressCallback)
        {
            if (!TableExists(TABLE_SYSLOGS))
            {
                Log(TABLE_SYSLOGS, progressCallback);

                Execute(MySqlResources.CREATE_TABLE_SYSLOGS);
            }
        }

        void CreateTable_TextLogs(Action<Level, string> progressCallback)
        {
            if (!TableExists(TABLE_TEXT_LOGS))
            {
                Log(TABLE_TEXT_LOGS, progressCallback);

                Execute(MySqlResources.CREATE_TABLE_TEXT_LOGS);
            }
        }

        void CreateTable_GraphAuditLogs(Action<Level, string> progressCallback)
        {
            if (!TableExists(TABLE_GRAPH_AUDIT_LOGS))
            {
                Log(TABLE_GRAPH_AUDIT_LOGS, progressCallback);

                Execute(MySqlResources.CREATE_TABLE_GRAPH_AUDIT_LOGS);
            }
        }

        void CreateTable_SnmpTraps(Action<Level, string> progressCallback)
        {
            if (!TableExists(TABLE_SNMP_TRAPS))
            {
                Log(TABLE_SNMP_TRAPS, progressCallback);

                Execute(MySqlResources.CREATE_TABLE_SNMP_TRAPS_INDEX);
            }
        }

        /// <summary>
        /// Groups log names under upper-cased host names. Rows (srv1, Application) and (SRV1,
        /// System) yield {"SRV1": ["Application", "System"]}. When the table does not exist, the
        /// result is an empty dictionary.
        /// </summary>
        public Dictionary<string, List<string>> GetEventLogs()
        {
            Dictionary<string, List<string>> results = new Dictionary<string, List<string>>();

            try
            {
                DataTable dt = ExecuteQuery(MySqlResources.QUERY_GET_ALL_EVENT_LOGS);
                foreach (DataRow dr in dt.Rows)
                {
                    // Upper-casing makes host grouping case-insensitive, and the repositories
                    // later receive the upper-case form.
                    string host = ((string)dr["host"]).ToUpper();
                    string log = (string)dr["log"];
                    List<string> logs;
                    if (!results.ContainsKey(host))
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
            catch (MySqlException mse)
            {
                // Only the missing-table error is absorbed; any other MySQL error is rethrown with
                // its original stack.
                if (mse.Number != (int)MySqlErrorCode.NoSuchTable)
                {
                    throw;
                }
            }

            return results;
        }

        public Task<int> GetEventLogCount()
        {
            // The table name is written here as a literal rather than through TABLE_EVENT_LOGS, so
            // a rename has to change both places.
            return ExecuteQueryIdentityAsync(string.Format(MySqlResources.QUERY_COUNT, "event_logs"));
        }

        /// <summary>
        /// Builds one repository for each (host, log) pair returned by GetEventLogs. If
        /// GetEventLogs finds no table, the summary comes back empty.
        /// </summary>
        public TableMetaDataModel GetEventLogSummary()
        {
            TableMetaDataModel vms = new TableMetaDataModel();
            Dictionary<string, List<string>> logs = GetEventLogs();
            foreach (var log in logs)
            {
                foreach (string dataBase in log.Value)
                {
                    try
                    {
                        // A constructor or query failure is caught below, so one unreadable log
                        // does not drop the summaries of the others.
                        var rep = new MySqlEventLogRepository(log.Key, dataBase, model, logger, cancellationToken);
                        vms.Add(rep.GetSummary());
                    }
                    catch (Exception ex)
                    {
                        Log(Level.Error, string.Format(Resources.LOG_RESPOSITORY_QUERY_ERROR, log.Key, dataBase, ex.Message));
                    }
                }
            }
            return vms;
        }

        /// <summary>
        /// Same fan-out as GetEventLogSummary, but collects each repository's level breakdown.
        /// </summary>
        public EventLogLevelSummary GetEventLogLevelSummary()
        {
            EventLogLevelSummary list = new EventLogLevelSummary();
            Dictionary<string, List<string>> query = GetEventLogs();
            foreach (var log in query)
            {
                foreach (string database in log.Value)
                {
                    try
                    {
                        var rep = new MySqlEventLogRepository(log.Key, database, model, logger, cancellationToken);
                        list.Add(rep.GetLevelSummary());
                    }
                    catch (Exception ex)
                    {
                        Log(Level.Error, string.Format(Resources.LOG_RESPOSITORY_QUERY_ERROR, log.Key, database, ex.Message));
                    }
                }
            }
            return list;
        }

        /// <summary>
        /// Returns one upper-cased host per registry row. Hosts are not deduplicated, so a repeated
        /// row is queried again by each summary method.
        /// </summary>
        public List<string> GetSyslogs()
        {
            List<string> results = new List<string>();

            try
            {
                DataTable dt = ExecuteQuery("select * from `syslogs`");
                foreach (DataRow dr in dt.Rows)
                {
                    string host = ((string)dr["host"]).ToUpper();
                    results.Add(host);
                }
            }
            catch (MySqlException mse)
            {
                if (mse.Number != (int)MySqlErrorCode.NoSuchTable)
                {
                    throw;
                }
            }

            return results;
        }

        public Task<int> GetSyslogCount()
        {
            return ExecuteQueryIdentityAsync(string.Format(MySqlResources.QUERY_COUNT, "syslogs"));
        }

        /// <summary>
        /// Builds one syslog repository per host; "Syslog" fills the log-name slot of the error
        /// message.
        /// </summary>
        public TableMetaDataModel GetSyslogSummary()
        {
            TableMetaDataModel vms = new TableMetaDataModel();
            var query = GetSyslogs();
            foreach (string log in query)
            {
                try
                {
                    var rep = new MySqlSyslogRepository(log, model, logger, cancellationToken);
                    vms.Add(rep.GetSummary());
                }
                catch (Exception ex)
                {
                    Log(Level.Error, string.Format(Resources.LOG_RESPOSITORY_QUERY_ERROR, log, "Syslog", ex.Message));
                }
            }
            return vms;
        }

        /// <summary>
        /// Pairs each host with its entry count. A host whose query fails is left out rather than
        /// reported with zero.
        /// </summary>
        public List<KeyValuePair<string, int>> GetSyslogHostSummary()
        {
            List<KeyValuePair<string, int>> results = new List<KeyValuePair<string, int>>();

            var query = GetSyslogs();
            foreach (string log in query)
            {
                try
                {
                    var rep = new MySqlSyslogRepository(log, model, logger, cancellationToken);
                    var count = rep.GetEntryCount();
                    results.Add(new KeyValuePair<string, int>(log, count));
                }
                catch (Exception ex)
                {
                    Log(Level.Error, string.Format(Resources.LOG_RESPOSITORY_QUERY_ERROR, log, "Syslog", ex.Message));
                }
            }
            return results;
        }

        /// <summary>
        /// Same fan-out, collecting each host's facility breakdown.
        /// </summary>
        public SyslogFacilitySummary GetSyslogFacilitySummary()
        {
            SyslogFacilitySummary list = new SyslogFacilitySummary();
            var query = GetSyslogs();
            foreach (string log in query)
            {
                try
                {
                    var rep = new MySqlSyslogRepository(log, model, logger, cancellationToken);
                    list.Add(rep.GetFacilitySummary());
                }
                catch (Exception ex)
                {
                    Log(Level.Error, string.Format(Resources.LOG_RESPOSITORY_QUERY_ERROR, log, "Syslog", ex.Message));
                }
            }
            return list;
        }

        /// <summary>
        /// Same fan-out, collecting each host's priority breakdown.
        /// </summary>
        public SyslogPrioritySummary GetSyslogPrioritySummary()
        {
            SyslogPrioritySummary list = new SyslogPrioritySummary();
            var query = GetSyslogs();
            foreach (string log in query)
            {
                try
                {
                    var rep = new MySqlSyslogRepository(log, model, logger, cancellationToken);
                    list.Add(rep.GetPrioritySummary());
                }
                catch (Exception ex)
                {
                    Log(Level.Error, string.Format(Resources.LOG_RESPOSITORY_QUERY_ERROR, log, "Syslog", ex.Message));
                }
            }
            return list;
        }

        /// <summary>
        /// Groups fullPath values by upper-cased host. Unlike the other registry readers, it has no
        /// missing-table handler, so a MySqlException for an absent table reaches the caller.
        /// </summary>
        public Dictionary<string, List<string>> GetTextLogs()
        {
            Dictionary<string, List<string>> results = new Dictionary<string, List<string>>();
            DataTable dt = ExecuteQuery(MySqlResources.QUERY_GET_ALL_TEXT_LOGS);
            foreach (DataRow dr in dt.Rows)
            {
                string host = ((string)dr["host"]).ToUpper();
                string log = (string)dr["fullPath"];
                List<string> logs;
                if (!results.ContainsKey(host))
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
            return results;
        }

        /// <summary>
        /// The host is escaped before being formatted into the SQL text. The first column of each
        /// row is taken as the log path.
        /// </summary>
        public List<string> GetTextLogs(string host)
        {
            List<string> logs = new List<string>();
            DataTable dt = ExecuteQuery(string.Format(MySqlResources.QUERY_GET_HOST_TEXT_LOGS, EscapeString(host)));
            foreach (DataRow dr in dt.Rows)
            {
                logs.Add((string)dr[0]);
            }
            return logs;
        }

        public Task<int> GetTextLogCount()
        {
            return ExecuteQueryIdentityAsync(string.Format(MySqlResources.QUERY_COUNT, "text_logs"));
        }

        /// <summary>
        /// Keys are host names, not paths, so a host with two text logs yields two pairs with the
        /// same key, one count per file.
        /// </summary>
        public List<KeyValuePair<string, int>> GetAllTextLogEntryCounts()
        {
            List<KeyValuePair<string, int>> results = new List<KeyValuePair<string, int>>();

            Dictionary<string, List<string>> query = GetTextLogs();
            foreach (var log in query)
            {
                foreach (string fullPath in log.Value)
                {
                    try
                    {
                        // Each repository is identified by host and full path. Failures are logged
                        // with the path so the failing file can be found.
                        var rep = new MySqlTextLogRepository(log.Key, fullPath, model, logger, cancellationToken);
                        var count = rep.GetEntryCount();
                        results.Add(new KeyValuePair<string, int>(log.Key, count));
                    }
                    catch (Exception ex)
                    {
                        Log(Level.Error, string.Format(Resources.LOG_RESPOSITORY_QUERY_ERROR, log.Key, fullPath, ex.Message));
                    }
                }
            }

            return results;
        }

        /// <summary>
        /// Same host and path fan-out as GetAllTextLogEntryCounts, collecting summaries instead of
        /// counts.
        /// </summary>
        public TableMetaDataModel GetTextLogSummary()
        {
            TableMetaDataModel vms = new TableMetaDataModel();
            Dictionary<string, List<string>> query = GetTextLogs();
            foreach (var log in query)
            {
                foreach (string fullPath in log.Value)
                {
                    try
                    {
                        var rep = new MySqlTextLogRepository(log.Key, fullPath, model, logger, cancellationToken);
                        vms.Add(rep.GetSummary());
                    }
                    catch (Exception ex)
                    {
                        Log(Level.Error, string.Format(Resources.LOG_RESPOSITORY_QUERY_ERROR, log.Key, fullPath, ex.Message));
                    }
                }

            }
            return vms;
        }

        /// <summary>
        /// Groups log names by upper-cased clientId rather than host; a missing table gives an
        /// empty dictionary.
        /// </summary>
        public Dictionary<string, List<string>> GetGraphAuditLogs()
        {
            Dictionary<string, List<string>> results = new Dictionary<string, List<string>>();

            try
            {
                DataTable dt = ExecuteQuery("select * from `graph_audit_logs`");
                foreach (DataRow dr in dt.Rows)
                {
                    string clientId = ((string)dr["clientId"]).ToUpper();
                    string log = (string)dr["log"];
                    List<string> logs;
                    if (!results.ContainsKey(clientId))
                    {
                        logs = new List<string>();
                        results.Add(clientId, logs);
                    }
                    else
                    {
                        logs = results[clientId];
                    }
                    logs.Add(log);
                }
            }
            catch (MySqlException mse)
            {
                if (mse.Number != (int)MySqlErrorCode.NoSuchTable)
                {
                    throw;
                }
            }

            return results;
        }

        /// <summary>
        /// Returns one upper-cased host per SNMP trap row, or an empty list when the table is
        /// absent.
        /// </summary>
        public List<string> GetSnmpTraps()
        {
            List<string> results = new List<string>();

            try
            {
                DataTable dt = ExecuteQuery("select * from `snmptraps`");
                foreach (DataRow dr in dt.Rows)
                {
                    string host = ((string)dr["host"]).ToUpper();
                    results.Add(host);
                }
            }
            catch (MySqlException mse)
            {
                if (mse.Number != (int)MySqlErrorCode.NoSuchTable)
                {
                    throw;
                }
            }

            return results;
        }

        /// <summary>
        /// Maps host names to the names of their monitor templates, resolving ids through the
        /// shared host and template objects. Keys are host.Name as stored, not upper-cased.
        /// </summary>
        public Dictionary<string, List<string>> GetMonitors()
        {
            Dictionary<string, List<string>> results = new Dictionary<string, List<string>>();

            try
            {
                DataTable dt = ExecuteQuery(MySqlResources.QUERY_GET_ALL_MONITORS);
                foreach (DataRow dr in dt.Rows)
                {
                    // The cell is unboxed as long first, because casting a boxed long directly to
                    // uint would throw InvalidCastException.
                    uint hostId = (uint)(long)dr["host_id"];
                    uint templateId = (uint)(long)dr["template_id"];

                    var host = HostsObject.Instance.Get(hostId, false);
                    var template = TemplatesObject.Instance.Get(templateId, false);
                    // Rows whose host or template id no longer resolves are skipped silently.
                    if (host != null && template != null)
                    {
                        if (!results.ContainsKey(host.Name))
                        {
                            List<string> templates = new List<string>()
                            {
                                template.Name
                            };
                            results.Add(host.Name, templates);
                        }
                        else
                        {
                            results[host.Name].Add(template.Name);
                        }
                    }
                }
            }
            catch (MySqlException mse)
            {
                if (mse.Number != (int)MySqlErrorCode.NoSuchTable)
                {
                    throw;
                }
            }

            return results;
        }

        /// <summary>
        /// Each count is awaited in turn, so the three queries run one after another. The SNMP and
        /// graph audit registries are not counted.
        /// </summary>
        private async Task<Dictionary<string, string>> GetAttributes()
        {
            Dictionary<string, string> results = new Dictionary<string, string>();

            var eventLogCount = await GetEventLogCount();
            var syslogCount = await GetSyslogCount();
            var textLogCount = await GetTextLogCount();

            // For example, 3 event logs, 2 syslogs and 5 text logs give a total of 10, stored
            // beside the three separate counts.
            var logCount = eventLogCount + syslogCount + textLogCount;

            results.Add(Resources.REPOSITORY_STATS_LOG_COUNT, logCount.ToIntegerString());
            results.Add(Resources.REPOSITORY_STATS_EVENT_LOG_COUNT, eventLogCount.ToIntegerString());
            results.Add(Resources.REPOSITORY_STATS_SYSLOG_COUNT, syslogCount.ToIntegerString());
            results.Add(Resources.REPOSITORY_STATS_TEXT_LOG_COUNT, textLogCount.ToIntegerString());

            return results;
        }

        /// <summary>
        /// Adds entries in a fixed order: version, database name, size, then the four count
        /// attributes from GetAttributes.
        /// </summary>
        public async Task<MetaDataModel> GetMetaDataAsync()
        {
            MetaDataModel vm = new MetaDataModel();

            // The task is awaited immediately, so the version and size queries do not overlap.
            var versionTask = ExecuteQueryAsync(MySqlResources.QUERY_VERSION);
            foreach (DataRow dr in (await versionTask).Rows)
            {
                vm.MetaData.Add(Resources.VERSION, dr[0]);
                // Only the first row is used, so a second row cannot add a duplicate version
                // entry.
                break;
            }

            vm.MetaData.Add(Resources.DATABASE, Database);

            var sizeTask = ExecuteQueryAsync(string.Format(MySqlResources.QUERY_SIZE, Database));
            foreach (DataRow dr in (await sizeTask).Rows)
            {
                // Reads column index 1 of the size query result as an unsigned 64-bit byte count,
                // which is then shown as a file-size string.
                ulong databaseSize = DBBase.GetUInt64(dr, 1);
                vm.MetaData.Add(Resources.SIZE, databaseSize.ToFileSystemString());
            }

            Dictionary<string, string> attributes = await GetAttributes();
            foreach (var attr in attributes)
            {
                vm.MetaData.Add(attr.Key, attr.Value);
            }

            return vm;
        }

        /// <summary>
        /// Prefixes every message with the class tag and does nothing when no logger was supplied.
        /// </summary>
        private void Log(Level level, string message)
        {
            logger?.Log(level, "[LMMySql] " + message);
        }

        /// <summary>
        /// Static so that the static CreateTable methods can report progress. The table name is
        /// rendered through ToLine on a one-entry dictionary and appended after two spaces.
        /// </summary>
        private static void Log(string table, Action<Level, string> progressCallback)
        {
            Dictionary<string, object> db = new Dictionary<string, object>
            {
                { Resources.TABLE, table }
            };

            string value = db.ToLine();
            progressCallback?.Invoke(Level.Info, Resources.DATABASE_CREATING_TABLE + "  " + value);
        }
    }
}
