namespace ServerManagerService.LogRepository.Sqlite
{
    /// <summary>
    /// The SQL of the SQLite log databases, as string.Format templates ({0} is the table unless a
    /// template says otherwise). Values come in already formatted: dates as ticks (SqliteBase.Format,
    /// INTEGER columns), text through SqliteBase.FormatString (quoted) or SqliteBase.EscapeString
    /// (quotes doubled, the template quotes it). Inserts end with the new row's id.
    ///
    /// Tables: the lookup tables level, facility and priority (id, name); the index tables event_logs
    /// (host, log), syslogs (host), text_logs (host, fullPath, tableName), graph_audit_logs
    /// (clientId, log), snmptraps (host) and monitors (host_id, template_id, tableName); one table per
    /// log with id, date, flag, notes, the columns of its log type and the template columns; audit and
    /// audit_comments.
    /// </summary>
    public static class SqliteResources
    {
        private const string ENTRY_COLUMNS = "[id] INTEGER PRIMARY KEY AUTOINCREMENT, [date] INTEGER NOT NULL, [flag] INTEGER NOT NULL DEFAULT 0, [notes] TEXT NULL";
        private const string NEW_ID = "; select last_insert_rowid();";

        // lookup tables
        public const string CREATE_TABLE_LEVEL = "create table if not exists [level] ([id] INTEGER PRIMARY KEY, [name] TEXT NOT NULL)";
        public const string CREATE_TABLE_FACILITY = "create table if not exists [facility] ([id] INTEGER PRIMARY KEY, [name] TEXT NOT NULL)";
        public const string CREATE_TABLE_PRIORITY = "create table if not exists [priority] ([id] INTEGER PRIMARY KEY, [name] TEXT NOT NULL)";
        /// <summary>{0} table, {1} id, {2} name</summary>
        public const string INSERT_ID_NAME_REF = "insert or ignore into [{0}] ([id], [name]) values ({1}, '{2}')";

        // index tables
        public const string CREATE_TABLE_EVENT_LOGS = "create table if not exists [event_logs] ([host] TEXT NOT NULL, [log] TEXT NOT NULL, primary key ([host], [log]))";
        public const string CREATE_TABLE_SYSLOGS = "create table if not exists [syslogs] ([host] TEXT NOT NULL PRIMARY KEY)";
        public const string CREATE_TABLE_TEXT_LOGS = "create table if not exists [text_logs] ([host] TEXT NOT NULL, [fullPath] TEXT NOT NULL, [tableName] TEXT NOT NULL, primary key ([host], [fullPath]))";
        public const string CREATE_TABLE_GRAPH_AUDIT_LOGS = "create table if not exists [graph_audit_logs] ([clientId] TEXT NOT NULL, [log] TEXT NOT NULL, primary key ([clientId], [log]))";
        public const string CREATE_TABLE_SNMP_TRAPS_INDEX = "create table if not exists [snmptraps] ([host] TEXT NOT NULL PRIMARY KEY)";
        public const string CREATE_TABLE_MONITORS = "create table if not exists [monitors] ([host_id] INTEGER NOT NULL, [template_id] INTEGER NOT NULL, [tableName] TEXT NOT NULL, primary key ([host_id], [template_id]))";

        /// <summary>{0} host, {1} log (escaped)</summary>
        public const string QUERY_EVENTLOG_INDEX_EXISTS = "select count(*) from [event_logs] where [host] = '{0}' and [log] = '{1}'";
        public const string INSERT_EVENTLOG_INDEX = "insert or ignore into [event_logs] ([host], [log]) values ('{0}', '{1}')";
        public const string DELETE_EVENTLOG_INDEX = "delete from [event_logs] where [host] = '{0}' and [log] = '{1}'";

        /// <summary>{0} host (escaped)</summary>
        public const string QUERY_SYSLOG_INDEX_EXISTS = "select count(*) from [syslogs] where [host] = '{0}'";
        public const string INSERT_SYSLOG_INDEX = "insert or ignore into [syslogs] ([host]) values ('{0}')";
        public const string DELETE_SYSLOG_INDEX = "delete from [syslogs] where [host] = '{0}'";

        /// <summary>{0} host, {1} full path (escaped); INSERT: {2} table</summary>
        public const string QUERY_TEXTLOG_TABLENAME = "select [tableName] from [text_logs] where [host] = '{0}' and [fullPath] = '{1}'";
        public const string INSERT_TEXTLOG_INDEX = "insert or ignore into [text_logs] ([host], [fullPath], [tableName]) values ('{0}', '{1}', '{2}')";
        /// <summary>{0} host, {1} full path (escaped)</summary>
        public const string DELETE_TEXTLOG_INDEX = "delete from [text_logs] where [host] = '{0}' and [fullPath] = '{1}'";
        /// <summary>{0} host (escaped)</summary>
        public const string QUERY_GET_HOST_TEXT_LOGS = "select [fullPath] from [text_logs] where [host] = '{0}' order by [fullPath]";

        /// <summary>{0} client id, {1} log (escaped)</summary>
        public const string QUERY_GRAPH_AUDIT_LOG_INDEX_EXISTS = "select count(*) from [graph_audit_logs] where [clientId] = '{0}' and [log] = '{1}'";
        public const string INSERT_GRAPH_AUDIT_LOG_INDEX = "insert or ignore into [graph_audit_logs] ([clientId], [log]) values ('{0}', '{1}')";
        public const string DELETE_GRAPH_AUDIT_LOG_INDEX = "delete from [graph_audit_logs] where [clientId] = '{0}' and [log] = '{1}'";

        /// <summary>{0} host (escaped)</summary>
        public const string QUERY_SNMP_TRAP_INDEX_EXISTS = "select count(*) from [snmptraps] where [host] = '{0}'";
        public const string INSERT_SNMP_TRAP_INDEX = "insert or ignore into [snmptraps] ([host]) values ('{0}')";
        public const string DELETE_SNMP_TRAP_INDEX = "delete from [snmptraps] where [host] = '{0}'";

        /// <summary>{0} host id, {1} template id; INSERT: {2} table</summary>
        public const string QUERY_MONITOR_TABLENAME = "select [tableName] from [monitors] where [host_id] = {0} and [template_id] = {1}";
        public const string INSERT_MONITOR_INDEX = "insert or ignore into [monitors] ([host_id], [template_id], [tableName]) values ({0}, {1}, '{2}')";
        public const string DELETE_MONITOR_INDEX = "delete from [monitors] where [host_id] = {0} and [template_id] = {1}";

        // log tables
        public const string CREATE_TABLE_EVENTLOG = "create table if not exists [{0}] (" + ENTRY_COLUMNS + ", [host] TEXT NULL, [level_id] INTEGER NOT NULL, [source] TEXT NULL, [category] TEXT NULL, [eventId] INTEGER NOT NULL, [user] TEXT NULL, [message] TEXT NULL, [data] BLOB NULL, [categoryId] INTEGER NOT NULL DEFAULT 0, [insertionStrings] BLOB NULL)";
        public const string CREATE_TABLE_SYSLOG = "create table if not exists [{0}] (" + ENTRY_COLUMNS + ", [host] TEXT NULL, [priority] INTEGER NOT NULL, [facility] INTEGER NOT NULL, [message] TEXT NULL)";
        public const string CREATE_TABLE_TEXTLOG = "create table if not exists [{0}] (" + ENTRY_COLUMNS + ", [message] TEXT NULL)";
        public const string CREATE_TABLE_GRAPH_AUDIT_LOG = "create table if not exists [{0}] (" + ENTRY_COLUMNS + ", [status] TEXT NULL, [correlationId] TEXT NULL, [metaData] TEXT NULL, [json] TEXT NULL)";
        public const string CREATE_TABLE_SNMP_TRAPS = "create table if not exists [{0}] (" + ENTRY_COLUMNS + ", [host] TEXT NULL, [trapOid] TEXT NULL, [oid] TEXT NULL, [dataType] INTEGER NOT NULL DEFAULT 0, [value] TEXT NULL)";
        public const string CREATE_TABLE_MONITOR = "create table if not exists [{0}] (" + ENTRY_COLUMNS + ")";
        /// <summary>{0} table, {1} index name</summary>
        public const string CREATE_INDEX_DATE = "create index if not exists [{1}] on [{0}] ([date])";
        /// <summary>{0} table, {1} column, {2} type</summary>
        public const string ALTER_TABLE_ADD_COLUMN = "alter table [{0}] add column [{1}] {2}";

        /// <summary>
        /// {0} table, {1} host (escaped), {2} level, {3} source, {4} category, {5} event id, {6} user,
        /// {7} message, {8} data, {9} category id, {10} insertion strings, {11} date, {12} template
        /// column names, {13} their values
        /// </summary>
        public const string INSERT_EVENTLOG_ENTRY = "insert into [{0}] ([host], [level_id], [source], [category], [eventId], [user], [message], [data], [categoryId], [insertionStrings], [date]{12}) values ('{1}', {2}, {3}, {4}, {5}, {6}, {7}, {8}, {9}, {10}, {11}{13})" + NEW_ID;
        /// <summary>{0} table, {1} host (escaped), {2} priority, {3} facility, {4} message, {5} date, {6} column names, {7} values</summary>
        public const string INSERT_SYSLOG_ENTRY = "insert into [{0}] ([host], [priority], [facility], [message], [date]{6}) values ('{1}', {2}, {3}, {4}, {5}{7})" + NEW_ID;
        /// <summary>{0} table, {1} message, {2} date, {3} column names, {4} values</summary>
        public const string INSERT_TEXTLOG_ENTRY = "insert into [{0}] ([message], [date]{3}) values ({1}, {2}{4})" + NEW_ID;
        /// <summary>{0} table, {1} status, {2} correlation id, {3} metadata, {4} json, {5} date, {6} column names, {7} values</summary>
        public const string INSERT_GRAPH_AUDIT_LOG_ENTRY = "insert into [{0}] ([status], [correlationId], [metaData], [json], [date]{6}) values ({1}, {2}, {3}, {4}, {5}{7})" + NEW_ID;
        /// <summary>{0} table, {1} host (escaped), {2} trap oid, {3} oid, {4} data type, {5} value, {6} date</summary>
        public const string INSERT_SNMP_TRAP_ENTRY = "insert into [{0}] ([host], [trapOid], [oid], [dataType], [value], [date]) values ('{1}', {2}, {3}, {4}, {5}, {6})" + NEW_ID;
        /// <summary>{0} table, {1} date, {2} column names, {3} values</summary>
        public const string INSERT_DATAROW_ENTRY = "insert into [{0}] ([date]{2}) values ({1}{3})" + NEW_ID;

        // reading: newest first
        public const string QUERY_GET_ALL = "select * from [{0}]";
        public const string QUERY_COUNT = "select count(*) from [{0}]";
        /// <summary>{0} table, {1} start (incl.), {2} end (excl.)</summary>
        public const string QUERY_COUNT_YESTERDAY = "select count(*) from [{0}] where [date] >= {1} and [date] < {2}";
        public const string QUERY_ENTRIES = "select * from [{0}] order by [date] desc, [id] desc";
        /// <summary>{0} table, {1} latest date</summary>
        public const string QUERY_ENTRIES_DATE = "select * from [{0}] where [date] <= {1} order by [date] desc, [id] desc";
        /// <summary>{0} table, {1} oldest date, {2} latest date</summary>
        public const string QUERY_ENTRIES_DATE_RANGE = "select * from [{0}] where [date] >= {1} and [date] <= {2} order by [date] desc, [id] desc";
        /// <summary>{0} table, {1} offset (0 = newest), {2} count</summary>
        public const string QUERY_ENTRIES_RANGE = "select * from [{0}] order by [date] desc, [id] desc limit {2} offset {1}";
        /// <summary>
        /// {0} table, {1} date: the position (1 = newest) of the newest entry at or before the date,
        /// or 0 when there is none.
        /// </summary>
        public const string QUERY_START_POSITION = "select case when exists (select 1 from [{0}] where [date] <= {1}) then (select count(*) from [{0}] where [date] > {1}) + 1 else 0 end";
        public const string QUERY_LATEST_ENTRY = "select * from [{0}] order by [date] desc, [id] desc limit 1";
        /// <summary>{0} table, {1} date</summary>
        public const string QUERY_LATEST_ENTRIES = "select * from [{0}] where [date] = {1} order by [id] desc";
        public const string QUERY_OLDEST_ENTRY_DATE = "select [date] from [{0}] order by [date] asc limit 1";
        /// <summary>{0} table, {1} an hour before the cut, {2} the cut: the entries older than the cut</summary>
        public const string QUERY_LOG_ENTRIES_DATE_NO_ORDERBY = "select * from [{0}] where [date] < {2}";

        /// <summary>{0} table, {1} the where clause (" where ..."), or nothing</summary>
        public const string QUERY_EVENT_LOG_ENTRIES = "select * from [{0}]{1} order by [date] desc, [id] desc";
        /// <summary>{0} table, {1} latest date, {2} more conditions (" and ...")</summary>
        public const string QUERY_EVENT_LOG_ENTRIES_DATE = "select * from [{0}] where [date] <= {1}{2} order by [date] desc, [id] desc";
        /// <summary>{0} table, {1} oldest date, {2} latest date, {3} more conditions (" and ...")</summary>
        public const string QUERY_EVENT_LOG_ENTRIES_DATE_RANGE = "select * from [{0}] where [date] >= {1} and [date] <= {2}{3} order by [date] desc, [id] desc";
        /// <summary>{0} table, {1} the event id condition, {2} oldest date, {3} latest date</summary>
        public const string QUERY_EVENTLOG_EVENT_IDS = "select * from [{0}] where {1} and [date] >= {2} and [date] <= {3} order by [date] desc, [id] desc";

        // changing
        /// <summary>{0} table, {1} an hour before the cut, {2} the cut</summary>
        public const string DELETE_OLD_ENTRIES = "delete from [{0}] where [date] < {2}";
        /// <summary>{0} table, {1} id</summary>
        public const string DELETE_LOG_ENTRY = "delete from [{0}] where [id] = {1}";
        /// <summary>{0} table, {1} notes, {2} id</summary>
        public const string UPDATE_NOTES = "update [{0}] set [notes] = {1} where [id] = {2}";
        /// <summary>{0} table, {1} flag, {2} id</summary>
        public const string UPDATE_FLAG = "update [{0}] set [flag] = {1} where [id] = {2}";

        // summaries: rows (value, count)
        public const string QUERY_SYSLOG_FACILITY_COUNT = "select [facility], count(*) from [{0}] group by [facility]";
        public const string QUERY_SYSLOG_PRIORITY_COUNT = "select [priority], count(*) from [{0}] group by [priority]";
        public const string QUERY_EVENTLOG_LEVEL_COUNT = "select [level_id], count(*) from [{0}] group by [level_id]";
        /// <summary>{0} maximum rows, {1} table, {2} oldest date, {3} latest date: rows (source, eventId, count)</summary>
        public const string QUERY_EVENTLOG_TOP_EVENTS = "select [source], [eventId], count(*) as [count] from [{1}] where [date] >= {2} and [date] <= {3} group by [source], [eventId] order by [count] desc limit {0}";
        /// <summary>rows (level_id, eventId, count)</summary>
        public const string QUERY_EVENTLOG_TOP_EVENTS_GROUP_BY_LEVEL = "select [level_id], [eventId], count(*) as [count] from [{0}] group by [level_id], [eventId] order by [level_id], [count] desc";

        public const string QUERY_VERSION = "select sqlite_version()";

        // audit
        public const string CREATE_TABLE_AUDIT = "create table if not exists [audit] ([id] INTEGER PRIMARY KEY AUTOINCREMENT, [object_type] INTEGER NOT NULL, [executable_id] INTEGER NOT NULL, [host_id] INTEGER NOT NULL, [name] TEXT NULL, [executed_by] TEXT NULL, [result_state] INTEGER NULL, [message] TEXT NULL, [start_time] INTEGER NULL, [end_time] INTEGER NULL, [assigned_to] TEXT NULL, [date_due] INTEGER NULL, [audit_state] INTEGER NOT NULL, [date] INTEGER NOT NULL, [created_by] TEXT NULL, [updated_at] INTEGER NOT NULL, [updated_by] TEXT NULL)";
        public const string CREATE_TABLE_AUDIT_COMMENTS = "create table if not exists [audit_comments] ([id] INTEGER PRIMARY KEY AUTOINCREMENT, [audit_id] INTEGER NOT NULL, [comment] TEXT NULL, [date] INTEGER NOT NULL, [created_by] TEXT NULL, [updated_at] INTEGER NOT NULL, [updated_by] TEXT NULL)";
        /// <summary>
        /// {0} object type, {1} executable id, {2} host id, {3} name, {4} executed by, {5} result state,
        /// {6} message, {7} start, {8} end, {9} assigned to, {10} due, {11} audit state, {12} created,
        /// {13} created by, {14} updated, {15} updated by
        /// </summary>
        public const string INSERT_AUDIT = "insert into [audit] ([object_type], [executable_id], [host_id], [name], [executed_by], [result_state], [message], [start_time], [end_time], [assigned_to], [date_due], [audit_state], [date], [created_by], [updated_at], [updated_by]) values ({0}, {1}, {2}, {3}, {4}, {5}, {6}, {7}, {8}, {9}, {10}, {11}, {12}, {13}, {14}, {15})" + NEW_ID;
        /// <summary>{0} id, {1} name, {2} assigned to, {3} audit state, {4} due, {5} updated, {6} updated by</summary>
        public const string UPDATE_AUDIT = "update [audit] set [name] = {1}, [assigned_to] = {2}, [audit_state] = {3}, [date_due] = {4}, [updated_at] = {5}, [updated_by] = {6} where [id] = {0}";
        public const string DELETE_AUDIT = "delete from [audit] where [id] = {0}";
        /// <summary>{0} the where clause (with " where "), or empty</summary>
        public const string QUERY_AUDIT = "select * from [audit]{0} order by [date] desc, [id] desc";
        /// <summary>{0} audit id</summary>
        public const string QUERY_AUDIT_COMMENTS = "select * from [audit_comments] where [audit_id] = {0} order by [date], [id]";
        /// <summary>{0} audit id, {1} comment, {2} created, {3} created by, {4} updated, {5} updated by</summary>
        public const string INSERT_AUDIT_COMMENT = "insert into [audit_comments] ([audit_id], [comment], [date], [created_by], [updated_at], [updated_by]) values ({0}, {1}, {2}, {3}, {4}, {5})" + NEW_ID;
        /// <summary>{0} id, {1} comment, {2} updated, {3} updated by</summary>
        public const string UPDATE_AUDIT_COMMENT = "update [audit_comments] set [comment] = {1}, [updated_at] = {2}, [updated_by] = {3} where [id] = {0}";
        public const string DELETE_AUDIT_COMMENT = "delete from [audit_comments] where [id] = {0}";
    }
}
