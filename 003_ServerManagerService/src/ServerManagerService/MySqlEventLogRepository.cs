/*
 * Stores Windows event log entries in a MySQL table named after the host and log, and reads them
 * back; the shared connection, transaction and column handling come from BaseMySqlLogRepository. A
 * writer calls StartSession, which opens the connection, registers the host and log pair in an
 * index, creates the table if needed and begins a transaction. The writer then calls
 * WriteToSession for each entry, which packs the insertion strings and hands off to Write or, in
 * hash mode, to WriteWithHash. AppendAsync wraps a batch of entries in its own transaction.
 * Readers use GetNext, which builds one filtered query and streams rows from the shared
 * sqlDataReader, or use the list queries, which build entries through CreateInstance.
 */
using EvriVio;
using MySql.Data.MySqlClient;
using ServerManagerLibrary;
using ServerManagerService.Hash;
using ServerManagerService.LogRepository.MySql;
using ServerManagerWindowsLibrary.LogRepository;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using XPlatformShared;
using XPlatformWindowsShared.Data;

namespace ServerManagerService
{
    public class MySqlEventLogRepository : BaseMySqlLogRepository<CBEventLogEntry>, IRepositoryEventLog
    {
        /// <summary>
        /// Fills the delete-index template with the escaped host and log name, the same pair that
        /// AddLogToIndex inserts.
        /// </summary>
        protected override string DeleteIndexSql
        {
            get { return String.Format(MySqlResources.DELETE_EVENTLOG_INDEX, EscapeValue(Host), EscapeValue(LogName)); }
        }

        /// <summary>
        /// These three overrides supply the _DESC_ASC templates, and IsAscending below reports
        /// false for this repository.
        /// </summary>
        protected override string QueryEntriesRangeSql { get { return MySqlResources.QUERY_ENTRIES_RANGE_DESC_ASC; } }

        protected override string QueryEntriesDateRangeSql { get { return MySqlResources.QUERY_ENTRIES_DATE_RANGE_DESC_ASC; } }

        protected override string QueryGetStartPositionSql { get { return MySqlResources.QUERY_START_POSITION_DESC_ASC; } }

        /// <summary>
        /// Optional filter used by GetNext; null or empty means no event-id condition. GetNext
        /// reads it only when it builds a new query, so set it before the first call.
        /// </summary>
        public HashSet<int> EventIds { get; set; }

        /// <summary>
        /// Optional level filter; when set, GetNext adds a `level_id` condition with its integer
        /// value.
        /// </summary>
        public EventLogEntryType? EventLogEntryType { get; set; }

        public MySqlEventLogRepository(string host, string log, MySqlDataProviderModel model, IBaseLogger logger, CancellationToken cancellationToken)
            : base(model, logger, cancellationToken)
        {
            Initialize(host, log);
        }

        public MySqlEventLogRepository(string host, string log, MySqlDataProviderModel model, string auxilary, IBaseLogger logger, CancellationToken cancellationToken)
            : base(model, auxilary, logger, cancellationToken)
        {
            Initialize(host, log);
        }

        /// <summary>
        /// Both constructors call this after the base constructor, because it uses db to escape the
        /// table name. For example, host "h1" and log "L" give "h1_evt_L" before escaping.
        /// </summary>
        private void Initialize(string host, string log)
        {
            Host = host;
            this.LogName = log;
            table = db.EscapeTableName($"{Host}_evt_{LogName}");
        }

        /// <summary>
        /// Prefixes the host with the Id of the model's parent, joined by a backslash.
        /// </summary>
        public string RepositoryHost { get { return $"{model.Parent.Id}\\{Host}"; } }

        public string FullName { get { return Host + "\\" + LogName; } }

        public bool IsAscending { get { return false; } }

        /// <summary>
        /// Open must come first because the next two steps run queries. The transaction begins only
        /// after the index row and the table exist, so those schema steps are not part of it.
        /// </summary>
        public void StartSession()
        {
            this.Open();
            this.AddLogToIndex();
            this.CreateTable();

            db.BeginTransaction();
        }

        /// <summary>
        /// Insertion strings are stored only when ActualMessage is empty and there is at least one
        /// string; otherwise the SQL literal null is written.
        /// </summary>
        public void WriteToSession(CBEventLogEntry e)
        {
            string escapeInsertionStrings;
            

            if (string.IsNullOrEmpty(e.ActualMessage) && e.InsertionStrings != null && e.InsertionStrings.Length > 0)
            {
                var buffer = new List<byte>();

                foreach (var s in e.InsertionStrings)
                {
                    // Each string becomes UTF-16 little-endian bytes followed by two zero bytes,
                    // so "ab" becomes 61 00 62 00 00 00.
                    var bytes = Encoding.Unicode.GetBytes(s);
                    buffer.AddRange(bytes);
                    buffer.AddRange(new byte[] { 00, 00 });
                }

                // Caps the packed buffer at 4096 bytes. Three strings of 2000 characters each give
                // 3 × 4002 = 12006 bytes, which are cut to 4096, so the cut can fall inside a
                // string.
                if (buffer.Count > 4096)
                {
                    buffer.RemoveRange(4096, buffer.Count - 4096);
                }
                
                // Turns the packed bytes into an SQL literal with the same helper that Write uses
                // for e.Data.
                escapeInsertionStrings = db.ByteArrayAsSqlString(buffer.ToArray());
            }
            else
            {
                escapeInsertionStrings = "null";
            }

            if (model.HashMode)
                this.WriteWithHash(e, escapeInsertionStrings);
            else
                this.Write(e, escapeInsertionStrings);
        }

        /// <summary>
        /// Builds a single INSERT statement. FormatString limits text to 256 characters for Source
        /// and Category, 128 for User and 8000 for Message, and the level is cast to a byte. Extra
        /// configured columns are appended as name and value lists.
        /// </summary>
        private void Write(CBEventLogEntry e, string sqlInsertionStrings)
        {
            string columnNames = ConvertColumnNamesToInsert(e);
            string columnValues = ConvertColumnValuesToInsert(e);


            String sqlInsert = String.Format(MySqlResources.INSERT_EVENTLOG_ENTRY, new Object[] {
                table,
                EscapeValue(e.Host),
                (byte) (int) e.Level,
                db.FormatString(e.Source, 256),
                db.FormatString(e.Category, 256),
                e.EventIdentifier,
                db.FormatString(e.User, 128),
                db.FormatString(e.Message, 8000), //should be int.MaxValue because Message is MEDIUMBLOB, but some strange exceptions are generated
                db.ByteArrayAsSqlString(e.Data),
                e.CategoryId,
                sqlInsertionStrings,
                MySqlBase.Format(e.DateTime),
                columnNames,
                columnValues,
            });

            try
            {
                // The new identity is stored on the entry, and WriteWithHash needs it to update
                // the hash of this row.
                e.Id = db.ExecuteQueryIdentity(sqlInsert);
            }
            catch (MySqlException ex)
            {
                // An entry with no extra column values rethrows every MySQL error unchanged.
                if (e.ColumnValueModels == null || e.ColumnValueModels.Count == 0)
                    throw;

                // An unknown column means the table lacks one of the extra columns. AddColumns
                // runs and the same statement is retried once; a second failure propagates.
                if (ex.Number == (int)MySqlErrorCode.BadFieldError) // Unknown column in 'field list'
                {
                    AddColumns();
                    e.Id = db.ExecuteQueryIdentity(sqlInsert);
                    return;
                }

                throw;
            }
        }

        /// <summary>
        /// The last row is read before the insert, so it is the predecessor of the new row.
        /// VerifyLastRecordWithHash can change counter and algorithm from their starting values of
        /// 0 and 2 through ref. The hash is written only when that call returns true.
        /// </summary>
        private void WriteWithHash(CBEventLogEntry e, string sqlInsertionStrings)
        {
            int counter = 0;
            int algorithm = 2;

            DataRow dr = ClsMiscellaneous.MySqlGetLastRowWithHashEvaluation(db, MySqlResources.QUERY_LASTROW_WITH_HASH, table);

            bool withHash = ClsMiscellaneous.VerifyLastRecordWithHash(dr, ColumnModels, ref counter, ref algorithm);

            this.Write(e, sqlInsertionStrings);

            if (withHash)
                ClsMiscellaneous.MySqlWriteHash(db, table, MySqlResources.QUERY_ENTRY_BY_ID, MySqlResources.UPDATE_HASH_P, MySqlResources.UPDATE_HASH_F, e.Id, dr, counter, algorithm, ColumnModels);
        }

        /// <summary>
        /// Runs synchronously and returns an already completed task. If any entry throws,
        /// CommitTransaction is skipped.
        /// </summary>
        public Task AppendAsync(List<CBEventLogEntry> entries)
        {
            db.BeginTransaction();
            
            foreach (var e in entries)
            {
                this.WriteToSession(e);
            }

            db.CommitTransaction();

            return Task.CompletedTask;
        }

        /// <summary>
        /// Uses the constructor that takes auxiliary when auxiliary is set. Each configured extra
        /// column is then read from the same reader row.
        /// </summary>
        protected override CBEventLogEntry CreateInstance(DbDataReader dr)
        {
            CBEventLogEntry e;
            if (auxiliary == null)
            {
                e = new CBEventLogEntry(LogName, dr);
            }
            else
            {
                e = new CBEventLogEntry(auxiliary, LogName, dr);
            }

            if (ColumnModels != null && ColumnModels.Count > 0)
            {
                foreach (ColumnModel cm in ColumnModels.Items)
                {
                    e.AddColumn(cm, dr);
                }
            }

            return e;
        }

        /// <summary>
        /// Used by the list queries, which read from DataRow; the logic matches the reader
        /// overload.
        /// </summary>
        protected override CBEventLogEntry CreateInstance(DataRow dr)
        {
            CBEventLogEntry e;
            if (auxiliary == null)
            {
                e = new CBEventLogEntry(LogName, dr);
            }
            else
            {
                e = new CBEventLogEntry(auxiliary, LogName, dr);
            }

            if (ColumnModels != null && ColumnModels.Count > 0)
            {
                foreach (ColumnModel cm in ColumnModels.Items)
                {
                    e.AddColumn(cm, dr);
                }
            }

            return e;
        }

        /// <summary>
        /// Passes the whole result table of the level-count query to EventLogLevelSummary.
        /// </summary>
        public EventLogLevelSummary GetLevelSummary()
        {
            string query = string.Format(MySqlResources.QUERY_EVENTLOG_LEVEL_COUNT, table);

            return new EventLogLevelSummary(db.ExecuteQuery(query));
        }

        public List<SourceIdentifier> GetTopEvents(DateTime oldestDT, DateTime latestDT, ushort maxRecords)
        {
            // The maxRecords value is the first format argument, followed by the table and the two
            // formatted date bounds.
            string query = string.Format(MySqlResources.QUERY_EVENTLOG_TOP_EVENTS, maxRecords, table, MySqlBase.Format(oldestDT), MySqlBase.Format(latestDT));

            return GetTopEvents(query);
        }

        private List<SourceIdentifier> GetTopEvents(string sql)
        {
            try
            {
                List<SourceIdentifier> entries = new List<SourceIdentifier>();

                foreach (DataRow dr in db.ExecuteQuery(sql).Rows)
                {
                    entries.Add(new SourceIdentifier(Host, LogName, dr));
                }

                return entries;
            }
            catch (MySqlException ex)
            {
                // Only a missing table is turned into the ERROR_LOG_NOT_CONSOLIDATED error, filled
                // with the host and log name. Every other MySQL error is rethrown.
                if (ex.Number != (int)MySqlErrorCode.NoSuchTable) // unknown object, derived from mssql implementation (InvalidObjectName)
                    throw;

                var template = Resources.ERROR_LOG_NOT_CONSOLIDATED;
                var dict = new Dictionary<string, object>();
                dict.Add(Resources.HOST, Host);
                dict.Add(Resources.LOG, LogName);

                throw template.Create(dict);
            }
        }

        /// <summary>
        /// Runs the grouped top-events query with the same translation of a missing table as
        /// GetTopEvents.
        /// </summary>
        public List<LevelEventIdCountModel> GetTopEventsGroupedByLevel()
        {
            string query = string.Format(MySqlResources.QUERY_EVENTLOG_TOP_EVENTS_GROUP_BY_LEVEL, table);

            try
            {
                List<LevelEventIdCountModel> models = new List<LevelEventIdCountModel>();

                foreach (DataRow dr in db.ExecuteQuery(query).Rows)
                {
                    models.Add(new LevelEventIdCountModel(dr));
                }

                return models;
            }
            catch (MySqlException ex)
            {
                if (ex.Number != (int)MySqlErrorCode.NoSuchTable) // unknown table, derived from mssql implementation (InvalidObjectName)
                    throw;

                var template = Resources.ERROR_LOG_NOT_CONSOLIDATED;
                var dict = new Dictionary<string, object>();
                dict.Add(Resources.HOST, Host);
                dict.Add(Resources.LOG, LogName);

                throw template.Create(dict);
            }
        }

        /* 
         * Get
         * 
         * */
        public override CBEventLogEntry GetNext()
        {
            try
            {
                // The query is built and the reader opened only when sqlDataReader is null; later
                // calls advance the same reader. Filter changes take effect only after the reader
                // has been used up and reset.
                if (sqlDataReader == null)
                {
                    // A missing table reads as no entries rather than as an error.
                    if (!db.TableExists(table))
                    {
                        return null;
                    }

                    string entryidCondition = null;
                    // Joins the ids with "or" inside parentheses: {10, 20} gives (`eventId`=10 or
                    // `eventId`=20), in the set's enumeration order.
                    if (EventIds != null && EventIds.Count > 0)
                    {
                        StringBuilder sb = new StringBuilder();
                        sb.Append("(");

                        int c = 0;
                        foreach (Int32 i in EventIds)
                        {
                            if (c == 0)
                            {
                                sb.Append("`eventId`=" + i.ToString());
                            }
                            else
                            {
                                sb.Append(" or `eventId`=" + i.ToString());
                            }

                            c++;
                        }

                        sb.Append(")");
                        entryidCondition = sb.ToString();
                    }

                    string eventlogentrytype = null;
                    if (EventLogEntryType != null)
                    {
                        eventlogentrytype = string.Format("`level_id`={0}", (int) EventLogEntryType);
                    }

                    string query;
                    // Ticks of 0 marks a date as unset. With both dates set, the date-range
                    // template is used. With only latestDT set, the single-date template is used.
                    // With neither, the plain template is used. An oldestDT set on its own is
                    // ignored.
                    if (oldestDT.Ticks > 0 && latestDT.Ticks > 0)
                    {
                        if (!String.IsNullOrEmpty(entryidCondition))
                        {
                            entryidCondition = " and "+entryidCondition;
                        }

                        if (!String.IsNullOrEmpty(eventlogentrytype))
                        {
                            eventlogentrytype = " and "+eventlogentrytype;
                        }

                        // Concatenating a null string yields an empty string. With both filters
                        // set, the tail reads " and (`eventId`=10) and `level_id`=2".
                        query = string.Format(MySqlResources.QUERY_EVENT_LOG_ENTRIES_DATE_RANGE_DESC_ASC, table, MySqlBase.Format(oldestDT), MySqlBase.Format(latestDT), entryidCondition+eventlogentrytype);
                    }
                    else if (latestDT.Ticks > 0)
                    {
                        if (!String.IsNullOrEmpty(entryidCondition))
                        {
                            entryidCondition = " and "+entryidCondition;
                        }

                        if (!String.IsNullOrEmpty(eventlogentrytype))
                        {
                            eventlogentrytype = " and "+eventlogentrytype;
                        }

                        query = string.Format(MySqlResources.QUERY_EVENT_LOG_ENTRIES_DATE, table, MySqlBase.Format(latestDT), entryidCondition+eventlogentrytype);
                    }
                    else
                    {
                        // Without date bounds, the first condition present gets " where " and a
                        // second one gets " and "; with no filters, where stays null.
                        string where = null;

                        if (!String.IsNullOrEmpty(entryidCondition))
                        {
                            where = " where " + entryidCondition;

                            if (!String.IsNullOrEmpty(eventlogentrytype))
                            {
                                where += " and "+eventlogentrytype;
                            }
                        }
                        else if (!string.IsNullOrEmpty(eventlogentrytype))
                        {
                            where = " where "+eventlogentrytype;
                        }

                        query = string.Format(MySqlResources.QUERY_EVENT_LOG_ENTRIES, table, where);
                    }

                    sqlDataReader = db.ExecuteReader(query);
                }

                // Returns one entry per call. At the end, the reader is closed and cleared so that
                // the next call runs a fresh query, and null is returned.
                if (sqlDataReader.Read())
                {
                    return CreateInstance(sqlDataReader);
                }
                else
                {
                    sqlDataReader.Close();
                    sqlDataReader = null;

                    return null;
                }
            }
            catch (MySqlException ex)
            {
                // A table dropped while reading also reads as the end of the entries.
                if (ex.Number == (int)MySqlErrorCode.NoSuchTable) // Table unknown, derived from mssql implementation (InvalidObjectName)
                {
                    return null;
                }
                else
                {
                    throw;
                }
            }
            catch (Exception)
            {
                // Only exceptions that are not MySqlException reach here. A MySqlException
                // rethrown by the catch above is not caught again, so it does not close the
                // repository.
                this.Close();

                throw;
            }
        }

        public List<CBEventLogEntry> GetEntries(List<int> eventIds, DateTime oldestDT, DateTime latestDT)
        {
            // Unlike the overload that takes a level, this one has no branch for a null or empty
            // eventIds list.
            List<CBEventLogEntry> entries = new List<CBEventLogEntry>();

            StringBuilder sb = new StringBuilder();
            sb.Append("(");

            for (int c = 0; c < eventIds.Count; c++)
            {
                if (c == 0)
                {
                    sb.Append("`eventId`=" + eventIds[c].ToString());
                }
                else
                {
                    sb.Append(" or `eventId`=" + eventIds[c].ToString());
                }
            }

            sb.Append(")");

            string query = string.Format(MySqlResources.QUERY_EVENTLOG_EVENT_IDS, table, sb.ToString(), MySqlBase.Format(oldestDT), MySqlBase.Format(latestDT));

            foreach (DataRow dr in db.ExecuteQuery(query).Rows)
            {
                entries.Add(CreateInstance(dr));
            }

            return entries;
        }

        public List<CBEventLogEntry> GetEntries(EventLogEntryType level, List<int> eventIds, DateTime oldestDT, DateTime latestDT)
        {
            List<CBEventLogEntry> entries = new List<CBEventLogEntry>();

            StringBuilder sb = new StringBuilder();

            // With ids, the condition is "(ids) and `level_id`=n"; with a null or empty list, only
            // the level condition is used.
            if (eventIds != null && eventIds.Count > 0)
            {
                sb.Append("(");

                for (int c = 0; c < eventIds.Count; c++)
                {
                    if (c == 0)
                    {
                        sb.Append("`eventId`=" + eventIds[c].ToString());
                    }
                    else
                    {
                        sb.Append(" or `eventId`=" + eventIds[c].ToString());
                    }
                }

                sb.Append(")");
                sb.Append(" and `level_id`=" + ((int)level).ToString());
            }
            else
            {
                sb.Append("`level_id`=" + ((int)level).ToString());
            }


            string query = string.Format(MySqlResources.QUERY_EVENTLOG_EVENT_IDS, table, sb.ToString(), MySqlBase.Format(oldestDT), MySqlBase.Format(latestDT));

            foreach (DataRow dr in db.ExecuteQuery(query).Rows)
            {
                entries.Add(CreateInstance(dr));
            }

            return entries;
        }

        /**
         * 
         * Private
         * 
         * 
         * */
        private void AddLogToIndex()
        {
            // The insert runs only when the existence query returns 0.
            string query = String.Format(MySqlResources.QUERY_EVENTLOG_INDEX_EXISTS, EscapeValue(Host), EscapeValue(LogName));
            if (db.ExecuteQueryIdentity(query) == 0)
            {
                query = String.Format(MySqlResources.INSERT_EVENTLOG_INDEX, EscapeValue(Host), EscapeValue(LogName));
                db.Execute(query);
            }
        }

        private static string EscapeValue(string value)
        {
            // Null passes through as null, and String.Format renders it as an empty string in the
            // template.
            return value == null ? null : MySqlHelper.EscapeString(value);
        }

        private void CreateTable()
        {
            if (!db.TableExists(table))
            {
                // A fresh GUID names the primary key, and the same name is passed to both the
                // table template and the date-index template.
                String pkName = Guid.NewGuid().ToString();
                var sql = String.Format(MySqlResources.CREATE_TABLE_EVENTLOG, table, pkName);
                db.Execute(sql);

                sql = String.Format(MySqlResources.CREATE_INDEX_DATE, table, pkName);
                db.Execute(sql);
            }

            // In hash mode the hash columns are checked on every call, so a table that already
            // exists also receives them.
            if (model.HashMode)
            {
                ClsMiscellaneous.MySqlVerifyExistenceHashColumns(db, MySqlResources.QUERY_COLUMN, MySqlResources.ALTER_TABLE_ADD_COLUMN_HASH, table, Log);
            }
        }
    }
}
