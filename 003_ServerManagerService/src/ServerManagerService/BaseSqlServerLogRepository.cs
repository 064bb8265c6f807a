/*
 * Generic base class for repositories that keep log entries of type T in one SQL Server table,
 * reached through a SqlServerBase connection built from a SqlServerDataProviderModel. Derived
 * classes supply the SQL templates for range, date-range, start-position and index deletion work,
 * plus the conversion of a reader row or DataRow into T. Sequential reading uses one shared
 * reader: Open stores optional date bounds, GetNext starts the query on its first call and clears
 * the reader at the end. The session methods wrap work in transactions. Truncate removes entries
 * in a one-hour window and drops the table once it is empty. The column helpers turn the extended
 * column models into insert text, DataTable columns and ALTER TABLE statements.
 */
namespace ServerManagerService
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Data;
    using System.Data.Common;
    using System.Globalization;
    using System.Text;
    using ServerManagerLibrary;
    using ServerManagerService.LogRepository.SqlServer;
    using ServerManagerWindowsLibrary;
    using XPlatformShared;
    using XPlatformShared.Data;
    using XPlatformWindowsShared.Data;

    /// <summary>
    /// T must derive from BaseEntry, which supplies the Id, DateTime, Notes and ColumnValueModels
    /// members that the methods below read.
    /// </summary>
    public abstract class BaseSqlServerLogRepository<T> : IDisposable
        where T : BaseEntry
    {
        /// <summary>
        /// Table name used as placeholder {0} in every formatted query; nothing in this class
        /// assigns it, so it has to be set before any query runs.
        /// </summary>
        protected string table;
        /// <summary>
        /// Created in the constructor and set to null by Dispose, so any call that uses the
        /// connection after Dispose throws a NullReferenceException.
        /// </summary>
        protected SqlServerBase db;
        /// <summary>
        /// Together with latestDT, picks GetNext's query; a value with zero Ticks (the default
        /// DateTime) counts as unset.
        /// </summary>
        protected DateTime oldestDT;
        protected DateTime latestDT;
        /// <summary>
        /// Shared forward-only cursor; a non-null value means a GetNext pass is in progress, and
        /// Truncate borrows the field for its own scan.
        /// </summary>
        protected DbDataReader sqlDataReader;
        /// <summary>
        /// Set only by the second constructor and exposed as DataProviderName.
        /// </summary>
        protected string auxiliary;
        protected SqlServerDataProviderModel model;
        protected System.Threading.CancellationToken cancellationToken;
        private readonly IBaseLogger logger;
        /// <summary>
        /// Executed as-is, not formatted, after the table is dropped in Delete and Truncate, and
        /// also when Truncate finds no table.
        /// </summary>
        protected abstract string DeleteIndexSql
        {
            get;
        }
        /// <summary>
        /// Formatted with the table, the start position, and the start position plus maxCount by
        /// GetRange.
        /// </summary>
        protected abstract string QueryEntriesRangeSql
        {
            get;
        }
        /// <summary>
        /// Formatted with the table, the formatted oldestDT and the formatted latestDT when both
        /// bounds are set.
        /// </summary>
        protected abstract string QueryEntriesDateRangeSql
        {
            get;
        }
        /// <summary>
        /// Formatted with the table and a formatted date; the scalar result is used as the start
        /// position, and a value of zero or less means no position was found.
        /// </summary>
        protected abstract string QueryGetStartPositionSql
        {
            get;
        }
        /// <summary>
        /// Called while the reader is positioned on a row, so it must read only the current row and
        /// must not advance the reader.
        /// </summary>
        protected abstract T CreateInstance(DbDataReader dr);
        /// <summary>
        /// Used for buffered results from ExecuteQuery, such as the latest entry and range pages.
        /// </summary>
        protected abstract T CreateInstance(DataRow dr);
        /// <summary>
        /// Extended column definitions; when null or empty, the insert conversion and the
        /// AddColumns methods return without doing anything.
        /// </summary>
        public ListModel<ColumnModel> ColumnModels
        {
            get;
            set;
        }
        public string Database
        {
            get
            {
                return this.db.Database;
            }
        }
        /// <summary>
        /// Copies the connection settings from the model into a new SqlServerBase; no connection is
        /// opened until Open, Delete or Truncate.
        /// </summary>
        public BaseSqlServerLogRepository(SqlServerDataProviderModel model, IBaseLogger logger, System.Threading.CancellationToken cancellationToken)
        {
            this.model = model;
            this.logger = logger;
            this.cancellationToken = cancellationToken;
            this.db = new SqlServerBase(model.Host, model.Database, model.IntegratedSecurity, model.UserName, model.Pswd, model.ConnectionTimeout, model.CommandTimeout, model.Encrypt, model.Unicode, model.MaxPoolSize, cancellationToken);
        }
        /// <summary>
        /// Chains to the main constructor, then stores the provider name returned by
        /// DataProviderName.
        /// </summary>
        public BaseSqlServerLogRepository(SqlServerDataProviderModel model, string auxilary, IBaseLogger logger, System.Threading.CancellationToken cancellationToken) :
            this(model, logger, cancellationToken)
        {
            this.auxiliary = auxilary;
        }
        /// <summary>
        /// Disposes the reader before the connection it depends on; setting each field to null
        /// makes a repeated Dispose call do nothing.
        /// </summary>
        public virtual void Dispose()
        {
            if (
                this.sqlDataReader != null)
            {
                this.sqlDataReader.Dispose();
                this.sqlDataReader = null;
            }
            if (this.db !=
                null)
            {
                this.db.Dispose();
                this.db = null;
            }
        }
        /// <summary>
        /// Yields text such as "host | database | table" for display or logging.
        /// </summary>
        public string GetConnectionInformation()
        {
            return this.db.Host + " | " + this.db.Database + " | " + this.table;
        }
        public string DataProviderName
        {
            get
            {
                return this.auxiliary;
            }
        }
        public BaseDataProviderModel BaseDataProviderModel
        {
            get
            {
                return this.model;
            }
        }
        public string Host
        {
            get;
            set;
        }
        public string LogName
        {
            get;
            set;
        }
        /// <summary>
        /// Opens without changing the stored date bounds, so bounds from an earlier Open(DateTime,
        /// DateTime) still apply to GetNext.
        /// </summary>
        public void Open()
        {
            this.db.Open();
        }
        /// <summary>
        /// The bounds take effect on the next GetNext call that starts a new query; passing default
        /// DateTime values clears them and selects the query for all entries.
        /// </summary>
        public void Open(DateTime oldestDT, DateTime latestDT)
        {
            this.oldestDT = oldestDT;
            this.latestDT = latestDT;
            this.db.Open();
        }
        /// <summary>
        /// Clearing the reader field makes the next GetNext start a fresh query instead of
        /// continuing the old pass.
        /// </summary>
        public void Close()
        {
            if (this.sqlDataReader !=
                null)
            {
                this.sqlDataReader = null;
            }
            this.db.Close();
        }
        /// <summary>
        /// Needs an active transaction, as begun by StartArchiveSession or CommitAndContinue;
        /// commits it and then closes the connection.
        /// </summary>
        public void CommitSession()
        {
            this.db.CommitTransaction();
            this.Close();
        }
        /// <summary>
        /// Commits the work done so far and starts a new transaction straight away, so a long batch
        /// can be committed in parts while the session stays open.
        /// </summary>
        public void CommitAndContinue()
        {
            this.db.CommitTransaction();
            this.db.BeginTransaction();
        }
        /// <summary>
        /// Errors from Rollback are swallowed, for example when no transaction is active, so that
        /// Close always runs.
        /// </summary>
        public void CloseSession()
        {
            try
            {
                this.db.Rollback();
            }
            catch (Exception)
            {
            }
            this.Close();
        }
        /// <summary>
        /// Opens with the given bounds and begins a transaction; end it with CommitArchiveSession,
        /// CommitSession or CloseSession.
        /// </summary>
        public virtual void StartArchiveSession(DateTime oldesdDT, DateTime latestDT)
        {
            this.Open(oldesdDT, latestDT);
            this.db.BeginTransaction();
        }
        public void CommitArchiveSession()
        {
            this.db.CommitTransaction();
            this.Close();
        }
        /// <summary>
        /// Drops the table and runs DeleteIndexSql in one transaction on a connection it opens
        /// itself. The index SQL runs even when the table did not exist. Any failure rolls back and
        /// is rethrown, and the finally block closes the connection either way.
        /// </summary>
        public void Delete()
        {
            this.db.Open();
            try
            {
                this.db.BeginTransaction();
                if (this.db.TableExists(this.table))
                {
                    this.db.DropTable(this.table);
                }
                this.db.Execute(this.DeleteIndexSql);
                this.db.CommitTransaction();
            }
            catch (Exception)
            {
                this.db.Rollback();
                throw;
            }
            finally
            {
                this.db.Close();
            }
        }
        /// <summary>
        /// Runs on the connection as it is; the caller must have opened it.
        /// </summary>
        public void Delete(int id)
        {
            string query = string.Format(SqlServerResources.DELETE_LOG_ENTRY, this.table, id);
            this.db.Execute(query);
        }
        /// <summary>
        /// Casts the first column of the first row to DateTime; when there are no rows it returns
        /// default(DateTime), whose zero Ticks GetNext treats as unset.
        /// </summary>
        public DateTime GetOldestDateTime()
        {
            string query = string.Format(SqlServerResources.QUERY_OLDEST_ENTRY_DATE, this.table);
            var dt = this.db.ExecuteQuery(query);
            if (dt.Rows.Count > 0)
            {
                var ndt = dt.Rows[0][0];
                return (DateTime) ndt;
            }
            return default(DateTime);
        }
        /// <summary>
        /// The first call after Open or Close builds the query and opens the reader, and later
        /// calls advance it by one row. At the end the reader is closed and cleared and null is
        /// returned, so the following call starts again from the first row. A missing table also
        /// gives null.
        /// </summary>
        public virtual T GetNext()
        {
            try
            {
                if (this.sqlDataReader == null)
                {
                    if (!this.db.TableExists(this.table))
                    {
                        return null;
                    }
                    string query;
                    // Example: oldestDT unset and latestDT set gives QUERY_ENTRIES_DATE with
                    // latestDT only. An oldestDT set alone is ignored, and the query for all
                    // entries is used.
                    if (this.oldestDT.Ticks > 0L && this.latestDT.Ticks > 0L)
                    {
                        query = string.Format(this.QueryEntriesDateRangeSql, this.table, SqlServerBase.Format(this.oldestDT), SqlServerBase.Format(this.latestDT));
                    }
                    else if (this.latestDT.Ticks > 0L)
                    {
                        query = string.Format(SqlServerResources.QUERY_ENTRIES_DATE, this.table, SqlServerBase.Format(this.latestDT));
                    }
                    else
                    {
                        query = string.Format(SqlServerResources.QUERY_ENTRIES, this.table);
                    }
                    this.sqlDataReader = this.db.ExecuteReader(query);
                }
                if (this.sqlDataReader.Read())
                {
                    return this.CreateInstance(this.sqlDataReader);
                }
                this.sqlDataReader.Close();
                this.sqlDataReader = null;
            }
            catch (System.Data.SqlClient.SqlException sex)
            {
                // Other SQL errors are rethrown from this handler, and the general handler below
                // does not run for them, so the connection is not closed here.
                if (sex.Number == 208)
                {//208 table not found
                    return null;
                }
                else
                {
                    throw;
                }
            }
            catch (Exception)
            {
                // Closes the connection before rethrowing any other error, so the reader field is
                // cleared as well.
                this.Close();
                throw;
            }
            return null;
        }
        /// <summary>
        /// Builds the entry from the first row through the DataRow overload; an empty result or a
        /// missing table gives null.
        /// </summary>
        public T GetLastEntry()
        {
            try
            {
                var query = string.Format(SqlServerResources.QUERY_LATEST_ENTRY, this.table);
                var dt = this.db.ExecuteQuery(query);
                if(dt.Rows.Count <= 0)
                    return null;
                return this.CreateInstance(dt.Rows[0]);
            }
            catch (System.Data.SqlClient.SqlException sex)
            {
                if (sex.Number == 208)
                {//208 table not found
                    return null;
                } else
                {
                    throw;
                }
            }
        }
        /// <summary>
        /// Finds the latest entry, then queries every entry that has the same timestamp. Returns
        /// null when the table has no rows. Example: three entries share the newest time, so the
        /// list holds the three rows of the second query; if that query gives one or no rows, the
        /// list holds just the first entry. A missing table is not caught here.
        /// </summary>
        public List<T> GetLastEntries()
        {
            List<T> lst = null;
            var query = string.Format(SqlServerResources.QUERY_LATEST_ENTRY, this.table);
            var dt = this.db.ExecuteQuery(query);
            if (dt.Rows.Count > 0)
            {
                T ome = this.CreateInstance(dt.Rows[0]);
                query = string.Format(SqlServerResources.QUERY_LATEST_ENTRIES, this.table, SqlServerBase.Format(ome.DateTime));
                dt = this.db.ExecuteQuery(query);
                lst = new List<T>();
                if (dt.Rows.Count > 1)
                {
                    foreach (DataRow dr in dt.Rows)
                    {
                        lst.Add(this.CreateInstance(dr));
                    }
                }
                else
                {
                    lst.Add(ome);
                }
            }
            return lst;
        }
        /// <summary>
        /// Example: startPosition 101 and maxCount 50 pass 101 and 151 to the subclass template,
        /// which decides how the bounds are read. totalCount comes from a separate count query over
        /// the whole table, not from this page.
        /// </summary>
        public List<T> GetRange(int startPosition, int maxCount, out int totalCount)
        {
            try
            {
                string query = string.Format(this.QueryEntriesRangeSql, this.table, startPosition, startPosition + maxCount);
                var dt= this.db.ExecuteQuery(query);
                List<T> lst = new List<T>();
                foreach (DataRow dr in dt.Rows)
                {
                    lst.Add(this.CreateInstance(dr));
                }
                query = string.Format(SqlServerResources.QUERY_COUNT, this.table);
                totalCount = this.db.ExecuteQueryIdentity(query);
                return lst;
            }
            catch (System.Data.SqlClient.SqlException sex)
            {
                if (sex.Number == 208)
                {//208 table not found
                    // A missing table is reported as an empty page with zero total entries.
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
                this.Close();
                throw;
            }
        }
        /// <summary>
        /// Finds the position of latestDT through the subclass query and, when it is positive,
        /// returns that page.
        /// </summary>
        public List<T> GetRange(DateTime latestDT, int maxCount, out int startPosition, out int totalCount)
        {
            try
            {
                string query = string.Format(this.QueryGetStartPositionSql, this.table, SqlServerBase.Format(latestDT));
                startPosition = this.db.ExecuteQueryIdentity(query);
                if (startPosition > 0)
                {
                    return this.GetRange(startPosition, maxCount, out totalCount);
                }
                else
                {
                    query = string.Format(SqlServerResources.QUERY_COUNT, this.table);
                    totalCount = this.db.ExecuteQueryIdentity(query);
                    // No position found: the start is set one past the last entry, so 250 rows
                    // give 251 together with an empty list.
                    startPosition = totalCount + 1;
                    return new List<T>();
                }
            }
            catch (System.Data.SqlClient.SqlException sex)
            {
                if (sex.Number == 208)
                {//208 table not found
                    // A missing table gives start 1 and total 0, the same values the branch above
                    // would give for an empty table (0 + 1).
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
                this.Close();
                throw;
            }
        }
        /// <summary>
        /// LatestDT stays at its default when the table has no entries. GetTableSize returns an
        /// array whose element 0 is the data size and element 1 is the index size.
        /// </summary>
        public TableMetaDataModel GetSummary()
        {
            TableMetaDataModel tmd = new TableMetaDataModel();
            var latest = this.GetLastEntry();
            if (latest != null)
                tmd.LatestDT = latest.DateTime;
            tmd.OldestDT = this.GetOldestDateTime();
            // The record count is cast from int to uint for the model.
            tmd.NumberOfEntries = (uint)this.GetEntryCount();
            var ret = this.db.GetTableSize(this.table);
            tmd.DataSize = ret[0];
            tmd.IndexSize = ret[1];
            tmd.Table = this.table;
            return tmd;
        }
        public int GetEntryCount()
        {
            return this.db.GetRecordCount(this.table);
        }

        /// <summary>
        /// Midnight today in local time is the upper bound and the midnight before it is the lower
        /// bound. Example: at 15:30 on a given day, the bounds are the two midnights before that
        /// moment.
        /// </summary>
        public int GetCountYesterday()
        {
            DateTime dttoday = DateTime.Now;
            DateTime dtcurrent = new DateTime(dttoday.Year, dttoday.Month, dttoday.Day);
            DateTime dtold = dtcurrent.AddDays(-1);
            string query = string.Format(SqlServerResources.QUERY_COUNT_YESTERDAY, this.table, SqlServerBase.FormatDate(dtold), SqlServerBase.FormatDate(dtcurrent));
            return this.db.ExecuteQueryIdentity(query);
        }

        /// <summary>
        /// Opens the connection only if it is closed and, in the finally block, closes only what it
        /// opened, so callers inside an open session keep their connection.
        /// </summary>
        public int Truncate(FilterModel filterModel, DateTime minDT)
        {
            int removeCount = 0;
            var isOpen = this.db.IsOpen;
            if (!isOpen)
                this.db.Open();
            try
            {
                if (this.db.TableExists(this.table))
                {
                    // With a filter, entries in the window from minDT minus one hour to minDT are
                    // read and tested one by one. The matching ids are collected and deleted only
                    // after the reader is disposed, because a SqlConnection normally refuses a new
                    // command while a reader is open on it.
                    if (filterModel != null)
                    {
                        var fe = this.CreateFilterExecutor(filterModel);
                        List<int> idsToDelete = new List<int>();
                        var query = string.Format(SqlServerResources.QUERY_LOG_ENTRIES_DATE_NO_ORDERBY, this.table,
                            SqlServerBase.Format(minDT.AddHours(-1)), SqlServerBase.Format(minDT));
                        // The reader is stored in the shared field and is disposed when the using
                        // block ends; the field is cleared afterwards, so GetNext queries again.
                        using (this.sqlDataReader = this.db.ExecuteReader(query))
                        {
                            while (this.sqlDataReader.Read())
                            {
                                var me = this.CreateInstance(this.sqlDataReader);
                                if (fe.IsMatch(me))
                                {
                                    idsToDelete.Add(me.Id);
                                }
                            }
                        }
                        this.sqlDataReader = null;
                        removeCount = this.Delete(idsToDelete);
                    }
                    else
                    {
                        // Without a filter, one DELETE covers the same one-hour window, and the
                        // affected-row count from ExecuteNonQuery becomes the result.
                        var query = string.Format(SqlServerResources.DELETE_OLD_ENTRIES, this.table,
                            SqlServerBase.Format(minDT.AddHours(-1)), SqlServerBase.Format(minDT));
                        removeCount = this.db.ExecuteNonQuery(query);
                    }
                    // When nothing is left, the table is dropped and its index SQL is run.
                    var ome = this.GetLastEntry();
                    if (ome == null)
                    {
                        this.db.DropTable(this.table);
                        this.db.Execute(this.DeleteIndexSql);
                    }
                }
                else
                {
                    // When the table is already gone, the index SQL still runs.
                    this.db.Execute(this.DeleteIndexSql);
                }
            }
            finally
            {
                if (!isOpen)
                    this.db.Close();
            }
            return removeCount;
        }
        /// <summary>
        /// Begins and ends its own transaction only when none is active, so inside a caller's
        /// session the commit or rollback stays with the caller. An empty list returns 0 without
        /// touching the database. The count added is the number of ids, not the rows the statements
        /// affected.
        /// </summary>
        protected int Delete(List<int> idsToDelete)
        {
            int removeCount = 0;
            if (idsToDelete.Count > 0)
            {
                var isTransacted = this.db.IsTransacted;
                if (!isTransacted)
                    this.db.BeginTransaction();
                try
                {
                    foreach (var id in idsToDelete)
                    {
                        var query = string.Format(SqlServerResources.DELETE_LOG_ENTRY, this.table, id);
                        this.db.ExecuteNonQuery(query);
                    }
                    if (!isTransacted)
                        this.db.CommitTransaction();

                    removeCount += idsToDelete.Count;
                }
                catch (Exception)
                {
                    if (!isTransacted)
                        this.db.Rollback();
                    throw;
                }
            }
            return removeCount;
        }
        /// <summary>
        /// Truncate builds one executor per filtered run.
        /// </summary>
        public FilterExecuter<T> CreateFilterExecutor(FilterModel filterModel)
        {
            return new FilterExecuter<T>(filterModel);
        }
        /// <summary>
        /// The notes pass through FormatString with a limit of 4000 before they are put into the
        /// UPDATE template with the entry id.
        /// </summary>
        public void SetNotes(BaseEntry e)
        {
            var query = string.Format(SqlServerResources.UPDATE_NOTES, this.table, this.db.FormatString(e.Notes, 4000), e.Id);
            this.db.Execute(query);
        }

        /// <summary>
        /// Runs one UPDATE per id with the flag cast to byte; an empty array does nothing. No
        /// transaction is opened here, so updates that already ran are kept if a later one fails,
        /// unless the caller holds a transaction.
        /// </summary>
        public void SetFlag(int[] ids, FlagTypes flag)
        {
            foreach (var id in ids)
            {
                var query = string.Format(SqlServerResources.UPDATE_FLAG, this.table, (byte)flag, id);
                this.db.Execute(query);
            }
        }

        /// <summary>
        /// Prefixes the runtime type name, so messages show the derived repository; a null logger
        /// makes this do nothing.
        /// </summary>
        protected void Log(Level level, string message, Dictionary<string, object> kvps)
        {
            this.logger?.Log(level, this.GetType().Name + ": " + message, kvps);
        }
        /// <summary>
        /// Returns null when there are no column models or no entry values. Otherwise it appends ",
        /// [Key]" for each model whose key the entry holds, in model order. Example: models A, B, C
        /// and entry values for A and C give ", [A], [C]". If no key matches, the result is an
        /// empty string rather than null.
        /// </summary>
        public string ConvertColumnNamesToInsert(BaseEntry entry)
        {
            if (this.ColumnModels == null || this.ColumnModels.Count == 0)
                return null;
            if(entry.ColumnValueModels == null || entry.ColumnValueModels.Count == 0)
                return null;
            var sb = new StringBuilder();
            var count = 0;
            foreach (var cm in this.ColumnModels.Items)
            {
                if (entry.ColumnValueModels.ContainsKey(cm.Key))
                {
                    sb.Append(", [" + cm.Key + "]");
                    count++;
                }
            }
            return sb.ToString();
        }
        /// <summary>
        /// Iterates lazily; a null ColumnModels yields an empty sequence.
        /// </summary>
        public IEnumerable<ColumnModel> GetExtendedColumns()
        {
            if (this.ColumnModels != null)
            {
                foreach (var cm in this.ColumnModels.Items)
                {
                    yield return cm;
                }
            }
        }
        /// <summary>
        /// Walks the models in the same order and with the same null checks as
        /// ConvertColumnNamesToInsert, so value i matches name i. Example: a STRING "x" and a
        /// BOOLEAN true give ", " plus the formatted "x", then ", 1".
        /// </summary>
        public string ConvertColumnValuesToInsert(BaseEntry entry)
        {
            if (this.ColumnModels == null || this.ColumnModels.Count == 0)
                return null;
            if (entry.ColumnValueModels == null || entry.ColumnValueModels.Count == 0)
                return null;
            var sb = new StringBuilder();
            int count = 0;

            foreach (var cm in this.ColumnModels.Items)
            {
                if (entry.ColumnValueModels.ContainsKey(cm.Key))
                {
                    var cvm = entry.ColumnValueModels[cm.Key];
                    string str;

                    // The comma is appended before the type is checked, so a BOOLEAN whose value
                    // is not a bool adds null after the comma. This keeps the values lined up
                    // with the names from ConvertColumnNamesToInsert.
                    sb.Append(", ");
                    switch (cm.DataType)
                    {
                        case XPlatformShared.Data.DataTableDataTypes.STRING:
                            // A value that is not a string becomes null before FormatString
                            // handles it.
                            str = cvm.Value as string;
                            str = this.db.FormatString(str);
                            sb.Append(str);
                            break;
                        case XPlatformShared.Data.DataTableDataTypes.BOOLEAN:
                            object ov = cvm.Value;
                            if (ov is bool)
                            {
                                bool bl = (bool)ov;
                                sb.Append(bl ? "1" : "0");
                            }
                            else
                            {
                                sb.Append("null");
                            }
                            break;
                        case XPlatformShared.Data.DataTableDataTypes.BYTE:
                        case XPlatformShared.Data.DataTableDataTypes.SHORT:
                        case XPlatformShared.Data.DataTableDataTypes.INTEGER:
                        case XPlatformShared.Data.DataTableDataTypes.NUMERIC:
                        case XPlatformShared.Data.DataTableDataTypes.LONG:
                        case XPlatformShared.Data.DataTableDataTypes.ULONG:
                        case XPlatformShared.Data.DataTableDataTypes.FLOAT:
                        case XPlatformShared.Data.DataTableDataTypes.DOUBLE:
                        case XPlatformShared.Data.DataTableDataTypes.DECIMAL:
                        case XPlatformShared.Data.DataTableDataTypes.IP:
                            // The invariant culture keeps '.' as the decimal separator, so 1.5 is
                            // written as 1.5 and never as 1,5; a null value is written as the
                            // literal null.
                            sb.Append(Convert.ToString(cvm.Value ?? "null", CultureInfo.InvariantCulture));
                            break;
                        case XPlatformShared.Data.DataTableDataTypes.DATETIME:
                            {
                                // A value that is not a DateTime becomes a null DateTime?, and
                                // db.Format decides how that is written.
                                var nDT = cvm.Value as DateTime?;
                                var sDT = this.db.Format(nDT);
                                sb.Append(sDT);
                            }
                            break;
                        case XPlatformShared.Data.DataTableDataTypes.TIMESPAN:
                            {
                                var nST = cvm.Value as TimeSpan?;
                                string stime = this.db.Format(nST);
                                sb.Append(stime);
                            }
                            break;
                        case XPlatformShared.Data.DataTableDataTypes.ENUM:
                            {
                                // Only Level values are turned into a byte; any other value passes
                                // a null byte to db.Format.
                                byte? enumByte = null;
                                object o = cvm.Value;
                                if (o is Level)
                                {
                                    Level level = (Level)o;
                                    enumByte = (byte)level;
                                }
                                var senum = this.db.Format(enumByte);
                                sb.Append(senum);
                            }
                            break;
                        case XPlatformShared.Data.DataTableDataTypes.UINT:
                        case XPlatformShared.Data.DataTableDataTypes.MAC:
                        case XPlatformShared.Data.DataTableDataTypes.SENDERIP:
                            {
                                // These values are appended through their ToString without any
                                // formatting; a null value becomes the literal null.
                                sb.Append(cvm.Value ?? "null");
                                break;
                            }

                        default:
                            sb.Append("null");
                            break;
                    }
                    count++;
                }
            }
            return sb.ToString();
        }
        /// <summary>
        /// Adds a DataColumn for each extended column whose data type maps to a CLR type; models
        /// with no mapping are skipped.
        /// </summary>
        public void AddColumns(DataTable dt)
        {
            foreach (var cm in this.GetExtendedColumns())
            {
                var type = cm.DataType.GetDataType();
                if (type != null)
                    dt.Columns.Add(new DataColumn(cm.Key, type));
            }
        }
        /// <summary>
        /// Copies every value the entry holds, including keys with no model, so the row must
        /// already have a column for each key.
        /// </summary>
        public void AddColumns(BaseEntry entry, DataRow dr)
        {
            if (this.ColumnModels == null || this.ColumnModels.Count == 0)
                return;
            if (entry.ColumnValueModels == null || entry.ColumnValueModels.Count == 0)
                return;
            foreach (var kvp in entry.ColumnValueModels)
            {
                dr[kvp.Key] = kvp.Value.Value;
            }
        }
        /// <summary>
        /// Brings the table schema in line with ColumnModels. Missing columns are added with ALTER
        /// TABLE, and columns that already exist are left unchanged even if their type differs.
        /// Then the index of each column is created or dropped to match its Index flag.
        /// </summary>
        public void AddColumns()
        {
            if (this.ColumnModels == null || this.ColumnModels.Count == 0)
                return;
            foreach (var cm in this.ColumnModels.Items)
            {
                if (!db.ColumnExists(this.table, cm.Key))
                {
                    string sql;
                    switch (cm.DataType)
                    {
                        case XPlatformShared.Data.DataTableDataTypes.STRING:
                            // Example: MaxLength 200 gives "nvarchar(200) NULL" when the model is
                            // Unicode and "varchar(200) NULL" otherwise.
                            sql = this.model.Unicode ? string.Format("nvarchar({0}) NULL", cm.MaxLength) : string.Format("varchar({0}) NULL", cm.MaxLength);
                            break;
                        case XPlatformShared.Data.DataTableDataTypes.BOOLEAN:
                            sql = "BIT NULL";
                            break;
                        case XPlatformShared.Data.DataTableDataTypes.BYTE:
                        case XPlatformShared.Data.DataTableDataTypes.ENUM:
                            sql = "TINYINT NULL";
                            break;
                        case XPlatformShared.Data.DataTableDataTypes.SHORT:
                            sql = "SMALLINT NULL";
                            break;
                        case XPlatformShared.Data.DataTableDataTypes.INTEGER:
                        case XPlatformShared.Data.DataTableDataTypes.MAC:
                        case XPlatformShared.Data.DataTableDataTypes.SENDERIP:
                            sql = "INT NULL";
                            break;
                        case XPlatformShared.Data.DataTableDataTypes.LONG:
                            sql = "BIGINT NULL";
                            break;
                        case XPlatformShared.Data.DataTableDataTypes.NUMERIC:
                            sql = "NUMERIC(5) NULL";
                            break;
                        case XPlatformShared.Data.DataTableDataTypes.ULONG:
                            sql = "NUMERIC(20,0) NULL";
                            break;
                        case XPlatformShared.Data.DataTableDataTypes.UINT:
                        case XPlatformShared.Data.DataTableDataTypes.IP:
                            sql = "NUMERIC(20,0) NULL";
                            break;
                        case XPlatformShared.Data.DataTableDataTypes.DATETIME:
                            sql = "DATETIME NULL";
                            break;
                        case XPlatformShared.Data.DataTableDataTypes.TIMESPAN:
                            sql = "BIGINT NULL";
                            break;
                        case XPlatformShared.Data.DataTableDataTypes.FLOAT:
                        case XPlatformShared.Data.DataTableDataTypes.DOUBLE:
                            sql = "FLOAT NULL";
                            break;
                        case XPlatformShared.Data.DataTableDataTypes.DECIMAL:
                            sql = "DECIMAL NULL";
                            break;
                        default:
                            // Unknown types fall back to a non-Unicode varchar of MaxLength.
                            sql = string.Format("varchar({0}) NULL", cm.MaxLength);
                            break;
                    }
                    sql = string.Format(SqlServerResources.ALTER_TABLE_ADD_COLUMN, this.table, cm.Key, sql);
                    this.db.ExecuteQuery(sql);
                }
            }
            // Runs after all columns exist, because an index needs its column.
            foreach (var cm in this.ColumnModels.Items)
            {
                // Example: a column keyed Source uses the index name Idx_Source, which is checked
                // both before creating and before dropping.
                var idxName = "Idx_"+cm.Key;
                if (cm.Index)
                {
                    if (!db.IndexExists(this.table,idxName))
                    {
                        db.CreateIndex(idxName, this.table, cm.Key);
                    }
                } else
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
