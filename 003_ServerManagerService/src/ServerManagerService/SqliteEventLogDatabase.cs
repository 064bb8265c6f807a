/*
 * Stores one event log of one host in a SQLite table and lists host and log in an event-log index.
 * Writes go through WriteToSession, either inside a session that StartSession or
 * StartArchiveSession opens or inside AppendAsync, which wraps all its entries in one transaction
 * and rolls back on any error. Insertion strings and binary data are written as SQLite hex blob
 * literals built by ToBlob. Reading uses the base class reader; when EventIds or EventLogEntryType
 * is set, GetNext first opens its own filtered reader, limited by the stored date bounds when they
 * are set. Summary and top-event queries run directly on the table and return models built from
 * the rows.
 */
using EvriVio;
using ServerManagerLibrary;
using ServerManagerService.LogRepository.Sqlite;
using ServerManagerWindowsLibrary.LogRepository;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SQLite;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using XPlatformShared;
using XPlatformWindowsShared.Data;

namespace ServerManagerService
{
    /// <summary>
    /// One event log of one host in a SQLite log database: a table named from host and log
    /// ("{host}_evt_{log}", as the generic database reads it) listed in the event_logs index.
    /// Entries are read newest first; EventIds and EventLogEntryType narrow what GetNext returns.
    /// </summary>
    public class SqliteEventLogDatabase : BaseSqliteLogDatabase<CBEventLogEntry>, IRepositoryEventLog
    {
        /// <summary>
        /// The index row is matched by both host and log name, since a host has several event logs.
        /// </summary>
        protected override string DeleteIndexSql => string.Format(SqliteResources.DELETE_EVENTLOG_INDEX, db.EscapeString(Host), db.EscapeString(LogName));

        protected override string QueryEntriesRangeSql => SqliteResources.QUERY_ENTRIES_RANGE;

        protected override string QueryEntriesDateRangeSql => SqliteResources.QUERY_ENTRIES_DATE_RANGE;

        protected override string QueryGetStartPositionSql => SqliteResources.QUERY_START_POSITION;

        public HashSet<int> EventIds { get; set; }

        public EventLogEntryType? EventLogEntryType { get; set; }

        public SqliteEventLogDatabase(string host, string log, SqliteDataProviderModel model, IBaseLogger logger, CancellationToken cancellationToken) : base(model, logger, cancellationToken)
        {
            Initialize(host, log);
        }

        public SqliteEventLogDatabase(string host, string log, SqliteDataProviderModel model, string auxilary, IBaseLogger logger, CancellationToken cancellationToken) : base(model, auxilary, logger, cancellationToken)
        {
            Initialize(host, log);
        }

        void Initialize(string host, string log)
        {
            Host = host;
            LogName = log;
            // Host "web01" and log "Application" give a table escaped from
            // "web01_evt_Application".
            table = db.EscapeTableName(Host + "_evt_" + LogName);
        }

        /// <summary>
        /// Parent id "srv1" and host "web01" give "srv1\web01".
        /// </summary>
        public string RepositoryHost => $"{model.Parent.Id}\\{Host}";

        public string FullName => Host + "\\" + LogName;

        /// <summary>
        /// Fixed at false: entries from this repository come newest first.
        /// </summary>
        public bool IsAscending => false;

        public void StartSession()
        {
            // Open must run before the index and table checks; the transaction begins only after
            // both exist, and committing is left to the caller.
            Open();
            AddLogToIndex();
            CreateTable();
            db.BeginTransaction();
        }

        /// <summary>Like StartSession, the archive's index row and table are made first (a new archive has none).</summary>
        public override void StartArchiveSession(DateTime oldesdDT, DateTime latestDT)
        {
            // The date bounds are handed to Open so that the archive database matching that range
            // is the one used.
            Open(oldesdDT, latestDT);
            AddLogToIndex();
            CreateTable();
            db.BeginTransaction();
        }

        /// <summary>
        /// Insertion strings are kept (as UTF-16 strings, each ended by two zero bytes) only when
        /// the entry has no message of its own.
        /// </summary>
        public void WriteToSession(CBEventLogEntry e)
        {
            // "null" is the literal SQL NULL, kept whenever the entry has a message or no
            // insertion strings.
            string insertionStrings = "null";
            if (string.IsNullOrEmpty(e.SavedMessage) && e.InsertionStrings != null && e.InsertionStrings.Length > 0)
            {
                var buffer = new List<byte>();
                foreach (var s in e.InsertionStrings)
                {
                    // A null string is stored as empty, so it still takes one slot; strings "a"
                    // and "b" give bytes 61 00 00 00 62 00 00 00, written as X'6100000062000000'.
                    buffer.AddRange(Encoding.Unicode.GetBytes(s ?? string.Empty));
                    buffer.AddRange(new byte[] { 0, 0 });
                }
                insertionStrings = ToBlob(buffer.ToArray());
            }

            string columnNames = ConvertColumnNamesToInsert(e);
            string columnValues = ConvertColumnValuesToInsert(e);

            // Source and category are cut to 256 characters and user to 128, while the message is
            // formatted without a length limit; Data goes through ToBlob, so null data also
            // becomes NULL.
            string sql = string.Format(SqliteResources.INSERT_EVENTLOG_ENTRY, table, db.EscapeString(e.Host), (int)e.Level,
                db.FormatString(e.Source, 256), db.FormatString(e.Category, 256), e.EventIdentifier, db.FormatString(e.User, 128),
                db.FormatString(e.Message), ToBlob(e.Data), e.CategoryId, insertionStrings, SqliteBase.Format(e.DateTime),
                columnNames, columnValues);
            try
            {
                e.Id = db.ExecuteQueryIdentity(sql);
            }
            catch (SQLiteException ex)
            {
                // Only entries with extra column values can fix a missing column by adding it; in
                // every other case the error is rethrown.
                if (e.ColumnValueModels is null || e.ColumnValueModels.Count == 0) throw;
                if (ex.GetNumber() == SQLiteExceptionExtensions.NO_SUCH_COLUMN)
                {
                    AddColumns();
                    e.Id = db.ExecuteQueryIdentity(sql);
                    return;
                }
                throw;
            }
        }

        private static string ToBlob(byte[] value)
        {
            if (value == null)
                return "null";
            // The capacity covers the two-character prefix "X'", two hex digits per byte and the
            // closing quote; an empty array gives X''.
            var sb = new StringBuilder("X'", 3 + value.Length * 2);
            foreach (byte b in value)
                sb.Append(b.ToString("X2"));
            return sb.Append('\'').ToString();
        }

        /// <summary>
        /// Writes the entries in one transaction, creating the index row and the table first.
        /// </summary>
        public Task AppendAsync(List<CBEventLogEntry> entries)
        {
            // Same setup as StartSession, but the commit or rollback happens here, so either every
            // entry is stored or none is.
            Open();
            AddLogToIndex();
            CreateTable();
            db.BeginTransaction();
            try
            {
                foreach (var e in entries)
                {
                    WriteToSession(e);
                }
                db.CommitTransaction();
            }
            catch (Exception)
            {
                // Any exception, not only SQLite errors, rolls back the whole batch before it is
                // rethrown.
                db.Rollback();
                throw;
            }
            return Task.CompletedTask;
        }

        public override CBEventLogEntry GetNext()
        {
            // The filtered reader is built only on the first call and only when a filter is set;
            // later calls reuse the stored reader, and without filters the base class builds its
            // own query.
            if (sqlDataReader == null && ((EventIds != null && EventIds.Count > 0) || EventLogEntryType != null))
            {
                // With no table, there is nothing to read, so null ends the enumeration straight
                // away.
                if (!db.TableExists(table))
                {
                    return null;
                }

                var conditions = new List<string>();
                if (EventIds != null && EventIds.Count > 0)
                {
                    // EventIds 4624 and 4625 give "([eventId]=4624 or [eventId]=4625)", and a set
                    // entry type adds "[level_id]=" with its numeric value, all joined by "and".
                    conditions.Add("(" + string.Join(" or ", EventIds.Select(i => "[eventId]=" + i)) + ")");
                }
                if (EventLogEntryType != null)
                {
                    conditions.Add("[level_id]=" + (int)EventLogEntryType);
                }

                string sql;
                // Both bounds give a range query, only a latest bound gives a query up to that
                // time, and anything else, including an oldest bound without a latest one, gives
                // no date limit; the conditions are then prefixed with " where " instead of " and
                // ".
                if (oldestDT.Ticks > 0 && latestDT.Ticks > 0)
                {
                    sql = string.Format(SqliteResources.QUERY_EVENT_LOG_ENTRIES_DATE_RANGE, table, SqliteBase.Format(oldestDT), SqliteBase.Format(latestDT), " and " + string.Join(" and ", conditions));
                }
                else if (latestDT.Ticks > 0)
                {
                    sql = string.Format(SqliteResources.QUERY_EVENT_LOG_ENTRIES_DATE, table, SqliteBase.Format(latestDT), " and " + string.Join(" and ", conditions));
                }
                else
                {
                    sql = string.Format(SqliteResources.QUERY_EVENT_LOG_ENTRIES, table, " where " + string.Join(" and ", conditions));
                }
                sqlDataReader = db.ExecuteReader(sql);
            }
            return base.GetNext();
        }

        protected override CBEventLogEntry CreateInstance(DbDataReader dr)
        {
            // The auxiliary value picks the constructor, the log name goes into every entry, and
            // each configured column model copies its column from the row.
            CBEventLogEntry e = auxiliary is null ? new CBEventLogEntry(LogName, dr) : new CBEventLogEntry(auxiliary, LogName, dr);
            if (ColumnModels is object && ColumnModels.Count > 0)
            {
                foreach (ColumnModel columnModel in ColumnModels.Items)
                {
                    e.AddColumn(columnModel, dr);
                }
            }
            return e;
        }

        protected override CBEventLogEntry CreateInstance(DataRow dr)
        {
            CBEventLogEntry e = auxiliary is null ? new CBEventLogEntry(LogName, dr) : new CBEventLogEntry(auxiliary, LogName, dr);
            if (ColumnModels is object && ColumnModels.Count > 0)
            {
                foreach (ColumnModel columnModel in ColumnModels.Items)
                {
                    e.AddColumn(columnModel, dr);
                }
            }
            return e;
        }

        public EventLogLevelSummary GetLevelSummary()
        {
            return new EventLogLevelSummary(db.ExecuteQuery(string.Format(SqliteResources.QUERY_EVENTLOG_LEVEL_COUNT, table)));
        }

        public List<SourceIdentifier> GetTopEvents(DateTime oldestDT, DateTime latestDT, ushort maxResults)
        {
            // The result limit is the first format argument, ahead of the table name and the two
            // date bounds.
            string sql = string.Format(SqliteResources.QUERY_EVENTLOG_TOP_EVENTS, maxResults, table, SqliteBase.Format(oldestDT), SqliteBase.Format(latestDT));
            var entries = new List<SourceIdentifier>();
            foreach (DataRow dr in db.ExecuteQuery(sql).Rows)
            {
                entries.Add(new SourceIdentifier(Host, LogName, dr));
            }
            return entries;
        }

        public List<LevelEventIdCountModel> GetTopEventsGroupedByLevel()
        {
            var models = new List<LevelEventIdCountModel>();
            foreach (DataRow dr in db.ExecuteQuery(string.Format(SqliteResources.QUERY_EVENTLOG_TOP_EVENTS_GROUP_BY_LEVEL, table)).Rows)
            {
                models.Add(new LevelEventIdCountModel(dr));
            }
            return models;
        }

        public List<CBEventLogEntry> GetEntries(List<int> eventIds, DateTime oldestDT, DateTime latestDT)
        {
            // Each id becomes an [eventId] comparison, and the comparisons are joined by "or"
            // inside parentheses.
            return GetEntries("(" + string.Join(" or ", eventIds.Select(i => "[eventId]=" + i)) + ")", oldestDT, latestDT);
        }

        public List<CBEventLogEntry> GetEntries(EventLogEntryType types, List<int> eventIds, DateTime oldestDT, DateTime latestDT)
        {
            // The level condition is added with "and" outside the parentheses, so it applies to
            // every listed id.
            return GetEntries("(" + string.Join(" or ", eventIds.Select(i => "[eventId]=" + i)) + ") and [level_id]=" + (int)types, oldestDT, latestDT);
        }

        private List<CBEventLogEntry> GetEntries(string condition, DateTime oldestDT, DateTime latestDT)
        {
            var entries = new List<CBEventLogEntry>();
            // A missing table gives an empty list instead of an error.
            if (!db.TableExists(table))
            {
                return entries;
            }
            string sql = string.Format(SqliteResources.QUERY_EVENTLOG_EVENT_IDS, table, condition, SqliteBase.Format(oldestDT), SqliteBase.Format(latestDT));
            // All matching rows are loaded into a DataTable first and then turned into entries
            // through the DataRow overload.
            foreach (DataRow dr in db.ExecuteQuery(sql).Rows)
            {
                entries.Add(CreateInstance(dr));
            }
            return entries;
        }

        void AddLogToIndex()
        {
            string sql = string.Format(SqliteResources.QUERY_EVENTLOG_INDEX_EXISTS, db.EscapeString(Host), db.EscapeString(LogName));
            // A result of zero means this host and log have no index row yet, and only then is one
            // inserted.
            if (db.ExecuteQueryIdentity(sql) == 0)
            {
                db.Execute(string.Format(SqliteResources.INSERT_EVENTLOG_INDEX, db.EscapeString(Host), db.EscapeString(LogName)));
            }
        }

        void CreateTable()
        {
            if (!db.TableExists(table))
            {
                db.Execute(string.Format(SqliteResources.CREATE_TABLE_EVENTLOG, table));
                // The date index gets a GUID in "N" form, 32 hex digits without hyphens, as its
                // format argument next to the table name.
                db.Execute(string.Format(SqliteResources.CREATE_INDEX_DATE, table, Guid.NewGuid().ToString("N")));
            }
        }
    }
}
