namespace ServerManagerService.LogRepository.MySql
{
    /// <summary>
    /// The SQL of the MySQL (and MariaDB) log repositories, as string.Format templates ({0} is the
    /// table unless a template says otherwise). Values come in already formatted: dates as DATETIME(6)
    /// literals (MySqlBase.Format), text through MySqlBase.FormatString (quoted) or EscapeString
    /// (escaped, the template quotes it). Inserts end with the new row's id.
    ///
    /// The tables are those of the SQLite log databases (see SqliteResources): lookup tables level,
    /// facility and priority; index tables event_logs, syslogs, text_logs, graph_audit_logs,
    /// snmptraps and monitors; one table per log with id, date, flag, notes, the columns of its log
    /// type, the template columns, and with hash mode the hash columns hash_p and hash_f.
    /// </summary>
    public static class MySqlResources
    {
        private const string ENTRY_COLUMNS = "`id` INT NOT NULL AUTO_INCREMENT, `date` DATETIME(6) NOT NULL, `flag` TINYINT UNSIGNED NOT NULL DEFAULT 0, `notes` VARCHAR(4000) NULL";
        private const string TABLE_OPTIONS = " ENGINE=InnoDB DEFAULT CHARSET=utf8mb4";
        private const string NEW_ID = "; select last_insert_id();";

        // lookup tables
        public const string CREATE_TABLE_LEVEL = "create table if not exists `level` (`id` INT NOT NULL PRIMARY KEY, `name` VARCHAR(64) NOT NULL)" + TABLE_OPTIONS;
        public const string CREATE_TABLE_FACILITY = "create table if not exists `facility` (`id` INT NOT NULL PRIMARY KEY, `name` VARCHAR(64) NOT NULL)" + TABLE_OPTIONS;
        public const string CREATE_TABLE_PRIORITY = "create table if not exists `priority` (`id` INT NOT NULL PRIMARY KEY, `name` VARCHAR(64) NOT NULL)" + TABLE_OPTIONS;
        /// <summary>{0} table, {1} id, {2} name</summary>
        public const string INSERT_ID_NAME_REF = "insert ignore into `{0}` (`id`, `name`) values ({1}, '{2}')";

        // index tables
        public const string CREATE_TABLE_EVENT_LOGS = "create table if not exists `event_logs` (`host` VARCHAR(255) NOT NULL, `log` VARCHAR(255) NOT NULL, PRIMARY KEY (`host`, `log`))" + TABLE_OPTIONS;
        public const string CREATE_TABLE_SYSLOGS = "create table if not exists `syslogs` (`host` VARCHAR(255) NOT NULL PRIMARY KEY)" + TABLE_OPTIONS;
        public const string CREATE_TABLE_TEXT_LOGS = "create table if not exists `text_logs` (`host` VARCHAR(255) NOT NULL, `fullPath` VARCHAR(512) NOT NULL, `tableName` VARCHAR(64) NOT NULL, PRIMARY KEY (`host`, `fullPath`))" + TABLE_OPTIONS;
        public const string CREATE_TABLE_GRAPH_AUDIT_LOGS = "create table if not exists `graph_audit_logs` (`clientId` VARCHAR(255) NOT NULL, `log` VARCHAR(255) NOT NULL, PRIMARY KEY (`clientId`, `log`))" + TABLE_OPTIONS;
        public const string CREATE_TABLE_SNMP_TRAPS_INDEX = "create table if not exists `snmptraps` (`host` VARCHAR(255) NOT NULL PRIMARY KEY)" + TABLE_OPTIONS;
        public const string CREATE_TABLE_MONITORS = "create table if not exists `monitors` (`host_id` BIGINT NOT NULL, `template_id` BIGINT NOT NULL, `tableName` VARCHAR(64) NOT NULL, PRIMARY KEY (`host_id`, `template_id`))" + TABLE_OPTIONS;

        public const string QUERY_GET_ALL_EVENT_LOGS = "select * from `event_logs`";
        public const string QUERY_GET_ALL_TEXT_LOGS = "select * from `text_logs`";
        public const string QUERY_GET_ALL_MONITORS = "select * from `monitors`";
        /// <summary>{0} host (escaped)</summary>
        public const string QUERY_GET_HOST_TEXT_LOGS = "select `fullPath` from `text_logs` where `host` = '{0}' order by `fullPath`";

        /// <summary>{0} host, {1} log (escaped)</summary>
        public const string QUERY_EVENTLOG_INDEX_EXISTS = "select count(*) from `event_logs` where `host` = '{0}' and `log` = '{1}'";
        public const string INSERT_EVENTLOG_INDEX = "insert ignore into `event_logs` (`host`, `log`) values ('{0}', '{1}')";
        public const string DELETE_EVENTLOG_INDEX = "delete from `event_logs` where `host` = '{0}' and `log` = '{1}'";

        /// <summary>{0} host (escaped)</summary>
        public const string QUERY_SYSLOG_INDEX_EXISTS = "select count(*) from `syslogs` where `host` = '{0}'";
        public const string INSERT_SYSLOG_INDEX = "insert ignore into `syslogs` (`host`) values ('{0}')";
        public const string DELETE_SYSLOG_INDEX = "delete from `syslogs` where `host` = '{0}'";

        /// <summary>{0} host, {1} full path (escaped); INSERT: {2} table</summary>
        public const string QUERY_TEXTLOG_TABLENAME = "select `tableName` from `text_logs` where `host` = '{0}' and `fullPath` = '{1}'";
        public const string INSERT_TEXTLOG_INDEX = "insert ignore into `text_logs` (`host`, `fullPath`, `tableName`) values ('{0}', '{1}', '{2}')";
        /// <summary>{0} host, {1} full path (escaped)</summary>
        public const string DELETE_TEXTLOG_INDEX = "delete from `text_logs` where `host` = '{0}' and `fullPath` = '{1}'";

        /// <summary>{0} client id, {1} log (escaped)</summary>
        public const string QUERY_GRAPH_AUDIT_LOG_INDEX_EXISTS = "select count(*) from `graph_audit_logs` where `clientId` = '{0}' and `log` = '{1}'";
        public const string INSERT_GRAPH_AUDIT_LOG_INDEX = "insert ignore into `graph_audit_logs` (`clientId`, `log`) values ('{0}', '{1}')";
        public const string DELETE_GRAPH_AUDIT_LOG_INDEX = "delete from `graph_audit_logs` where `clientId` = '{0}' and `log` = '{1}'";

        /// <summary>{0} host (escaped)</summary>
        public const string QUERY_SNMP_TRAP_INDEX_EXISTS = "select count(*) from `snmptraps` where `host` = '{0}'";
        public const string INSERT_SNMP_TRAP_INDEX = "insert ignore into `snmptraps` (`host`) values ('{0}')";
        public const string DELETE_SNMP_TRAP_INDEX = "delete from `snmptraps` where `host` = '{0}'";

        /// <summary>{0} host id, {1} template id; INSERT: {2} table</summary>
        public const string QUERY_MONITOR_TABLENAME = "select `tableName` from `monitors` where `host_id` = {0} and `template_id` = {1}";
        public const string INSERT_MONITOR_INDEX = "insert ignore into `monitors` (`host_id`, `template_id`, `tableName`) values ({0}, {1}, '{2}')";
        public const string DELETE_MONITOR_INDEX = "delete from `monitors` where `host_id` = {0} and `template_id` = {1}";

        // log tables: {0} table, {1} a unique name for its key and index
        public const string CREATE_TABLE_EVENTLOG = "create table if not exists `{0}` (" + ENTRY_COLUMNS + ", `host` VARCHAR(255) NULL, `level_id` TINYINT UNSIGNED NOT NULL, `source` VARCHAR(256) NULL, `category` VARCHAR(256) NULL, `eventId` BIGINT NOT NULL, `user` VARCHAR(128) NULL, `message` MEDIUMTEXT NULL, `data` MEDIUMBLOB NULL, `categoryId` SMALLINT UNSIGNED NOT NULL DEFAULT 0, `insertionStrings` BLOB NULL, CONSTRAINT `pk_{1}` PRIMARY KEY (`id`))" + TABLE_OPTIONS;
        public const string CREATE_TABLE_SYSLOG = "create table if not exists `{0}` (" + ENTRY_COLUMNS + ", `host` VARCHAR(255) NULL, `priority` TINYINT UNSIGNED NOT NULL, `facility` TINYINT UNSIGNED NOT NULL, `message` MEDIUMTEXT NULL, CONSTRAINT `pk_{1}` PRIMARY KEY (`id`))" + TABLE_OPTIONS;
        public const string CREATE_TABLE_TEXTLOG = "create table if not exists `{0}` (" + ENTRY_COLUMNS + ", `message` MEDIUMTEXT NULL, CONSTRAINT `pk_{1}` PRIMARY KEY (`id`))" + TABLE_OPTIONS;
        public const string CREATE_TABLE_GRAPH_AUDIT_LOG = "create table if not exists `{0}` (" + ENTRY_COLUMNS + ", `status` MEDIUMTEXT NULL, `correlationId` MEDIUMTEXT NULL, `metaData` MEDIUMTEXT NULL, `json` MEDIUMTEXT NULL, CONSTRAINT `pk_{1}` PRIMARY KEY (`id`))" + TABLE_OPTIONS;
        public const string CREATE_TABLE_SNMP_TRAPS = "create table if not exists `{0}` (" + ENTRY_COLUMNS + ", `host` VARCHAR(255) NULL, `trapOid` VARCHAR(256) NULL, `oid` VARCHAR(256) NULL, `dataType` INT NOT NULL DEFAULT 0, `value` MEDIUMTEXT NULL, CONSTRAINT `pk_{1}` PRIMARY KEY (`id`))" + TABLE_OPTIONS;
        public const string CREATE_TABLE_MONITOR = "create table if not exists `{0}` (" + ENTRY_COLUMNS + ", CONSTRAINT `pk_{1}` PRIMARY KEY (`id`))" + TABLE_OPTIONS;
        /// <summary>{0} table, {1} the unique name</summary>
        public const string CREATE_INDEX_DATE = "create index `ix_{1}` on `{0}` (`date`)";
        /// <summary>{0} table, {1} column, {2} type</summary>
        public const string ALTER_TABLE_ADD_COLUMN = "alter table `{0}` add column `{1}` {2}";
        /// <summary>{0} table, {1} hash column</summary>
        public const string ALTER_TABLE_ADD_COLUMN_HASH = "alter table `{0}` add column `{1}` VARCHAR(64) NULL";
        /// <summary>{0} table, {1} column: 1 when the table has it</summary>
        public const string QUERY_COLUMN = "select count(*) from information_schema.columns where table_schema = database() and table_name = '{0}' and column_name = '{1}'";

        /// <summary>
        /// {0} table, {1} host (escaped), {2} level, {3} source, {4} category, {5} event id, {6} user,
        /// {7} message, {8} data, {9} category id, {10} insertion strings, {11} date, {12} template
        /// column names, {13} their values
        /// </summary>
        public const string INSERT_EVENTLOG_ENTRY = "insert into `{0}` (`host`, `level_id`, `source`, `category`, `eventId`, `user`, `message`, `data`, `categoryId`, `insertionStrings`, `date`{12}) values ('{1}', {2}, {3}, {4}, {5}, {6}, {7}, {8}, {9}, {10}, {11}{13})" + NEW_ID;
        /// <summary>{0} table, {1} host (escaped), {2} priority, {3} facility, {4} message, {5} date, {6} column names, {7} values</summary>
        public const string INSERT_SYSLOG_ENTRY = "insert into `{0}` (`host`, `priority`, `facility`, `message`, `date`{6}) values ('{1}', {2}, {3}, {4}, {5}{7})" + NEW_ID;
        /// <summary>{0} table, {1} message, {2} date, {3} column names, {4} values</summary>
        public const string INSERT_TEXTLOG_ENTRY = "insert into `{0}` (`message`, `date`{3}) values ({1}, {2}{4})" + NEW_ID;
        /// <summary>{0} table, {1} status, {2} correlation id, {3} metadata, {4} json, {5} date, {6} column names, {7} values</summary>
        public const string INSERT_GRAPH_AUDIT_LOG_ENTRY = "insert into `{0}` (`status`, `correlationId`, `metaData`, `json`, `date`{6}) values ({1}, {2}, {3}, {4}, {5}{7})" + NEW_ID;
        /// <summary>{0} table, {1} host (escaped), {2} trap oid, {3} oid, {4} data type, {5} value, {6} date</summary>
        public const string INSERT_SNMP_TRAP_ENTRY = "insert into `{0}` (`host`, `trapOid`, `oid`, `dataType`, `value`, `date`) values ('{1}', {2}, {3}, {4}, {5}, {6})" + NEW_ID;
        /// <summary>{0} table, {1} date, {2} column names, {3} values</summary>
        public const string INSERT_DATAROW_ENTRY = "insert into `{0}` (`date`{2}) values ({1}{3})" + NEW_ID;

        // reading: newest first
        public const string QUERY_COUNT = "select count(*) from `{0}`";
        public const string QUERY_COUNT_DATE = "select count(*) from `{0}`";
        /// <summary>{0} table, {1} start (incl.), {2} end (excl.)</summary>
        public const string QUERY_COUNT_YESTERDAY = "select count(*) from `{0}` where `date` >= {1} and `date` < {2}";
        public const string QUERY_ENTRIES = "select * from `{0}` order by `date` desc, `id` desc";
        /// <summary>{0} table, {1} latest date</summary>
        public const string QUERY_ENTRIES_DATE = "select * from `{0}` where `date` <= {1} order by `date` desc, `id` desc";
        /// <summary>{0} table, {1} oldest date, {2} latest date</summary>
        public const string QUERY_ENTRIES_DATE_RANGE = "select * from `{0}` where `date` >= {1} and `date` <= {2} order by `date` desc, `id` desc";
        public const string QUERY_ENTRIES_DATE_RANGE_DESC_ASC = QUERY_ENTRIES_DATE_RANGE;
        /// <summary>{0} table, {1} offset (0 = newest), {2} count</summary>
        public const string QUERY_ENTRIES_RANGE = "select * from `{0}` order by `date` desc, `id` desc limit {2} offset {1}";
        public const string QUERY_ENTRIES_RANGE_DESC_ASC = QUERY_ENTRIES_RANGE;
        /// <summary>{0} table, {1} date: position (1 = newest) of the newest entry at or before the date, or 0</summary>
        public const string QUERY_START_POSITION = "select case when exists (select 1 from `{0}` where `date` <= {1}) then (select count(*) from `{0}` where `date` > {1}) + 1 else 0 end";
        public const string QUERY_START_POSITION_DESC_ASC = QUERY_START_POSITION;
        public const string QUERY_LATEST_ENTRY = "select * from `{0}` order by `date` desc, `id` desc limit 1";
        /// <summary>{0} table, {1} date</summary>
        public const string QUERY_LATEST_ENTRIES = "select * from `{0}` where `date` = {1} order by `id` desc";
        public const string QUERY_OLDEST_ENTRY_DATE = "select `date` from `{0}` order by `date` asc limit 1";
        /// <summary>{0} table, {1} an hour before the cut, {2} the cut: the entries older than the cut</summary>
        public const string QUERY_LOG_ENTRIES_DATE_NO_ORDERBY = "select * from `{0}` where `date` < {2}";
        /// <summary>{0} table, {1} id</summary>
        public const string QUERY_ENTRY_BY_ID = "select * from `{0}` where `id` = {1}";

        /// <summary>{0} table, {1} the where clause (" where ..."), or nothing</summary>
        public const string QUERY_EVENT_LOG_ENTRIES = "select * from `{0}`{1} order by `date` desc, `id` desc";
        /// <summary>{0} table, {1} latest date, {2} more conditions (" and ...")</summary>
        public const string QUERY_EVENT_LOG_ENTRIES_DATE = "select * from `{0}` where `date` <= {1}{2} order by `date` desc, `id` desc";
        /// <summary>{0} table, {1} oldest date, {2} latest date, {3} more conditions (" and ...")</summary>
        public const string QUERY_EVENT_LOG_ENTRIES_DATE_RANGE_DESC_ASC = "select * from `{0}` where `date` >= {1} and `date` <= {2}{3} order by `date` desc, `id` desc";
        /// <summary>{0} table, {1} the event id condition, {2} oldest date, {3} latest date</summary>
        public const string QUERY_EVENTLOG_EVENT_IDS = "select * from `{0}` where {1} and `date` >= {2} and `date` <= {3} order by `date` desc, `id` desc";

        // changing
        /// <summary>{0} table, {1} an hour before the cut, {2} the cut</summary>
        public const string DELETE_OLD_ENTRIES = "delete from `{0}` where `date` < {2}";
        /// <summary>{0} table, {1} id</summary>
        public const string DELETE_LOG_ENTRY = "delete from `{0}` where `id` = {1}";
        /// <summary>{0} table, {1} notes, {2} id</summary>
        public const string UPDATE_NOTES = "update `{0}` set `notes` = {1} where `id` = {2}";
        /// <summary>{0} table, {1} flag, {2} id</summary>
        public const string UPDATE_FLAG = "update `{0}` set `flag` = {1} where `id` = {2}";

        // hash chain: {0} table, {1} hash, {2} id
        public const string UPDATE_HASH_P = "update `{0}` set `hash_p` = {1} where `id` = {2}";
        public const string UPDATE_HASH_F = "update `{0}` set `hash_f` = {1} where `id` = {2}";
        /// <summary>{0} table: the last row that has its hash</summary>
        public const string QUERY_LASTROW_WITH_HASH = "select * from `{0}` where `hash_f` is not null order by `id` desc limit 1";
        /// <summary>{0} table, {1} id: the last hashed row before it</summary>
        public const string QUERY_LAST_ROW_ANTE = "select * from `{0}` where `id` < {1} and `hash_f` is not null order by `id` desc limit 1";
        /// <summary>{0} table, {1} id: the first row after it</summary>
        public const string QUERY_FIRST_ROW_POST = "select * from `{0}` where `id` > {1} order by `id` asc limit 1";

        // summaries: rows (value, count)
        public const string QUERY_SYSLOG_FACILITY_COUNT = "select `facility`, count(*) from `{0}` group by `facility`";
        public const string QUERY_SYSLOG_PRIORITY_COUNT = "select `priority`, count(*) from `{0}` group by `priority`";
        public const string QUERY_EVENTLOG_LEVEL_COUNT = "select `level_id`, count(*) from `{0}` group by `level_id`";
        /// <summary>{0} maximum rows, {1} table, {2} oldest date, {3} latest date: rows (source, eventId, count)</summary>
        public const string QUERY_EVENTLOG_TOP_EVENTS = "select `source`, `eventId`, count(*) as `count` from `{1}` where `date` >= {2} and `date` <= {3} group by `source`, `eventId` order by `count` desc limit {0}";
        /// <summary>rows (level_id, eventId, count)</summary>
        public const string QUERY_EVENTLOG_TOP_EVENTS_GROUP_BY_LEVEL = "select `level_id`, `eventId`, count(*) as `count` from `{0}` group by `level_id`, `eventId` order by `level_id`, `count` desc";

        public const string QUERY_VERSION = "select version()";
        /// <summary>{0} database: a row (database, bytes)</summary>
        public const string QUERY_SIZE = "select table_schema, sum(data_length + index_length) from information_schema.tables where table_schema = '{0}' group by table_schema";
    }
}
