/*
 * Generic base for storing and reading log entries of type T in a single MySQL table, through a
 * MySqlBase connection built from the provider model. Subclasses supply the SQL templates for
 * ranges, date ranges and start positions, the index-cleanup SQL, and the CreateInstance mapping
 * from a reader or row to T. Reads either stream forward through a data reader held in a field
 * (GetNext) or load whole result sets as DataTables (ranges, latest entries, summaries). Callers
 * open the connection first, with Open, Open(DateTime, DateTime) or StartArchiveSession, and end
 * with Close, CommitSession, CommitArchiveSession or CloseSession. Most reads treat MySQL's
 * NoSuchTable error as an empty log instead of a failure.
 */
using MySql.Data.MySqlClient;
using ServerManagerLibrary;
using ServerManagerService.LogRepository.MySql;
using ServerManagerWindowsLibrary;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Text;
using System.Threading;
using XPlatformShared;
using XPlatformShared.Data;
using XPlatformWindowsShared.Data;

namespace ServerManagerService
{
    /// <summary>
    /// Connection, reader and date-window state lives in instance fields, so one instance serves
    /// one reader at a time and is not meant to be shared across concurrent calls.
    /// </summary>
    public abstract class BaseMySqlLogRepository<T> : IDisposable where T : BaseEntry
    {
        /// <summary>
        /// Table name substituted as argument {0} into every SQL template; this class reads it but
        /// never assigns it.
        /// </summary>
        protected string table;
        protected MySqlBase db;
        /// <summary>
        /// Lower bound of the window GetNext reads; a value with Ticks 0, such as
        /// default(DateTime), counts as unset.
        /// </summary>
        protected DateTime oldestDT;
        /// <summary>
        /// Upper bound of the GetNext window; a value with Ticks 0 counts as unset.
        /// </summary>
        protected DateTime latestDT;
        /// <summary>
        /// Reader shared by GetNext across calls and reused by Truncate; null means no query is in
        /// progress.
        /// </summary>
        protected DbDataReader sqlDataReader;
        protected string auxiliary;

        protected MySqlDataProviderModel model;
        protected CancellationToken cancellationToken;
        private readonly IBaseLogger logger;

        public ListModel<ColumnModel> ColumnModels { get; set; }
        public string Database => db.Database;

        protected abstract string QueryEntriesRangeSql { get; }
        protected abstract string QueryEntriesDateRangeSql { get; }
        protected abstract string QueryGetStartPositionSql { get; }

        /// <summary>
        /// Only builds the MySqlBase from the model's host, database, credentials and timeouts; no
        /// connection is opened until Open, Delete or Truncate.
        /// </summary>
        public BaseMySqlLogRepository(MySqlDataProviderModel model, IBaseLogger logger, CancellationToken cancellationToken)
        {
            this.model = model;
            this.logger = logger;
            this.cancellationToken = cancellationToken;
            this.db = new MySqlBase(model.Host, model.Database, model.UserName, model.Pswd, model.ConnectionTimeout, model.CommandTimeout, this.cancellationToken);
        }
        /// <summary>
        /// The extra string is kept in auxiliary and returned by DataProviderName.
        /// </summary>
        public BaseMySqlLogRepository(MySqlDataProviderModel model, string auxilary, IBaseLogger logger, CancellationToken cancellationToken)
            : this(model, logger, cancellationToken)
        {
            this.auxiliary = auxilary;
        }

        /// <summary>
        /// Closes any pending reader before closing and disposing the connection.
        /// </summary>
        public virtual void Dispose()
        {
            if (sqlDataReader != null)
            {
                sqlDataReader.Close();
                sqlDataReader = null;
            }

            if (db != null)
            {
                db.Close();
                db.Dispose();
            }
        }

        public string GetConnectionInformation()
        {
            return this.db.Host + " | " + this.db.Database + " | " + this.table;
        }

        abstract protected T CreateInstance(DbDataReader dr);
        abstract protected T CreateInstance(DataRow dr);

        public string DataProviderName => auxiliary;
        public string DatabaseName => db.Database;
        public BaseDataProviderModel BaseDataProviderModel => this.model;
        public string Host { get; set; }
        public string LogName { get; set; }

        /// <summary>
        /// Leaves oldestDT and latestDT as they are, so a later GetNext uses whatever window was
        /// set before.
        /// </summary>
        public void Open()
        {
            db.Open();
        }
        /// <summary>
        /// Sets the window that GetNext turns into its first query, then opens the connection.
        /// </summary>
        public void Open(DateTime oldestDT, DateTime latestDT)
        {
            this.oldestDT = oldestDT;
            this.latestDT = latestDT;
            db.Open();
        }
        /// <summary>
        /// Clearing the reader field makes the next GetNext issue a fresh query instead of
        /// continuing the old one.
        /// </summary>
        public void Close()
        {
            if (sqlDataReader != null)
            {
                sqlDataReader = null;
            }

            db.Close();
        }
        public void CommitSession()
        {
            db.CommitTransaction();
            this.Close();
        }
        /// <summary>
        /// Rollback errors are swallowed so that Close still runs, for example when no transaction
        /// was begun.
        /// </summary>
        public void CloseSession()
        {
            try
            {
                db.Rollback();
            }
            catch (Exception)
            {
            }
            this.Close();
        }
        /// <summary>
        /// Opens with a date window and begins a transaction; end it with CommitArchiveSession, or
        /// with CloseSession to roll back.
        /// </summary>
        public virtual void StartArchiveSession(DateTime oldesdDT, DateTime latestDT)
        {
            this.Open(oldesdDT, latestDT);
            db.BeginTransaction();
        }
        public void CommitArchiveSession()
        {
            db.CommitTransaction();
            this.Close();
        }
        protected abstract string DeleteIndexSql { get; }
        /// <summary>
        /// Opens its own connection, drops the table if it exists and runs DeleteIndexSql in one
        /// transaction; any failure rolls back and rethrows, and the connection is closed in every
        /// case.
        /// </summary>
        public void Delete()
        {
            db.Open();
            try
            {
                db.BeginTransaction();
                if (db.TableExists(this.table))
                {
                    db.DropTable(this.table);
                }
                db.Execute(this.DeleteIndexSql);
                db.CommitTransaction();
            }
            catch (Exception)
            {
                db.Rollback();
                throw;
            }
            finally
            {
                db.Close();
            }
        }
        /// <summary>
        /// Runs on the current connection state without opening it or starting a transaction.
        /// </summary>
        public void Delete(int id)
        {
            string sql = string.Format(MySqlResources.DELETE_LOG_ENTRY, this.table, id);
            this.db.Execute(sql);
        }
        /// <summary>
        /// Returns the first column of the first row of QUERY_OLDEST_ENTRY_DATE; an empty result or
        /// a missing table gives default(DateTime), whose Ticks are 0.
        /// </summary>
        public DateTime GetOldestDateTime()
        {
            string sql = string.Format(MySqlResources.QUERY_OLDEST_ENTRY_DATE, this.table);

            DateTime oldestDT;
            try
            {
                DataTable dt = this.db.ExecuteQuery(sql);
                if (dt.Rows.Count > 0)
                {
                    oldestDT = (DateTime)dt.Rows[0][0];
                }
                else
                {
                    oldestDT = default(DateTime);
                }
            }
            catch (MySqlException e)
            {
                if (e.Number == (int)MySqlErrorCode.NoSuchTable)
                {
                    oldestDT = default(DateTime);
                }
                else
                {
                    throw;
                }
            }

            return oldestDT;
        }
        /// <summary>
        /// Call repeatedly to stream entries; it returns null once the rows are exhausted, and the
        /// next call then starts the query again.
        /// </summary>
        public virtual T GetNext()
        {
            T entry;
            string sql;
            try
            {
                // The query is chosen only on the first call; later calls just advance the held
                // reader.
                if (sqlDataReader == null)
                {
                    // With both bounds set the subclass date-range SQL is used; with only latestDT
                    // set, e.g. after Open(default, someDate), QUERY_ENTRIES_DATE is used;
                    // otherwise every entry is read.
                    if (oldestDT.Ticks > 0 && latestDT.Ticks > 0)
                    {
                        sql = string.Format(this.QueryEntriesDateRangeSql, this.table, MySqlBase.Format(oldestDT), MySqlBase.Format(latestDT));
                    }
                    else if (latestDT.Ticks > 0)
                    {
                        sql = string.Format(MySqlResources.QUERY_ENTRIES_DATE, this.table, MySqlBase.Format(latestDT));
                    }
                    else
                    {
                        sql = string.Format(MySqlResources.QUERY_ENTRIES, this.table);
                    }
                    sqlDataReader = this.db.ExecuteReader(sql);
                }

                if (sqlDataReader.Read())
                {
                    entry = this.CreateInstance(this.sqlDataReader);
                }
                else
                {
                    // Closing and clearing the reader here lets the same connection run other
                    // commands afterwards.
                    sqlDataReader.Close();
                    sqlDataReader = null;
                    entry = null;
                }

            }
            catch (MySqlException e)
            {
                // A missing table yields null without closing the connection; other MySQL errors
                // are rethrown from this clause and so do not reach the general handler below.
                if (e.Number == (int)MySqlErrorCode.NoSuchTable)
                {
                    entry = null;
                }
                else
                {
                    throw;
                }

            }
            catch (Exception)
            {
                Close();
                throw;
            }

            return entry;
        }

        /// <summary>
        /// Loads QUERY_LATEST_ENTRY into a DataTable and maps its first row; no rows or a missing
        /// table return null.
        /// </summary>
        public T GetLastEntry()
        {
            string sql;
            DataTable dt;
            T entry;
            try
            {
                sql = string.Format(MySqlResources.QUERY_LATEST_ENTRY, this.table);
                dt = this.db.ExecuteQuery(sql);

                if (dt.Rows.Count <= 0)
                {
                    entry = null;
                }
                else
                {
                    entry = CreateInstance(dt.Rows[0]);
                }
            }
            catch (MySqlException e)
            {
                if (e.Number == (int)MySqlErrorCode.NoSuchTable)
                {
                    entry = null;
                    return entry;
                }
                else
                {
                    throw;
                }
            }

            return entry;
        }

        /// <summary>
        /// Returns null when the table is missing and also when it has no rows, because entries is
        /// only created once a latest entry exists.
        /// </summary>
        public List<T> GetLastEntries()
        {
            if (!db.TableExists(this.table))
            {
                return null;
            }

            T oldEntry;
            List<T> entries = null;

            string sql = string.Format(MySqlResources.QUERY_LATEST_ENTRY, this.table);
            DataTable dt = this.db.ExecuteQuery(sql);

            if (dt.Rows.Count > 0)
            {
                oldEntry = CreateInstance(dt.Rows[0]);

                // The latest entry's timestamp is fed back into QUERY_LATEST_ENTRIES to collect
                // every entry at that time.
                sql = string.Format(MySqlResources.QUERY_LATEST_ENTRIES, this.table, MySqlBase.Format(oldEntry.DateTime));
                dt = this.db.ExecuteQuery(sql);

                entries = new List<T>();
                // With two or more rows all of them are mapped anew; with zero or one row the
                // entry already read by the first query is returned alone.
                if (dt.Rows.Count > 1)
                {
                    foreach (DataRow dr in dt.Rows)
                    {
                        entries.Add(CreateInstance(dr));
                    }
                }
                else
                {
                    entries.Add(oldEntry);
                }
            }

            return entries;
        }

        /// <summary>
        /// startPosition is 1-based and is passed as startPosition - 1, so 1 becomes offset 0 and
        /// 101 becomes offset 100; totalCount comes from a separate QUERY_COUNT_DATE query.
        /// </summary>
        public List<T> GetRange(int startPosition, int maxCount, out int totalCount)
        {
            try
            {
                string sql = string.Format(this.QueryEntriesRangeSql, this.table, startPosition - 1, maxCount);
                DataTable dt = this.db.ExecuteQuery(sql);

                List<T> entries = new List<T>();

                foreach (DataRow dr in dt.Rows)
                {
                    entries.Add(CreateInstance(dr));
                }

                sql = string.Format(MySqlResources.QUERY_COUNT_DATE, this.table);
                totalCount = this.db.ExecuteQueryIdentity(sql);

                return entries;
            }
            catch (MySqlException e)
            {
                // A missing table gives an empty list and totalCount 0 instead of an error.
                if (e.Number == (int)MySqlErrorCode.NoSuchTable)
                {
                    totalCount = 0;
                    return new List<T>();
                }
                else
                {
                    throw;
                }
            }
            catch (Exception)
            {
                Close();
                throw;
            }
        }

        /// <summary>
        /// Finds the 1-based position for latestDT, then returns the page starting there along with
        /// the position used.
        /// </summary>
        public List<T> GetRange(DateTime latestDT, int maxCount, out int startPosition, out int totalCount)
        {
            try 
            { 
                DateTime now = DateTime.Now;
                // A time less than one minute old starts at position 1 without querying; e.g.
                // latestDT 30 seconds ago plus one minute is later than now.
                if (latestDT.AddMinutes(1) > now)
                {
                    startPosition = 1;
                }
                else
                {
                    string sql = string.Format(this.QueryGetStartPositionSql, this.table, MySqlBase.Format(latestDT));
                    startPosition = this.db.ExecuteQueryIdentity(sql);
                }

                // A position of 0 or less from the start-position query gives an empty page, with
                // startPosition set one past the end, e.g. 250 entries give 251.
                if (startPosition > 0)
                {
                    // The nested GetRange has its own handlers, so a missing table there returns
                    // its own empty result with totalCount 0.
                    return GetRange(startPosition, maxCount, out totalCount);
                }
                else
                {
                    string sqlCount = string.Format(MySqlResources.QUERY_COUNT_DATE, this.table);
                    totalCount = this.db.ExecuteQueryIdentity(sqlCount);
                    startPosition = totalCount + 1;

                    return new List<T>();
                }

            }
            catch (MySqlException e)
            {
                if (e.Number == (int)MySqlErrorCode.NoSuchTable)
                {
                    startPosition = 1;
                    totalCount = 0;
                    return new List<T>();
                }
                else
                {
                    throw;
                }
            }
            catch (Exception)
            {
                Close();
                throw;
            }

        }

        /// <summary>
        /// Gathers latest and oldest times, entry count and sizes into a TableMetaDataModel;
        /// LatestDT stays default when the table has no entries.
        /// </summary>
        public TableMetaDataModel GetSummary()
        {
            TableMetaDataModel model = new TableMetaDataModel();

            T entry = this.GetLastEntry();
            if (entry != null)
            {
                model.LatestDT = entry.DateTime;
            }

            model.OldestDT = this.GetOldestDateTime();
            model.NumberOfEntries = (uint)this.GetEntryCount();

            // The returned array holds the data size at index 0 and the index size at index 1.
            ulong[] sizes = db.GetTableSize(this.table);

            model.DataSize = sizes[0];
            model.IndexSize = sizes[1];

            model.Table = this.table;

            return model;
        }

        public int GetEntryCount()
        {
            return db.GetRecordCount(this.table);
        }
        /// <summary>
        /// Truncates the local time to midnight, so a call at 15:00 passes yesterday 00:00 and
        /// today 00:00 as the two bounds of QUERY_COUNT_YESTERDAY.
        /// </summary>
        public int GetCountYesterday()
        {
            DateTime datetimeNow = DateTime.Now;
            DateTime now = new DateTime(datetimeNow.Year, datetimeNow.Month, datetimeNow.Day);
            DateTime yesterday = now.AddDays(-1);
            string sql = string.Format(MySqlResources.QUERY_COUNT_YESTERDAY, this.table, MySqlBase.FormatDate(yesterday), MySqlBase.FormatDate(now));
            return this.db.ExecuteQueryIdentity(sql);
        }
        /// <summary>
        /// Removes entries in the hour before minDT, either all of them or those matching the
        /// filter, and returns how many were removed; the table and its index are dropped when it
        /// ends up empty.
        /// </summary>
        public int Truncate(FilterModel filterModel, DateTime minDT)
        {
            int count = 0;
            string sql;
            T entry;
            // Opens the connection only when it is not already open and closes it only in that
            // case, so a caller's open session is left as it was.
            bool isOpen = db.IsOpen;
            if (!isOpen)
            {
                db.Open();
            }

            try
            {
                if (db.TableExists(table))
                {
                    if (filterModel != null)
                    {
                        FilterExecuter<T> filterExecutor = this.CreateFilterExecutor(filterModel);
                        List<int> idsToDelete = new List<int>();

                        // The window runs from minDT minus one hour to minDT; e.g. minDT 12:00
                        // gives 11:00 to 12:00.
                        sql = string.Format(MySqlResources.QUERY_LOG_ENTRIES_DATE_NO_ORDERBY, this.table, MySqlBase.Format(minDT.AddHours(-1)), MySqlBase.Format(minDT));
                        // The using block disposes the reader held in the field, and the field is
                        // cleared afterwards.
                        using (sqlDataReader = db.ExecuteReader(sql))
                        {
                            while (sqlDataReader.Read())
                            {
                                entry = CreateInstance(sqlDataReader);
                                if (filterExecutor.IsMatch(entry))
                                {
                                    idsToDelete.Add(entry.Id);
                                }
                            }
                        }

                        sqlDataReader = null;
                        count = Delete(idsToDelete);
                    }
                    else
                    {
                        sql = string.Format(MySqlResources.DELETE_OLD_ENTRIES, this.table, MySqlBase.Format(minDT.AddHours(-1)), MySqlBase.Format(minDT));
                        // Without a filter one DELETE statement does the work and its affected-row
                        // count is returned.
                        count = db.ExecuteNonQuery(sql);
                    }

                    // If no entry is left the table is dropped and DeleteIndexSql runs, so an
                    // empty log leaves neither table nor index behind.
                    entry = GetLastEntry();
                    if (entry == null)
                    {
                        db.DropTable(table);
                        db.Execute(DeleteIndexSql);
                    }
                }
                else
                {
                    // A missing table still gets DeleteIndexSql run, and the count stays 0.
                    db.Execute(DeleteIndexSql);
                }
            }
            finally
            {
                if (!isOpen)
                {
                    db.Close();
                }
            }

            return count;
        }

        /// <summary>
        /// Deletes one row per id; an empty list returns 0 without touching the database.
        /// </summary>
        protected int Delete(List<int> idsToDelete)
        {
            int count = 0;

            if (idsToDelete.Count > 0)
            {
                // Joins a transaction the caller already opened; otherwise it opens, commits and
                // on failure rolls back its own.
                bool isTransacted = this.db.IsTransacted;
                if (!isTransacted)
                {
                    this.db.BeginTransaction();
                }

                try
                {
                    foreach (int id in idsToDelete)
                    {
                        string sql = string.Format(MySqlResources.DELETE_LOG_ENTRY, this.table, id);
                        db.ExecuteNonQuery(sql);
                    }

                    if (!isTransacted)
                    {
                        this.db.CommitTransaction();
                    }

                    // The result is the number of ids given, not rows affected, so ids already
                    // gone are still counted.
                    count += idsToDelete.Count;
                }
                catch (Exception)
                {
                    if (!isTransacted)
                    {
                        this.db.Rollback();
                    }

                    throw;
                }
            }

            return count;
        }

        public FilterExecuter<T> CreateFilterExecutor(FilterModel filterModel)
        {
            return new FilterExecuter<T>(filterModel);
        }

        public void SetNotes(BaseEntry e)
        {
            // The notes text goes through db.FormatString with 4000 passed before it is placed in
            // UPDATE_NOTES.
            string sql = string.Format(MySqlResources.UPDATE_NOTES, this.table, this.db.FormatString(e.Notes, 4000), e.Id);

            this.db.Execute(sql);
        }

        /// <summary>
        /// Issues one UPDATE per id with the flag cast to a byte; no transaction is started here.
        /// </summary>
        public void SetFlag(int[] ids, FlagTypes flag)
        {
            foreach (int id in ids)
            {
                this.db.Execute(string.Format(MySqlResources.UPDATE_FLAG, this.table, (byte)flag, id));
            }
        }

        protected void Log(Level level, string message, Dictionary<string, object> kvps)
        {
            // Prefixes the concrete subclass name; with a null logger nothing is written.
            this.logger?.Log(level, this.GetType().Name + ": " + message, kvps);
        }

        /// <summary>
        /// Builds a column-name fragment for an INSERT, each name prefixed with ", " and quoted
        /// with backticks; e.g. column models A and B with the entry holding only B give ", `B`".
        /// </summary>
        public string ConvertColumnNamesToInsert(BaseEntry entry)
        {
            // Null is returned when there are no column models or the entry has no values; an
            // empty string is returned when none of the keys match.
            if (this.ColumnModels == null || this.ColumnModels.Count == 0)
            {
                return null;
            }

            if (entry.ColumnValueModels == null || entry.ColumnValueModels.Count == 0)
            {
                return null;
            }

            StringBuilder sb = new StringBuilder();
            int cnt = 0;

            // Iterates ColumnModels in the same order and with the same ContainsKey test as
            // ConvertColumnValuesToInsert, which keeps names and values aligned.
            foreach (ColumnModel c in this.ColumnModels.Items)
            {
                if (entry.ColumnValueModels.ContainsKey(c.Key))
                {
                    sb.Append(", `" + c.Key + "`");
                    cnt++;
                }
            }

            return sb.ToString();
        }
        /// <summary>
        /// Yields lazily and yields nothing when ColumnModels is null.
        /// </summary>
        public IEnumerable<ColumnModel> GetExtendedColumns()
        {
            if (this.ColumnModels != null)
            {
                foreach (ColumnModel c in this.ColumnModels.Items)
                {
                    yield return c;
                }
            }
        }
        /// <summary>
        /// Builds the value fragment matching ConvertColumnNamesToInsert, each value prefixed with
        /// ", " and formatted by the column's declared type rather than the value's runtime type.
        /// </summary>
        public string ConvertColumnValuesToInsert(BaseEntry entry)
        {
            if (this.ColumnModels == null || this.ColumnModels.Count == 0)
            {
                return null;
            }

            if (entry.ColumnValueModels == null || entry.ColumnValueModels.Count == 0)
            {
                return null;
            }

            StringBuilder sb = new StringBuilder();
            int cnt = 0;

            foreach (ColumnModel c in this.ColumnModels.Items)
            {
                if (entry.ColumnValueModels.ContainsKey(c.Key))
                {
                    ColumnValueModel cv = entry.ColumnValueModels[c.Key];
                    sb.Append(", ");

                    bool bBool;
                    Nullable<DateTime> dtNullable;
                    Nullable<TimeSpan> tsNullable;
                    Nullable<Byte> b;
                    switch (c.DataType)
                    {
                        case DataTableDataTypes.TEXT:
                            // A value that is not a string becomes null before formatting.
                            string text = cv.Value as string;
                            text = db.FormatString(text);
                            sb.Append(text);
                            break;

                        case DataTableDataTypes.BIT:
                            object o = cv.Value;
                            // A BIT value that is not a bool is written as SQL null.
                            if (o is bool)
                            {
                                bBool = (bool)o;
                                sb.Append(bBool ? "1" : "0");
                            }
                            else
                            {
                                sb.Append("null");
                            }
                            break;

                        case DataTableDataTypes.BYTE:
                        case DataTableDataTypes.INT16:
                        case DataTableDataTypes.INT32:
                        case DataTableDataTypes.INT64:
                        case DataTableDataTypes.UINT16:
                        case DataTableDataTypes.UINT32:
                        case DataTableDataTypes.UINT64:
                        case DataTableDataTypes.FLOAT:
                        case DataTableDataTypes.DOUBLE:
                        case DataTableDataTypes.DECIMAL:
                            // InvariantCulture keeps a decimal point, so 1.5 is written as 1.5
                            // regardless of locale, and a null value is written as the text null.
                            sb.Append(Convert.ToString(cv.Value ?? "null", CultureInfo.InvariantCulture));
                            break;

                        case DataTableDataTypes.DATETIME:
                            // A value that is not a DateTime becomes a null DateTime? before
                            // db.Format.
                            dtNullable = cv.Value as Nullable<DateTime>;
                            string dt = db.Format(dtNullable);
                            sb.Append(dt);
                            break;

                        case DataTableDataTypes.TIMESPAN:
                            tsNullable = cv.Value as Nullable<TimeSpan>;
                            string ts = db.Format(tsNullable);
                            sb.Append(ts);
                            break;

                        case DataTableDataTypes.LEVEL:
                            // Starts as null so that any value that is not a Level is formatted as
                            // null; a Level is written as its byte value.
                            b = null;
                            o = cv.Value;
                            if (o is Level)
                            {
                                Level level = (Level)o;
                                b = (byte)level;
                            }

                            string levelString = db.Format(b);
                            sb.Append(levelString);
                            break;

                        case DataTableDataTypes.IPADDRESSV4:
                        case DataTableDataTypes.IPADDRESSV6:
                        case DataTableDataTypes.IPPORTADDRESSV6:
                            // The value is appended as its string form, with no quoting or
                            // formatting.
                            sb.Append(cv.Value);
                            break;

                        default:
                            sb.Append("null");
                            break;
                    }

                    cnt++;
                }
            }

            return sb.ToString();
        }
        /// <summary>
        /// Adds a DataColumn for every extended column whose data type maps to a CLR type; types
        /// with no mapping are skipped.
        /// </summary>
        public void AddColumns(DataTable dt)
        {
            foreach (ColumnModel c in this.GetExtendedColumns())
            {
                Type type = c.DataType.GetDataType();
                if (type != null)
                {
                    dt.Columns.Add(new DataColumn(c.Key, type));
                }
            }
        }
        /// <summary>
        /// Copies every value the entry holds into the row by key; the DataRow indexer throws if
        /// the row's table lacks that column.
        /// </summary>
        public void AddColumns(BaseEntry entry, DataRow dr)
        {
            if (this.ColumnModels == null || this.ColumnModels.Count == 0)
            {
                return;
            }

            if (entry.ColumnValueModels == null || entry.ColumnValueModels.Count == 0)
            {
                return;
            }

            foreach (KeyValuePair<string, ColumnValueModel> kvp in entry.ColumnValueModels)
            {
                dr[kvp.Key] = kvp.Value.Value;
            }
        }
        /// <summary>
        /// Brings the table schema in line with ColumnModels: adds missing columns as nullable SQL
        /// types, then creates or drops each column's index.
        /// </summary>
        public void AddColumns()
        {
            if (this.ColumnModels == null || this.ColumnModels.Count == 0)
            {
                return;
            }

            foreach (ColumnModel c in this.ColumnModels.Items)
            {
                if ((!db.ColumnExists(this.table, c.Key)) && (!db.ColumnExists(this.table, c.Key)))
                {
                    string sql;
                    switch (c.DataType)
                    {
                        case DataTableDataTypes.TEXT:
                            sql = "varchar(" + c.MaxLength + ") NULL";
                            break;

                        case DataTableDataTypes.BIT:
                            sql = "BIT NULL";
                            break;

                        case DataTableDataTypes.BYTE:
                        case DataTableDataTypes.LEVEL:
                            sql = "TINYINT UNSIGNED NULL";
                            break;

                        case DataTableDataTypes.INT16:
                            sql = "SMALLINT NULL";
                            break;

                        case DataTableDataTypes.INT32:
                        case DataTableDataTypes.IPADDRESSV4:
                        case DataTableDataTypes.IPPORTADDRESSV6:
                            sql = "INT NULL";
                            break;

                        case DataTableDataTypes.INT64:
                            sql = "BIGINT NULL";
                            break;

                        case DataTableDataTypes.UINT16:
                            sql = "SMALLINT UNSIGNED NULL";
                            break;

                        case DataTableDataTypes.UINT32:
                            sql = "INT UNSIGNED NULL";
                            break;

                        case DataTableDataTypes.UINT64:
                        case DataTableDataTypes.IPADDRESSV6:
                            sql = "BIGINT UNSIGNED NULL";
                            break;

                        case DataTableDataTypes.DATETIME:
                            sql = "DATETIME NULL";
                            break;

                        // TimeSpan values are stored in a BIGINT column.
                        case DataTableDataTypes.TIMESPAN:
                            sql = "BIGINT NULL";
                            break;

                        case DataTableDataTypes.FLOAT:
                            sql = "FLOAT NULL";
                            break;

                        case DataTableDataTypes.DOUBLE:
                            sql = "DOUBLE NULL";
                            break;

                        case DataTableDataTypes.DECIMAL:
                            sql = "DECIMAL NULL";
                            break;

                        default:
                            // Unknown types fall back to a varchar of the column's MaxLength, the
                            // same as TEXT.
                            sql = "varchar(" + c.MaxLength + ") NULL";
                            break;
                    }
                    sql = string.Format(MySqlResources.ALTER_TABLE_ADD_COLUMN, this.table, c.Key, sql);
                    this.db.ExecuteQuery(sql);
                }
            }

            // Each indexed key gets an index named Idx_ plus the key; e.g. key Port with Index
            // true ensures Idx_Port exists, and with Index false an existing Idx_Port is dropped.
            foreach (ColumnModel c in this.ColumnModels.Items)
            {
                string idxName = "Idx_" + c.Key;
                if (c.Index)
                {
                    if (!db.IndexExists(this.table, idxName))
                    {
                        db.CreateIndex(idxName, this.table, c.Key);
                    }
                }
                else
                {
                    if (db.IndexExists(this.table, idxName))
                    {
                        db.DropIndex(this.table, idxName);
                    }
                }
            }
        }
    }
}
