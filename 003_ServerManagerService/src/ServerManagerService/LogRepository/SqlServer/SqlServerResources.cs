namespace ServerManagerService.LogRepository.SqlServer
{
    /// <summary>
    /// The SQL of the SQL Server log repositories, as string.Format templates ({0} is the table
    /// unless a template says otherwise). Values come in already formatted: dates as datetime2
    /// literals (SqlServerBase.Format), text through SqlServerBase.FormatString (quoted, N'' when the
    /// provider stores Unicode) or escaped for use inside the template's quotes. Inserts end with the
    /// new row's id. The _UNICODE table variants use nvarchar columns.
    ///
    /// The tables are those of the SQLite log databases (see SqliteResources): lookup tables level,
    /// facility and priority; index tables event_logs, syslogs, text_logs, graph_audit_logs,
    /// snmptraps and monitors; one table per log with id, date, flag, notes, the columns of its log
    /// type, the template columns, and with hash mode the hash columns hash_p and hash_f.
    /// </summary>
    public static class SqlServerResources
    {
        private const string ENTRY_COLUMNS = "[id] int IDENTITY(1,1) NOT NULL, [date] datetime2 NOT NULL, [flag] tinyint NOT NULL DEFAULT 0, [notes] nvarchar(4000) NULL";
        private const string NEW_ID = "; select cast(scope_identity() as int);";

        // lookup tables
        public const string CREATE_TABLE_LEVEL = "if object_id(N'level', N'U') is null create table [level] ([id] int NOT NULL PRIMARY KEY, [name] nvarchar(64) NOT NULL)";
        public const string CREATE_TABLE_FACILITY = "if object_id(N'facility', N'U') is null create table [facility] ([id] int NOT NULL PRIMARY KEY, [name] nvarchar(64) NOT NULL)";
        public const string CREATE_TABLE_PRIORITY = "if object_id(N'priority', N'U') is null create table [priority] ([id] int NOT NULL PRIMARY KEY, [name] nvarchar(64) NOT NULL)";
        /// <summary>{0} table, {1} id, {2} name</summary>
        public const string INSERT_ID_NAME_REF = "if not exists (select 1 from [{0}] where [id] = {1}) insert into [{0}] ([id], [name]) values ({1}, N'{2}')";

        // index tables
        public const string CREATE_TABLE_EVENT_LOGS = "if object_id(N'event_logs', N'U') is null create table [event_logs] ([host] varchar(255) NOT NULL, [log] varchar(256) NOT NULL, PRIMARY KEY ([host], [log]))";
        public const string CREATE_TABLE_SYSLOGS = "if object_id(N'syslogs', N'U') is null create table [syslogs] ([host] varchar(255) NOT NULL PRIMARY KEY)";
        public const string CREATE_TABLE_TEXT_LOGS = "if object_id(N'text_logs', N'U') is null create table [text_logs] ([host] varchar(255) NOT NULL, [fullPath] varchar(512) NOT NULL, [tableName] varchar(64) NOT NULL, PRIMARY KEY ([host], [fullPath]))";
        public const string CREATE_TABLE_GRAPH_AUDIT_LOGS = "if object_id(N'graph_audit_logs', N'U') is null create table [graph_audit_logs] ([clientId] nvarchar(255) NOT NULL, [log] nvarchar(255) NOT NULL, PRIMARY KEY ([clientId], [log]))";
        public const string CREATE_TABLE_SNMP_TRAPS = "if object_id(N'snmptraps', N'U') is null create table [snmptraps] ([host] varchar(255) NOT NULL PRIMARY KEY)";
        /// <summary>Unicode names in the index tables</summary>
        public const string TABLE_ALTER_EVENT_LOGS = "alter table [event_logs] alter column [log] nvarchar(256) NOT NULL";
        public const string TABLE_ALTER_TEXT_LOGS = "alter table [text_logs] alter column [fullPath] nvarchar(512) NOT NULL";

        public const string QUERY_GET_ALL_EVENT_LOGS = "select * from [event_logs]";
        public const string QUERY_GET_ALL_SYSLOGS = "select * from [syslogs]";
        public const string QUERY_GET_ALL_TEXT_LOGS = "select * from [text_logs]";
        public const string QUERY_GET_ALL_MONITORS = "select * from [monitors]";
        /// <summary>{0} host (escaped)</summary>
        public const string QUERY_GET_HOST_TEXT_LOGS = "select [fullPath] from [text_logs] where [host] = N'{0}' order by [fullPath]";

        /// <summary>{0} host, {1} log (escaped)</summary>
        public const string INSERT_EVENTLOG_INDEX = "if not exists (select 1 from [event_logs] where [host] = N'{0}' and [log] = N'{1}') insert into [event_logs] ([host], [log]) values (N'{0}', N'{1}')";
        public const string DELETE_EVENTLOG_INDEX = "delete from [event_logs] where [host] = N'{0}' and [log] = N'{1}'";

        /// <summary>{0} host, {1} full path (escaped); INSERT: {2} table</summary>
        public const string QUERY_TEXTLOG_TABLENAME = "select [tableName] from [text_logs] where [host] = N'{0}' and [fullPath] = N'{1}'";
        public const string INSERT_TEXTLOG_INDEX = "if not exists (select 1 from [text_logs] where [host] = N'{0}' and [fullPath] = N'{1}') insert into [text_logs] ([host], [fullPath], [tableName]) values (N'{0}', N'{1}', '{2}')";

        /// <summary>{0} client id, {1} log (escaped)</summary>
        public const string INSERT_GRAPH_AUDIT_LOG_INDEX = "if not exists (select 1 from [graph_audit_logs] where [clientId] = N'{0}' and [log] = N'{1}') insert into [graph_audit_logs] ([clientId], [log]) values (N'{0}', N'{1}')";
        public const string DELETE_GRAPH_AUDIT_LOG_INDEX = "delete from [graph_audit_logs] where [clientId] = N'{0}' and [log] = N'{1}'";

        /// <summary>{0} host (escaped)</summary>
        public const string QUERY_SNMP_TRAP_INDEX_EXISTS = "select count(*) from [snmptraps] where [host] = N'{0}'";
        public const string INSERT_SNMP_TRAP_INDEX = "if not exists (select 1 from [snmptraps] where [host] = N'{0}') insert into [snmptraps] ([host]) values (N'{0}')";
        /// <summary>{0} host, {1} log name</summary>
        public const string DELETE_SNMP_TRAP_INDEX = "delete from [snmptraps] where [host] = N'{0}'";

        /// <summary>{0} host (escaped)</summary>
        public const string QUERY_SYSLOG_INDEX_EXISTS = "select count(*) from [syslogs] where [host] = N'{0}'";
        public const string INSERT_SYSLOG_INDEX = "if not exists (select 1 from [syslogs] where [host] = N'{0}') insert into [syslogs] ([host]) values (N'{0}')";
        public const string DELETE_SYSLOG_INDEX = "delete from [syslogs] where [host] = N'{0}'";
        /// <summary>{0} host, {1} full path (escaped)</summary>
        public const string DELETE_TEXTLOG_INDEX = "delete from [text_logs] where [host] = N'{0}' and [fullPath] = N'{1}'";

        // log tables: {0} table, {1} a unique name for its key and index
        public const string CREATE_TABLE_EVENTLOG = "create table [{0}] (" + ENTRY_COLUMNS + ", [host] varchar(255) NULL, [level_id] tinyint NOT NULL, [source] varchar(256) NULL, [category] varchar(256) NULL, [eventId] bigint NOT NULL, [user] varchar(128) NULL, [message] varchar(8000) NULL, [data] varbinary(max) NULL, [categoryId] int NOT NULL DEFAULT 0, [insertionStrings] varbinary(max) NULL, CONSTRAINT [pk_{1}] PRIMARY KEY ([id]))";
        public const string CREATE_TABLE_EVENTLOG_UNICODE = "create table [{0}] (" + ENTRY_COLUMNS + ", [host] nvarchar(255) NULL, [level_id] tinyint NOT NULL, [source] nvarchar(256) NULL, [category] nvarchar(256) NULL, [eventId] bigint NOT NULL, [user] nvarchar(128) NULL, [message] nvarchar(4000) NULL, [data] varbinary(max) NULL, [categoryId] int NOT NULL DEFAULT 0, [insertionStrings] varbinary(max) NULL, CONSTRAINT [pk_{1}] PRIMARY KEY ([id]))";
        public const string CREATE_TABLE_GRAPH_AUDIT_LOG = "create table [{0}] (" + ENTRY_COLUMNS + ", [status] varchar(255) NULL, [correlationId] varchar(255) NULL, [metaData] varchar(max) NULL, [json] varchar(max) NULL, CONSTRAINT [pk_{1}] PRIMARY KEY ([id]))";
        public const string CREATE_TABLE_GRAPH_AUDIT_LOG_UNICODE = "create table [{0}] (" + ENTRY_COLUMNS + ", [status] nvarchar(255) NULL, [correlationId] nvarchar(255) NULL, [metaData] nvarchar(max) NULL, [json] nvarchar(max) NULL, CONSTRAINT [pk_{1}] PRIMARY KEY ([id]))";
        public const string CREATE_TABLE_SNMP_TRAP = "create table [{0}] (" + ENTRY_COLUMNS + ", [host] varchar(255) NULL, [trapOid] varchar(256) NULL, [oid] varchar(256) NULL, [dataType] int NOT NULL DEFAULT 0, [value] varchar(8000) NULL, CONSTRAINT [pk_{1}] PRIMARY KEY ([id]))";
        public const string CREATE_TABLE_SNMP_TRAP_UNICODE = "create table [{0}] (" + ENTRY_COLUMNS + ", [host] nvarchar(255) NULL, [trapOid] nvarchar(256) NULL, [oid] nvarchar(256) NULL, [dataType] int NOT NULL DEFAULT 0, [value] nvarchar(4000) NULL, CONSTRAINT [pk_{1}] PRIMARY KEY ([id]))";
        public const string CREATE_TABLE_SYSLOG = "create table [{0}] (" + ENTRY_COLUMNS + ", [host] nvarchar(255) NULL, [priority] tinyint NOT NULL, [facility] tinyint NOT NULL, [message] nvarchar(4000) NULL, CONSTRAINT [pk_{1}] PRIMARY KEY ([id]))";
        public const string CREATE_TABLE_TEXTLOG = "create table [{0}] (" + ENTRY_COLUMNS + ", [message] nvarchar(4000) NULL, CONSTRAINT [pk_{1}] PRIMARY KEY ([id]))";
        /// <summary>{0} table, {1} the unique name</summary>
        public const string CREATE_INDEX_DATE = "create index [ix_{1}] on [{0}] ([date])";
        /// <summary>{0} table, {1} column, {2} type</summary>
        public const string ALTER_TABLE_ADD_COLUMN = "alter table [{0}] add [{1}] {2}";
        /// <summary>{0} table, {1} hash column</summary>
        public const string ALTER_TABLE_ADD_COLUMN_HASH = "alter table [{0}] add [{1}] varchar(64) NULL";

        /// <summary>
        /// {0} table, {1} host (escaped), {2} level, {3} source, {4} category, {5} event id, {6} user,
        /// {7} message, {8} data, {9} category id, {10} insertion strings, {11} date, {12} template
        /// column names, {13} their values
        /// </summary>
        public const string INSERT_EVENTLOG_ENTRY = "insert into [{0}] ([host], [level_id], [source], [category], [eventId], [user], [message], [data], [categoryId], [insertionStrings], [date]{12}) values (N'{1}', {2}, {3}, {4}, {5}, {6}, {7}, {8}, {9}, {10}, {11}{13})" + NEW_ID;
        /// <summary>{0} table, {1} host (escaped), {2} priority, {3} facility, {4} message, {5} date, {6} column names, {7} values</summary>
        public const string INSERT_SYSLOG_ENTRY = "insert into [{0}] ([host], [priority], [facility], [message], [date]{6}) values (N'{1}', {2}, {3}, {4}, {5}{7})" + NEW_ID;
        /// <summary>{0} table, {1} message, {2} date, {3} column names, {4} values</summary>
        public const string INSERT_TEXTLOG_ENTRY = "insert into [{0}] ([message], [date]{3}) values ({1}, {2}{4})" + NEW_ID;
        /// <summary>{0} table, {1} status, {2} correlation id, {3} metadata, {4} json, {5} date, {6} column names, {7} values</summary>
        public const string INSERT_GRAPH_AUDIT_LOG_ENTRY = "insert into [{0}] ([status], [correlationId], [metaData], [json], [date]{6}) values ({1}, {2}, {3}, {4}, {5}{7})" + NEW_ID;
        /// <summary>{0} table, {1} host (escaped), {2} trap oid, {3} oid, {4} data type, {5} value, {6} date</summary>
        public const string INSERT_SNMP_TRAP_ENTRY = "insert into [{0}] ([host], [trapOid], [oid], [dataType], [value], [date]) values (N'{1}', {2}, {3}, {4}, {5}, {6})" + NEW_ID;

        // reading: newest first
        public const string QUERY_COUNT = "select count(*) from [{0}]";
        /// <summary>{0} table, {1} start (incl.), {2} end (excl.)</summary>
        public const string QUERY_COUNT_YESTERDAY = "select count(*) from [{0}] where [date] >= {1} and [date] < {2}";
        public const string QUERY_ENTRIES = "select * from [{0}] order by [date] desc, [id] desc";
        /// <summary>{0} table, {1} latest date</summary>
        public const string QUERY_ENTRIES_DATE = "select * from [{0}] where [date] <= {1} order by [date] desc, [id] desc";
        /// <summary>{0} table, {1} oldest date, {2} latest date</summary>
        public const string QUERY_ENTRIES_DATE_RANGE = "select * from [{0}] where [date] >= {1} and [date] <= {2} order by [date] desc, [id] desc";
        public const string QUERY_ENTRIES_DATE_RANGE_DESC_ASC = QUERY_ENTRIES_DATE_RANGE;
        /// <summary>{0} table, {1} offset (0 = newest), {2} count</summary>
        public const string QUERY_ENTRIES_RANGE = "select * from [{0}] order by [date] desc, [id] desc offset {1} rows fetch next {2} rows only";
        public const string QUERY_ENTRIES_RANGE_DESC_ASC = QUERY_ENTRIES_RANGE;
        /// <summary>{0} table, {1} date: position (1 = newest) of the newest entry at or before the date, or 0</summary>
        public const string QUERY_START_POSITION = "select case when exists (select 1 from [{0}] where [date] <= {1}) then (select count(*) from [{0}] where [date] > {1}) + 1 else 0 end";
        public const string QUERY_START_POSITION_DESC_ASC = QUERY_START_POSITION;
        public const string QUERY_LATEST_ENTRY = "select top (1) * from [{0}] order by [date] desc, [id] desc";
        /// <summary>{0} table, {1} date</summary>
        public const string QUERY_LATEST_ENTRIES = "select * from [{0}] where [date] = {1} order by [id] desc";
        public const string QUERY_OLDEST_ENTRY_DATE = "select top (1) [date] from [{0}] order by [date] asc";
        /// <summary>{0} table, {1} an hour before the cut, {2} the cut: the entries older than the cut</summary>
        public const string QUERY_LOG_ENTRIES_DATE_NO_ORDERBY = "select * from [{0}] where [date] < {2}";
        /// <summary>{0} table, {1} id</summary>
        public const string QUERY_ENTRY_BY_ID = "select * from [{0}] where [id] = {1}";

        /// <summary>{0} table, {1} the where clause (" where ..."), or nothing</summary>
        public const string QUERY_EVENT_LOG_ENTRIES = "select * from [{0}]{1} order by [date] desc, [id] desc";
        /// <summary>{0} table, {1} latest date, {2} more conditions (" and ...")</summary>
        public const string QUERY_EVENT_LOG_ENTRIES_DATE = "select * from [{0}] where [date] <= {1}{2} order by [date] desc, [id] desc";
        /// <summary>{0} table, {1} oldest date, {2} latest date, {3} more conditions (" and ...")</summary>
        public const string QUERY_EVENT_LOG_ENTRIES_DATE_RANGE_DESC_ASC = "select * from [{0}] where [date] >= {1} and [date] <= {2}{3} order by [date] desc, [id] desc";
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

        // hash chain: {0} table, {1} hash, {2} id
        public const string UPDATE_HASH_P = "update [{0}] set [hash_p] = {1} where [id] = {2}";
        public const string UPDATE_HASH_F = "update [{0}] set [hash_f] = {1} where [id] = {2}";
        /// <summary>{0} table: the last row that has its hash</summary>
        public const string QUERY_LASTROW_WITH_HASH = "select top (1) * from [{0}] where [hash_f] is not null order by [id] desc";
        /// <summary>{0} table, {1} id: the last hashed row before it</summary>
        public const string QUERY_LAST_ROW_ANTE = "select top (1) * from [{0}] where [id] < {1} and [hash_f] is not null order by [id] desc";
        /// <summary>{0} table, {1} id: the first row after it</summary>
        public const string QUERY_FIRST_ROW_POST = "select top (1) * from [{0}] where [id] > {1} order by [id] asc";

        // summaries: rows (value, count)
        public const string QUERY_SYSLOG_FACILITY_COUNT = "select [facility], count(*) from [{0}] group by [facility]";
        public const string QUERY_SYSLOG_PRIORITY_COUNT = "select [priority], count(*) from [{0}] group by [priority]";
        public const string QUERY_EVENTLOG_LEVEL_COUNT = "select [level_id], count(*) from [{0}] group by [level_id]";
        /// <summary>{0} maximum rows, {1} table, {2} oldest date, {3} latest date: rows (source, eventId, count)</summary>
        public const string QUERY_EVENTLOG_TOP_EVENTS = "select top ({0}) [source], [eventId], count(*) as [count] from [{1}] where [date] >= {2} and [date] <= {3} group by [source], [eventId] order by [count] desc";
        /// <summary>rows (level_id, eventId, count)</summary>
        public const string QUERY_EVENTLOG_TOP_EVENTS_GROUP_BY_LEVEL = "select [level_id], [eventId], count(*) as [count] from [{0}] group by [level_id], [eventId] order by [level_id], [count] desc";

        /// <summary>rows (Index, Name, Internal_Value, Character_Value): the second is the product
        /// version, the fourth the platform</summary>
        public const string QUERY_VERSION = "exec master.dbo.xp_msver";
        /// <summary>{0} database: a row (database, size in 8 KB pages)</summary>
        public const string QUERY_SIZE = "select db_name(), sum(cast(size as bigint)) from sys.database_files";
        public const string QUERY_TABLE_COUNT = "select count(*) from INFORMATION_SCHEMA.TABLES where TABLE_TYPE = 'BASE TABLE'";
    }
}
