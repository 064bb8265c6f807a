/*
 * Manages the SQL Server log repository: it creates the schema on first use, lists which logs
 * exist, and aggregates statistics across them. Initialize runs table-creation steps that each
 * skip a table already present, and the level, facility and priority lookup tables are seeded only
 * when newly created. The query methods read the index tables (event_logs, syslogs, text_logs,
 * graph_audit_logs, snmptraps) and group rows by upper-cased host or client id. Summary methods
 * open a per-log repository for each indexed entry with the same model, logger and token, logging
 * and skipping any entry whose query fails.
 */
using EvriVio;
using ServerManagerLibrary;
using ServerManagerService.LogRepository.SqlServer;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Threading;
using System.Threading.Tasks;
using XPlatformShared;
using XPlatformShared.Data;
using XPlatformWindowsShared.Data;
using IntExt = System.StringExtensions;

namespace ServerManagerService
{
  public class LMSqlServer : SqlServerBase, IRepository
  {
    #region Variables

    /// <summary>
    /// Kept so the per-log repositories built by the summary methods connect with the same settings
    /// as this instance.
    /// </summary>
    private readonly SqlServerDataProviderModel model;

    /// <summary>
    /// Names of the lookup and index tables, used for TableExists checks, as the target of the
    /// insert template, and in progress messages.
    /// </summary>
    private static readonly string TABLE_LEVEL = "level";
    private static readonly string TABLE_FACILITY = "facility";
    private static readonly string TABLE_PRIORITY = "priority";
    private static readonly string TABLE_EVENT_LOGS = "event_logs";
    private static readonly string TABLE_SYSLOGS = "syslogs";
    private static readonly string TABLE_TEXT_LOGS = "text_logs";
    private static readonly string TABLE_GRAPH_AUDIT_LOGS = "graph_audit_logs";
    private static readonly string TABLE_SNMP_TRAPS = "snmptraps";

    private readonly IBaseLogger logger;

    /// <summary>
    /// Handed to every per-log repository constructed here, in addition to being passed to the base
    /// class.
    /// </summary>
    private CancellationToken cancellationToken;

    #endregion

    #region CTOR

    /// <summary>
    /// Unpacks the provider model into the base connection settings, then keeps the model itself
    /// for later per-log repositories.
    /// </summary>
    public LMSqlServer(SqlServerDataProviderModel model, IBaseLogger logger, CancellationToken cancellationToken)
    : base(model.Host, model.Database, model.IntegratedSecurity, model.UserName, model.Pswd, model.ConnectionTimeout, model.CommandTimeout, model.Encrypt, model.Unicode, model.MaxPoolSize, cancellationToken, null)
    {
      this.model = model;
      this.logger = logger;
      this.cancellationToken = cancellationToken;
    }

    #endregion

    #region Methods

    /// <summary>
    /// Creates the lookup tables first, then the log index tables. Each step checks TableExists
    /// first, so calling this again creates only what is missing and never reseeds an existing
    /// table.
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

    #region Static Initialization

    /// <summary>
    /// Static so creation can run against any SqlServerBase connection, not only an LMSqlServer;
    /// the private instance overload below forwards to it. Rows are inserted only in the same call
    /// that creates the table, so an existing table that lacks rows is left as it is.
    /// </summary>
    public static void CreateTable_Level(SqlServerBase db, Action<Level, string> progressCallback)
    {
      if (!db.TableExists(TABLE_LEVEL))
      {
        Log(TABLE_LEVEL, progressCallback);
        db.Execute(SqlServerResources.CREATE_TABLE_LEVEL);
        // Each insert stores the enum's integer value as the id plus a display name; the two audit
        // levels get spaced names instead of their enum member names.
        db.Execute(string.Format(SqlServerResources.INSERT_ID_NAME_REF, TABLE_LEVEL, (int)EventLogEntryType.Error, EventLogEntryType.Error.ToString()));
        db.Execute(string.Format(SqlServerResources.INSERT_ID_NAME_REF, TABLE_LEVEL, (int)EventLogEntryType.Warning, EventLogEntryType.Warning.ToString()));
        db.Execute(string.Format(SqlServerResources.INSERT_ID_NAME_REF, TABLE_LEVEL, (int)EventLogEntryType.Information, EventLogEntryType.Information.ToString()));
        db.Execute(string.Format(SqlServerResources.INSERT_ID_NAME_REF, TABLE_LEVEL, (int)EventLogEntryType.SuccessAudit, "Audit Success"));
        db.Execute(string.Format(SqlServerResources.INSERT_ID_NAME_REF, TABLE_LEVEL, (int)EventLogEntryType.FailureAudit, "Audit Failure"));
      }
    }
    private void CreateTable_Level(Action<Level, string> progressCallback)
    {
      CreateTable_Level(this, progressCallback);
    }

    public static void CreateTable_Facility(SqlServerBase db, Action<Level, string> progressCallback)
    {
      if (!db.TableExists(TABLE_FACILITY))
      {
        Log(TABLE_FACILITY, progressCallback);
        db.Execute(SqlServerResources.CREATE_TABLE_FACILITY);
        // One row per Facility enum member, with the id from its integer value and the name from
        // ToString, so a newly added member appears only in tables created afterwards.
        foreach (Facility f in Enum.GetValues(typeof(Facility)))
        {
          db.Execute(string.Format(SqlServerResources.INSERT_ID_NAME_REF, TABLE_FACILITY, (int)f, f.ToString()));
        }
      }
    }
    private void CreateTable_Facility(Action<Level, string> progressCallback)
    {
      CreateTable_Facility(this, progressCallback);
    }

    public static void CreateTable_Priority(SqlServerBase db, Action<Level, string> progressCallback)
    {
      if (!db.TableExists(TABLE_PRIORITY))
      {
        Log(TABLE_PRIORITY, progressCallback);
        db.Execute(SqlServerResources.CREATE_TABLE_PRIORITY);
        // Same seeding as for facilities, driven by the Priority enum.
        foreach (Priority p in Enum.GetValues(typeof(Priority)))
        {
          db.Execute(string.Format(SqlServerResources.INSERT_ID_NAME_REF, TABLE_PRIORITY, (int)p, p.ToString()));
        }
      }
    }
    private void CreateTable_Priority(Action<Level, string> progressCallback)
    {
      CreateTable_Priority(this, progressCallback);
    }

    /// <summary>
    /// Unlike the lookup tables, the index tables are created with no seed rows.
    /// </summary>
    private void CreateTable_EventLogs(Action<Level, string> progressCallback)
    {
      if (!TableExists(TABLE_EVENT_LOGS))
      {
        Log(TABLE_EVENT_LOGS, progressCallback);
        Execute(SqlServerResources.CREATE_TABLE_EVENT_LOGS);
      }
    }

    private void CreateTable_Syslogs(Action<Level, string> progressCallback)
    {
      if (!TableExists(TABLE_SYSLOGS))
      {
        Log(TABLE_SYSLOGS, progressCallback);
        Execute(SqlServerResources.CREATE_TABLE_SYSLOGS);
      }
    }

    private void CreateTable_TextLogs(Action<Level, string> progressCallback)
    {
      if (!TableExists(TABLE_TEXT_LOGS))
      {
        Log(TABLE_TEXT_LOGS, progressCallback);
        Execute(SqlServerResources.CREATE_TABLE_TEXT_LOGS);
      }
    }

    private void CreateTable_GraphAuditLogs(Action<Level, string> progressCallback)
    {
      if (!TableExists(TABLE_GRAPH_AUDIT_LOGS))
      {
        Log(TABLE_GRAPH_AUDIT_LOGS, progressCallback);
        Execute(SqlServerResources.CREATE_TABLE_GRAPH_AUDIT_LOGS);
      }
    }

    private void CreateTable_SnmpTraps(Action<Level, string> progressCallback)
    {
      if (!TableExists(TABLE_SNMP_TRAPS))
      {
        Log(TABLE_SNMP_TRAPS, progressCallback);
        Execute(SqlServerResources.CREATE_TABLE_SNMP_TRAPS);
      }
    }

    #endregion

    #region Methods - Event Logs

    /// <summary>
    /// Groups event_logs rows into host → list of log names. Hosts are upper-cased, so rows for
    /// "web1" and "WEB1" merge under "WEB1", keeping their logs in the order the rows are read.
    /// </summary>
    public Dictionary<string, List<string>> GetEventLogs()
    {
      Dictionary<string, List<string>> logs = new Dictionary<string, List<string>>();

      try
      {
        DataTable dt = ExecuteQuery("select * from event_logs");
        foreach (DataRow dr in dt.Rows)
        {
          string host = ((string)dr["host"]).ToUpper();
          string log = (string)dr["log"];

          List<string> currLogs;
          if (!logs.ContainsKey(host))
          {
            currLogs = new List<string>();
            logs.Add(host, currLogs);
          }
          else currLogs = logs[host];
          currLogs.Add(log);
        }
      }
      catch (SqlException ex)
      {
        // SQL Server error 208 is an invalid object name. Swallowing it makes a missing event_logs
        // table yield an empty dictionary, while any other SQL error is rethrown.
        if (ex.Number != 208) throw;
      }

      return logs;
    }

    public Task<int> GetEventLogCount()
    {
      // Formats the shared count query for event_logs and returns its task without awaiting it.
      return ExecuteQueryIdentityAsync(string.Format(SqlServerResources.QUERY_COUNT, "event_logs"));
    }

    public List<string> GetEventLogTableNames()
    {
      List<string> logNames = new List<string>();

      DataTable dt = ExecuteQuery(SqlServerResources.QUERY_GET_ALL_EVENT_LOGS);
      foreach (DataRow dr in dt.Rows)
      {
        string host = ((string)dr["host"]).ToUpper();
        string log = (string)dr["log"];
        // Per-log table names follow host_evt_log. For example, host "srv1" with log "System"
        // gives "SRV1_evt_System" before EscapeTableName is applied.
        string table = EscapeTableName(string.Format("{0}_evt_{1}", host, log));

        logNames.Add(table);
      }

      return logNames;
    }

    /// <summary>
    /// Asks each listed event log's own repository for its summary and merges the results. A
    /// failure on one log is logged with its host and log name and that log is skipped, so the
    /// result may cover only some of the logs.
    /// </summary>
    public TableMetaDataModel GetEventLogSummary()
    {
      TableMetaDataModel summary = new TableMetaDataModel();
      Dictionary<string, List<string>> logs = GetEventLogs();
      foreach (KeyValuePair<string, List<string>> log in logs)
      {
        foreach (string entry in log.Value)
        {
          try
          {
            summary.Add((new SqlServerEventLogRepository(log.Key, entry, model, logger, cancellationToken)).GetSummary());
          }
          catch (Exception ex)
          {
            this.Log(Level.Error, string.Format(Resources.LOG_RESPOSITORY_QUERY_ERROR, log.Key, entry, ex.Message));
            continue;
          }
        }
      }

      return summary;
    }

    /// <summary>
    /// Same per-log loop as GetEventLogSummary, merging level counts instead of table metadata.
    /// </summary>
    public EventLogLevelSummary GetEventLogLevelSummary()
    {
      EventLogLevelSummary summary = new EventLogLevelSummary();
      Dictionary<string, List<string>> logs = GetEventLogs();
      foreach (KeyValuePair<string, List<string>> log in logs)
      {
        foreach (string entry in log.Value)
        {
          try
          {
            summary.Add((new SqlServerEventLogRepository(log.Key, entry, model, logger, cancellationToken)).GetLevelSummary());
          }
          catch (Exception ex)
          {
            this.Log(Level.Error, string.Format(Resources.LOG_RESPOSITORY_QUERY_ERROR, log.Key, entry, ex.Message));
            continue;
          }
        }
      }

      return summary;
    }

    #endregion

    #region Methods - Syslogs

    /// <summary>
    /// Returns one upper-cased host per syslogs row. As with event logs, a missing table gives an
    /// empty list.
    /// </summary>
    public List<string> GetSyslogs()
    {
      List<string> hosts = new List<string>();

      try
      {
        DataTable dt = ExecuteQuery("select * from syslogs");
        foreach (DataRow dr in dt.Rows)
        {
          string host = ((string)dr["host"]).ToUpper();
          hosts.Add(host);
        }
      }
      catch (SqlException ex)
      {
        if (ex.Number != 208) throw;
      }

      return hosts;
    }

    public Task<int> GetSyslogCount()
    {
      return ExecuteQueryIdentityAsync(string.Format(SqlServerResources.QUERY_COUNT, "syslogs"));
    }

    public List<string> GetSyslogTableNames()
    {
      List<string> logNames = new List<string>();

      DataTable dt = ExecuteQuery(SqlServerResources.QUERY_GET_ALL_SYSLOGS);
      foreach (DataRow dr in dt.Rows)
      {
        string host = ((string)dr["host"]).ToUpper();
        // Syslog tables are per host only: host "srv1" maps to "SRV1_syslog" before escaping.
        string tableName = EscapeTableName(string.Format("{0}_syslog", host));

        logNames.Add(tableName);
      }

      return logNames;
    }

    public TableMetaDataModel GetSyslogSummary()
    {
      TableMetaDataModel summary = new TableMetaDataModel();
      List<string> logs = GetSyslogs();
      foreach (string log in logs)
      {
        try
        {
          summary.Add((new SqlServerSyslogRepository(log, model, logger, cancellationToken)).GetSummary());
        }
        catch (Exception ex)
        {
          this.Log(Level.Error, string.Format(Resources.LOG_RESPOSITORY_QUERY_ERROR, log, "Syslog", ex.Message));
          continue;
        }
      }

      return summary;
    }

    /// <summary>
    /// Pairs each syslog host with its entry count. Hosts whose count query throws are logged and
    /// left out of the list.
    /// </summary>
    public List<KeyValuePair<string, int>> GetSyslogHostSummary()
    {
      List<KeyValuePair<string, int>> summary = new List<KeyValuePair<string, int>>();
      List<string> logs = GetSyslogs();
      foreach (string log in logs)
      {
        try
        {
          int counter = (new SqlServerSyslogRepository(log, model, logger, cancellationToken)).GetEntryCount();
          summary.Add(new KeyValuePair<string, int>(log, counter));
        }
        catch (Exception ex)
        {
          this.Log(Level.Error, string.Format(Resources.LOG_RESPOSITORY_QUERY_ERROR, log, "Syslog", ex.Message));
          continue;
        }
      }
      return summary;
    }

    /// <summary>
    /// Merges facility counts from each host's syslog repository, skipping hosts whose query fails.
    /// </summary>
    public SyslogFacilitySummary GetSyslogFacilitySummary()
    {
      SyslogFacilitySummary summary = new SyslogFacilitySummary();
      List<string> logs = GetSyslogs();
      foreach (string log in logs)
      {
        try
        {
          summary.Add((new SqlServerSyslogRepository(log, model, logger, cancellationToken)).GetFacilitySummary());
        }
        catch (Exception ex)
        {
          this.Log(Level.Error, string.Format(Resources.LOG_RESPOSITORY_QUERY_ERROR, log, "Syslog", ex.Message));
          continue;
        }
      }

      return summary;
    }

    public SyslogPrioritySummary GetSyslogPrioritySummary()
    {
      SyslogPrioritySummary summary = new SyslogPrioritySummary();
      List<string> logs = GetSyslogs();
      foreach (string log in logs)
      {
        try
        {
          summary.Add((new SqlServerSyslogRepository(log, model, logger, cancellationToken)).GetPrioritySummary());
        }
        catch (Exception ex)
        {
          this.Log(Level.Error, string.Format(Resources.LOG_RESPOSITORY_QUERY_ERROR, log, "Syslog", ex.Message));
          continue;
        }
      }

      return summary;
    }

    #endregion

    #region Methods - Text Logs

    /// <summary>
    /// Groups text_logs rows into host → list of full file paths. No SqlException is caught here,
    /// so a query failure, including a missing table, reaches the caller.
    /// </summary>
    public Dictionary<string, List<string>> GetTextLogs()
    {
      Dictionary<string, List<string>> files = new Dictionary<string, List<string>>();

      DataTable dt = ExecuteQuery(SqlServerResources.QUERY_GET_ALL_TEXT_LOGS);
      foreach (DataRow dr in dt.Rows)
      {
        string host = ((string)dr["host"]).ToUpper();
        string fullPath = (string)dr["fullPath"];

        List<string> currFiles;
        if (!files.ContainsKey(host))
        {
          currFiles = new List<string>();
          files.Add(host, currFiles);
        }
        else currFiles = files[host];
        currFiles.Add(fullPath);
      }

      return files;
    }

    public List<string> GetTextLogs(string host)
    {
      List<string> files = new List<string>();

      // The host goes through EscapeString before it is formatted into the query text. Only the
      // first column of each returned row is read.
      DataTable dt = ExecuteQuery(string.Format(SqlServerResources.QUERY_GET_HOST_TEXT_LOGS, EscapeString(host)));
      foreach (DataRow dr in dt.Rows)
      {
        files.Add((string)dr[0]);
      }

      return files;
    }

    public Task<int> GetTextLogCount()
    {
      return ExecuteQueryIdentityAsync(string.Format(SqlServerResources.QUERY_COUNT, "text_logs"));
    }

    /// <summary>
    /// Unlike the other table-name methods, this one reads the table name as stored in each row
    /// instead of building it from the host.
    /// </summary>
    private List<string> GetTextLogTableNames()
    {
      List<string> logNames = new List<string>();

      DataTable dt = ExecuteQuery(SqlServerResources.QUERY_GET_ALL_TEXT_LOGS);
      foreach (DataRow dr in dt.Rows)
      {
        string tableName = (string)dr["tableName"];

        logNames.Add(tableName);
      }

      return logNames;
    }

    /// <summary>
    /// Yields one pair per text file, keyed by host, so a host with three files produces three
    /// pairs under the same key.
    /// </summary>
    public List<KeyValuePair<string, int>> GetAllTextLogEntryCounts()
    {
      List<KeyValuePair<string, int>> summary = new List<KeyValuePair<string, int>>();
      Dictionary<string, List<string>> logs = GetTextLogs();
      foreach (KeyValuePair<string, List<string>> log in logs)
      {
        foreach (string entry in log.Value)
        {
          try
          {
            int counter = (new SqlServerTextLogRepository(log.Key, entry, model, logger, cancellationToken)).GetEntryCount();
            summary.Add(new KeyValuePair<string, int>(log.Key, counter));
          }
          catch (Exception ex)
          {
            this.Log(Level.Error, string.Format(Resources.LOG_RESPOSITORY_QUERY_ERROR, log.Key, entry, ex.Message));
            continue;
          }
        }
      }
      return summary;
    }

    public TableMetaDataModel GetTextLogSummary()
    {
      TableMetaDataModel summary = new TableMetaDataModel();
      Dictionary<string, List<string>> logs = GetTextLogs();
      foreach (KeyValuePair<string, List<string>> log in logs)
      {
        foreach (string entry in log.Value)
        {
          try
          {
            summary.Add((new SqlServerTextLogRepository(log.Key, entry, model, logger, cancellationToken)).GetSummary());
          }
          catch (Exception ex)
          {
            this.Log(Level.Error, string.Format(Resources.LOG_RESPOSITORY_QUERY_ERROR, log.Key, entry, ex.Message));
            continue;
          }
        }
      }

      return summary;
    }

    #endregion

    #region Methods - Graph Audit Logs

    /// <summary>
    /// Same grouping as GetEventLogs, but keyed by the upper-cased client id from graph_audit_logs.
    /// </summary>
    public Dictionary<string, List<string>> GetGraphAuditLogs()
    {
      Dictionary<string, List<string>> logs = new Dictionary<string, List<string>>();

      try
      {
        DataTable dt = ExecuteQuery("select * from graph_audit_logs");
        foreach (DataRow dr in dt.Rows)
        {
          string clientId = ((string)dr["clientId"]).ToUpper();
          string log = (string)dr["log"];

          List<string> currLogs;
          if (!logs.ContainsKey(clientId))
          {
            currLogs = new List<string>();
            logs.Add(clientId, currLogs);
          }
          else currLogs = logs[clientId];
          currLogs.Add(log);
        }
      }
      catch (SqlException ex)
      {
        if (ex.Number != 208) throw;
      }

      return logs;
    }

    /// <summary>
    /// Returns one upper-cased host per snmptraps row; a missing table gives an empty list.
    /// </summary>
    public List<string> GetSnmpTraps()
    {
      List<string> hosts = new List<string>();

      try
      {
        DataTable dt = ExecuteQuery("select * from snmptraps");
        foreach (DataRow dr in dt.Rows)
        {
          string host = ((string)dr["host"]).ToUpper();
          hosts.Add(host);
        }
      }
      catch (SqlException ex)
      {
        if (ex.Number != 208) throw;
      }

      return hosts;
    }

    #endregion

    /// <summary>
    /// Maps host name → template names. The ids are unboxed as long and then narrowed to uint, so
    /// the columns must come back as 64-bit values or the cast throws. Ids that the hosts or
    /// templates singletons cannot resolve are skipped silently. A host with several templates gets
    /// them appended in row order.
    /// </summary>
    public Dictionary<string, List<string>> GetMonitors()
    {
      Dictionary<string, List<string>> hostTemplates = new Dictionary<string, List<string>>();

      try
      {
        DataTable dt = ExecuteQuery(SqlServerResources.QUERY_GET_ALL_MONITORS);
        foreach (DataRow row in dt.Rows)
        {
          uint id_host = (uint)(long)row["host_id"];
          uint id_template = (uint)(long)row["template_id"];
          HostModel hostModel = HostsObject.Instance.Get(id_host, false);
          TemplateModel templateModel = TemplatesObject.Instance.Get(id_template, false);
          if (hostModel != null && templateModel != null)
          {
            if (!hostTemplates.ContainsKey(hostModel.Name))
            {
              List<string> templates = new List<string>();
              templates.Add(templateModel.Name);
              hostTemplates.Add(hostModel.Name, templates);
            }
            else hostTemplates[hostModel.Name].Add(templateModel.Name);
          }
        }
      }
      catch (SqlException ex)
      {
        if (ex.Number != 208) throw;
      }

      return hostTemplates;
    }

    /// <summary>
    /// Awaits the three counts one after another and adds their total. For example, 4 event logs, 2
    /// syslogs and 1 text log give a log count of 7. All values are stored as integer strings.
    /// </summary>
    private async Task<Dictionary<string, string>> GetAttributes()
    {
      Dictionary<string, string> results = new Dictionary<string, string>();

      int eventLogCount = await GetEventLogCount();
      int syslogCount = await GetSyslogCount();
      int textLogCount = await GetTextLogCount();
      int logCount = eventLogCount + syslogCount + textLogCount;

      results.Add(Resources.REPOSITORY_STATS_LOG_COUNT, IntExt.ToIntegerString(logCount));
      results.Add(Resources.REPOSITORY_STATS_EVENT_LOG_COUNT, IntExt.ToIntegerString(eventLogCount));
      results.Add(Resources.REPOSITORY_STATS_SYSLOG_COUNT, IntExt.ToIntegerString(syslogCount));
      results.Add(Resources.REPOSITORY_STATS_TEXT_LOG_COUNT, IntExt.ToIntegerString(textLogCount));

      return results;
    }

    /// <summary>
    /// Lists the columns whose widths the caller should check or alter. Message columns get 4000
    /// when Unicode and 8000 otherwise, the non-max limits for nvarchar and varchar, which are both
    /// 8000 bytes.
    /// </summary>
    public List<TableColumnToAlter> GetTablesToUpdate()
    {
      int messageLength = model.Unicode ? 4000 : 8000;

      List<TableColumnToAlter> tables = new List<TableColumnToAlter>();
      // The index-table entries carry their own alter script and are added only for Unicode. Each
      // is placed ahead of the per-log table entries that follow it.
      if (model.Unicode) tables.Add(new TableColumnToAlter(TABLE_EVENT_LOGS, "log", 256, SqlServerResources.TABLE_ALTER_EVENT_LOGS));

      List<string> eventLogs = GetEventLogTableNames();
      foreach (string table in eventLogs)
      {
        tables.Add(new TableColumnToAlter(table, "source", 256));
        tables.Add(new TableColumnToAlter(table, "category", 256));
        tables.Add(new TableColumnToAlter(table, "message", messageLength));
        tables.Add(new TableColumnToAlter(table, "user", 128));
        tables.Add(new TableColumnToAlter(table, "notes", 4000));
      }

      List<string> syslogs = GetSyslogTableNames();
      foreach (string table in syslogs)
      {
        tables.Add(new TableColumnToAlter(table, "message", messageLength));
        tables.Add(new TableColumnToAlter(table, "notes", 4000));
      }

      if (model.Unicode) tables.Add(new TableColumnToAlter(TABLE_TEXT_LOGS, "fullPath", 512, SqlServerResources.TABLE_ALTER_TEXT_LOGS));

      List<string> textLogs = GetTextLogTableNames();
      foreach (string table in textLogs)
      {
        tables.Add(new TableColumnToAlter(table, "message", messageLength));
        tables.Add(new TableColumnToAlter(table, "notes", 4000));
      }

      return tables;
    }

    /// <summary>
    /// Builds the repository's metadata in this order: version and edition, database name, size,
    /// table count, and the log counts from GetAttributes.
    /// </summary>
    public async Task<MetaDataModel> GetMetaDataAsync()
    {
      MetaDataModel vm = new MetaDataModel();

      DataTable versionResult = await ExecuteQueryAsync(SqlServerResources.QUERY_VERSION);
      // Version and edition are read from column 3 of rows 1 and 3, so the query must return at
      // least four rows in that layout.
      string version = GetString(versionResult.Rows[1], 3);
      string edition = GetString(versionResult.Rows[3], 3);
      vm.MetaData.Add(Resources.VERSION, version + " " + edition);

      vm.MetaData.Add(Resources.DATABASE, Database);

      // The database size is returned in 8-kilobyte pages.
      // https://msdn.microsoft.com/en-us/library/ff877516.aspx
      DataTable dt = await ExecuteQueryAsync(string.Format(SqlServerResources.QUERY_SIZE, Database));
      // Only the first row is used; the loop breaks after it. For example, 1280 pages × 8192 gives
      // 10,485,760 bytes before formatting.
      foreach (DataRow dr in dt.Rows)
      {
        ulong size = GetUInt64(dr, 1);
        size *= 8 * 1024;
        vm.MetaData.Add(Resources.SIZE, StringExtensions.ToFileSystemString(size));
        break;
      }

      // The table count runs synchronously, unlike the awaited queries around it.
      int tables = ExecuteQueryIdentity(string.Format(SqlServerResources.QUERY_TABLE_COUNT));
      vm.MetaData.Add(Resources.TABLES, tables);

      Dictionary<string, string> attributes = await GetAttributes();
      foreach (KeyValuePair<string, string> kvp in attributes) vm.MetaData.Add(kvp.Key, kvp.Value);

      return vm;
    }

    /// <summary>
    /// Prefixes each message with the class name so entries from this repository can be told apart
    /// in the shared logger.
    /// </summary>
    private void Log(Level level, string message)
    {
      this.logger.Log(level, string.Format("[{0}] {1}", nameof(LMSqlServer), message));
    }

    /// <summary>
    /// Reports table creation through the optional callback at Info level. With a null callback
    /// nothing is reported, but creation still proceeds.
    /// </summary>
    private static void Log(string table, Action<Level, string> progressCallback)
    {
      Dictionary<string, object> tokens = new Dictionary<string, object>();
      tokens.Add(Resources.TABLE, table);
      string status = tokens.ToLine();
      progressCallback?.Invoke(Level.Info, Resources.DATABASE_CREATING_TABLE + "  " + status);
    }

    #endregion
  }
}
