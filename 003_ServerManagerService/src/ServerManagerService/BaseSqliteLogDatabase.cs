/*
 * Reads, pages, summarizes and prunes log entries kept in one table of a SQLite file, leaving the
 * SQL text and the row-to-entry mapping to subclasses. One SqliteBase connection is created in the
 * constructor and shared by every method. Callers open it with Open or StartArchiveSession and end
 * with Close, CommitSession, CloseSession or CommitArchiveSession. GetNext keeps a forward-only
 * reader in a field between calls, so a sequential read depends on the date bounds stored by Open.
 * Several reads turn the missing-table error code into empty results, and extra columns described
 * by ColumnModels are added to the schema, rendered into insert text and copied into DataTables.
 */
namespace ServerManagerService
{
  using System;
  using System.Collections.Generic;
  using System.Data;
  using System.Data.Common;
  using System.Data.SQLite;
  using System.Globalization;
  using System.Text;
  using System.Threading;
  using ServerManagerLibrary;
  using ServerManagerService.LogRepository.Sqlite;
  using ServerManagerWindowsLibrary;
  using XPlatformShared;
  using XPlatformShared.Data;
  using XPlatformWindowsShared.Data;

  /// <summary>
  /// Base for a log table holding entries of type T. The table field is not assigned in this class,
  /// so a subclass sets it before any query; subclasses also supply the range, start-position and
  /// index-deletion SQL and build T from a reader or a row.
  /// </summary>
  public abstract class BaseSqliteLogDatabase<T> : IDisposable
              where T : BaseEntry
  {
    /// <summary>
    /// Compared with SQLiteException.GetNumber(); on a match, reads return null, default or empty
    /// results instead of throwing.
    /// </summary>
    private const int NoSuchTableError = 32513;

    protected string table;
    protected SqliteBase db;

    /// <summary>
    /// Bounds stored by Open(DateTime, DateTime); a value with zero ticks (default) counts as unset
    /// when GetNext builds its query.
    /// </summary>
    protected DateTime oldestDT;
    protected DateTime latestDT;

    /// <summary>
    /// Reader shared across GetNext calls; null means the next GetNext runs a fresh query. Truncate
    /// also assigns it for its own scan.
    /// </summary>
    protected DbDataReader sqlDataReader;
    /// <summary>
    /// Exposed through DataProviderName and set only by the second constructor, otherwise null.
    /// </summary>
    protected string auxiliary;

    protected SqliteDataProviderModel model;

    protected CancellationToken cancellationToken;

    private readonly IBaseLogger logger;

    /// <summary>SQLite Database</summary>
    /// <param name="model">Dataprovider model describing the SQLite log database</param>
    /// <param name="logger">Logger to use</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    public BaseSqliteLogDatabase(SqliteDataProviderModel model, IBaseLogger logger,
                                 CancellationToken cancellationToken
                                )
    {
      this.model = model;
      this.logger = logger;
      this.cancellationToken = cancellationToken;
      // The connection is created here but not opened; callers open it before querying, except for
      // Delete() and Truncate, which open it themselves.
      db = new SqliteBase(model.Path, model.ConnectionTimeout, model.CommandTimeout, cancellationToken);
    }

    public BaseSqliteLogDatabase(SqliteDataProviderModel model, string auxilary, IBaseLogger logger,
                                 CancellationToken cancellationToken
                                ): this(model, logger, cancellationToken)
    {
      this.auxiliary = auxilary;
    }

    /// <summary>
    /// Disposes the reader before the connection and nulls both, so a second Dispose does nothing;
    /// any later call that touches db will hit a null reference.
    /// </summary>
    public virtual void Dispose()
    {
      if (sqlDataReader != null)
      {
        sqlDataReader.Dispose();
        sqlDataReader = null;
      }

      if (db != null)
      {
        db.Dispose();
        db = null;
      }
    }

    /// <summary>Returns database path | table</summary>
    /// <returns>Database Path | table</returns>
    public string GetConnectionInformation()
    {
      return db.Path + " | " + table;
    }

    /// <summary>Gets the name of the data provider</summary>
    /// <value>The name of the data provider</value>
    public string DataProviderName
    {
      get { return auxiliary; }
    }

    public BaseDataProviderModel BaseDataProviderModel
    {
      get { return model; }
    }

    public string Database
    {
      get { return db.Path; }
    }

    /// <summary>Get or Sets host name.</summary>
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

    /// <summary>Open log</summary>
    public void Open()
    {
      db.Open();
    }

    public void Open(DateTime oldestDT, DateTime latestDT)
    {
      this.oldestDT = oldestDT;
      this.latestDT = latestDT;
      db.Open();
    }

    /// <summary>Close log</summary>
    public void Close()
    {
      // Dropping the reader reference makes the next GetNext start a new query from the first row.
      if (sqlDataReader != null)
      {
        sqlDataReader = null;
      }

      db.Close();
    }

    /// <summary>
    /// Commits the transaction begun earlier, for example by StartArchiveSession, then closes the
    /// connection.
    /// </summary>
    public void CommitSession()
    {
      db.CommitTransaction();
      Close();
    }

    public void CloseSession()
    {
      // Any exception from Rollback is discarded so that Close still runs.
      try
      {
        db.Rollback();
      }
      catch (Exception)
      {
      }
      Close();
    }

    /// <summary>
    /// Stores the bounds that GetNext will use, opens the connection and begins a transaction;
    /// ended by CommitArchiveSession or CloseSession.
    /// </summary>
    public virtual void StartArchiveSession(DateTime oldesdDT, DateTime latestDT)
    {
      Open(oldesdDT, latestDT);
      db.BeginTransaction();
    }

    public void CommitArchiveSession()
    {
      db.CommitTransaction();
      Close();
    }

    /// <summary>Deletes the all traces of the table and associated index.</summary>
    public void Delete()
    {
      // Drops the table and runs the index deletion in one transaction. Any failure rolls back and
      // rethrows, and the connection is closed in every case.
      db.Open();
      try
      {
        db.BeginTransaction();
        if (db.TableExists(table))
        {
          db.DropTable(table);
        }

        db.Execute(DeleteIndexSql);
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
    /// A complete statement executed without formatting, after the table is dropped in Delete() and
    /// in Truncate.
    /// </summary>
    protected abstract string DeleteIndexSql
    {
      get;
    }

    public void Delete(int id)
    {
      // No existence check here, so a missing-table error reaches the caller.
      string sql = string.Format(SqliteResources.DELETE_LOG_ENTRY, table, id);
      db.Execute(sql);
    }

    /// <summary>
    /// Returns default(DateTime) when the table is empty or missing.
    /// </summary>
    public DateTime GetOldestDateTime()
    {
      string sql = string.Format(SqliteResources.QUERY_OLDEST_ENTRY_DATE, table);

      DataTable dt;
      try
      {
        dt = db.ExecuteQuery(sql);
        return (dt.Rows.Count <= 0) ? default(DateTime) : SqliteBase.GetDateTime(dt.Rows[0], 0);
      }
      catch (SQLiteException se)
      {
        if (se.GetNumber() == NoSuchTableError)
        {
          return default(DateTime);
        }
        throw;
      }
    }

    /// <summary>
    /// On the first call the query is built and the reader kept. Each call returns one entry until
    /// the rows run out; it then closes and clears the reader and returns null, so a further call
    /// restarts from the first row. A missing table returns null without keeping a reader. Other
    /// SQLite errors are rethrown with the connection left open, while non-SQLite exceptions close
    /// it first.
    /// </summary>
    public virtual T GetNext()
    {
      try
      {
        if (sqlDataReader == null)
        {
          if (!db.TableExists(table))
          {
            return null;
          }

          string QUERY_ENTRIES_DATE;

          // Both bounds set uses the subclass range SQL; only latestDT set uses an upper bound;
          // otherwise every entry is read. If only oldestDT is set, no bound applies;
          // Open(default, d) takes the second branch.
          if(oldestDT.Ticks > 0 && latestDT.Ticks > 0)
          {
            QUERY_ENTRIES_DATE = string.Format(QueryEntriesDateRangeSql, table, SqliteBase.Format(oldestDT), SqliteBase.Format(latestDT));
          }
          else if (latestDT.Ticks > 0)
          {
            QUERY_ENTRIES_DATE = string.Format(SqliteResources.QUERY_ENTRIES_DATE, table, SqliteBase.Format(latestDT));
          }
          else
          {
            QUERY_ENTRIES_DATE = string.Format(SqliteResources.QUERY_ENTRIES, table);
          }

          sqlDataReader = db.ExecuteReader(QUERY_ENTRIES_DATE);
        }

        if (sqlDataReader.Read())
        {
          return CreateInstance(sqlDataReader);
        }

        sqlDataReader.Close();
        sqlDataReader = null;
        return null;
      }
      catch (SQLiteException exception)
      {
        if (exception.GetNumber() == NoSuchTableError)
        {
          return null;
        }
        throw;
      }
      catch (Exception)
      {
        Close();
        throw;
      }
    }

    /// <summary>
    /// Builds T from the reader's current row; it must not advance the reader, since GetNext and
    /// Truncate call Read themselves.
    /// </summary>
    protected abstract T CreateInstance(DbDataReader dr);

    /// <summary>
    /// Does not open or close the connection; returns null for an empty or missing table.
    /// </summary>
    public T GetLastEntry()
    {
      try
      {
        string sql = string.Format(SqliteResources.QUERY_LATEST_ENTRY, table);
        DataTable dt = db.ExecuteQuery(sql);
        return (dt.Rows.Count <= 0) ? null : CreateInstance(dt.Rows[0]);
      }
      catch (SQLiteException exception)
      {
        if (exception.GetNumber() == NoSuchTableError)
        {
          return null;
        }
        throw;
      }
    }

    /// <summary>
    /// Formatted with {0} table, {1} zero-based row offset and {2} maximum row count.
    /// </summary>
    protected abstract string QueryEntriesRangeSql
    {
      get;
    }

    /// <summary>
    /// Formatted with {0} table, {1} oldest and {2} latest date, both formatted by
    /// SqliteBase.Format.
    /// </summary>
    protected abstract string QueryEntriesDateRangeSql
    {
      get;
    }

    /// <summary>
    /// Returns null when the table is missing or empty. Otherwise it returns the rows
    /// QUERY_LATEST_ENTRIES gives for the latest entry's DateTime; when that query yields zero or
    /// one row, the single latest entry is returned instead.
    /// </summary>
    public List<T> GetLastEntries()
    {
      if (!db.TableExists(table))
      {
        return null;
      }

      T lastEntry;

      List<T> lastEntries = null;

      string sql = string.Format(SqliteResources.QUERY_LATEST_ENTRY, table);
      DataTable dt = db.ExecuteQuery(sql);

      if (dt.Rows.Count > 0)
      {
        lastEntry = CreateInstance(dt.Rows[0]);

        sql = string.Format(SqliteResources.QUERY_LATEST_ENTRIES, table, SqliteBase.Format(lastEntry.DateTime));
        dt = db.ExecuteQuery(sql);

        lastEntries = new List<T>();
        if (dt.Rows.Count > 1)
        {
          foreach (DataRow dr in dt.Rows)
          {
            lastEntries.Add(CreateInstance(dr));
          }
        }
        else
        {
          lastEntries.Add(lastEntry);
        }
      }

      return lastEntries;
    }

    /// <summary>
    /// startPosition is one-based and is turned into a zero-based offset: start 1 with max 50 gives
    /// offset 0 and count 50. totalCount is the whole table's count, not the page size; a missing
    /// table gives an empty list and 0.
    /// </summary>
    public List<T> GetRange(int startPosition, int maxCount, out int totalCount)
    {
      try
      {
        string sql = string.Format(QueryEntriesRangeSql, table, startPosition - 1, maxCount);
        DataTable dt = db.ExecuteQuery(sql);
        List<T> entries = new List<T>();
        foreach (DataRow dr in dt.Rows)
        {
          entries.Add(CreateInstance(dr));
        }

        sql = string.Format(SqliteResources.QUERY_COUNT, table);
        totalCount = db.ExecuteQueryIdentity(sql);

        return entries;
      }
      catch (SQLiteException se)
      {
        if (se.GetNumber() == NoSuchTableError)
        {
          totalCount = 0;
          return new List<T>();
        }
        throw;
      }
      catch (Exception)
      {
        Close();
        throw;
      }
    }


    /// <summary>
    /// Formatted with {0} table and {1} a formatted date; its scalar result is read as an int and,
    /// when positive, used as a one-based start position.
    /// </summary>
    protected abstract string QueryGetStartPositionSql
    {
      get;
    }


    /// <summary>
    /// When the looked-up position is positive, the page comes from the other GetRange. Otherwise
    /// an empty list is returned with startPosition one past the last row, so 120 rows give 121. A
    /// missing table gives position 1 and count 0.
    /// </summary>
    public List<T> GetRange(DateTime latestDT, int maxCount, out int startPosition, out int totalCount)
    {
      try
      {
        string sql = string.Format(QueryGetStartPositionSql, table, SqliteBase.Format(latestDT));
        startPosition = db.ExecuteQueryIdentity(sql);

        if (startPosition > 0)
        {
          return GetRange(startPosition, maxCount, out totalCount);
        }

        sql = string.Format(SqliteResources.QUERY_COUNT, table);
        totalCount = db.ExecuteQueryIdentity(sql);
        startPosition = totalCount + 1;
        return new List<T>();
      }
      catch (SQLiteException se)
      {
        if (se.GetNumber() == NoSuchTableError)
        {
          startPosition = 1;
          totalCount = 0;
          return new List<T>();
        }
        throw;
      }
      catch (Exception)
      {
        Close();
        throw;
      }
    }

    /// <summary>
    /// LatestDT stays default when there is no entry. GetOldestDateTime and GetLastEntry tolerate a
    /// missing table, but the count and size calls do not catch that error.
    /// </summary>
    public TableMetaDataModel GetSummary()
    {
      TableMetaDataModel summaryModel = new TableMetaDataModel();

      T entry = GetLastEntry();
      if (entry != null)
      {
        summaryModel.LatestDT = entry.DateTime;
      }

      summaryModel.OldestDT = GetOldestDateTime();

      // The int count is cast to uint for the model.
      summaryModel.NumberOfEntries = (uint)GetEntryCount();

      ulong[] size = db.GetTableSize(table);
      // GetTableSize returns data size in element 0 and index size in element 1.
      summaryModel.DataSize = size[0];
      summaryModel.IndexSize = size[1];

      summaryModel.Table = table;

      return summaryModel;
    }

    public int GetEntryCount()
    {
      return db.GetRecordCount(table);
    }

    /// <summary>
    /// Counts local-time yesterday. At 14:30 on day D the window runs from D-1 00:00 to D 00:00;
    /// dates go through FormatDate rather than Format.
    /// </summary>
    public int GetCountYesterday()
    {
      DateTime nowDT = DateTime.Now;
      DateTime todaysStart = new DateTime(nowDT.Year, nowDT.Month, nowDT.Day);
      DateTime yesterdaysStart = todaysStart.AddDays(-1);

      string SQL_QUERY_COUNT_YESTERDAY = string.Format(SqliteResources.QUERY_COUNT_YESTERDAY, table, SqliteBase.FormatDate(yesterdaysStart), SqliteBase.FormatDate(todaysStart));
      return db.ExecuteQueryIdentity(SQL_QUERY_COUNT_YESTERDAY);
    }

    /// <summary>Deletes old log entries.</summary>
    /// <param name="filterModel">Filter selecting the entries to delete, or null for all.</param>
    /// <param name="minDT">Entries older than this are deleted.</param>
    /// <returns>Number of deleted records.</returns>
    public int Truncate(FilterModel filterModel, DateTime minDT)
    {
      int numDeleted = 0;
      string sql;
      T entry;

      bool isOpen = db.IsOpen;

      if (!isOpen)
      {
        db.Open();
      }

      try
      {
        if (!db.TableExists(table))
        {
          db.Execute(DeleteIndexSql);
        }
        else
        {
          if (filterModel != null)
          {
            // With a filter, each entry in the window is read, tested with IsMatch, and its id
            // collected for deletion in bulk afterwards.
            FilterExecuter<T> executer = CreateFilterExecutor(filterModel);
            List<int> idsToDelete = new List<int>();

            /// <note>Have to write custom sql query because we cannot inject IsMatch into it.</note>
            sql = string.Format(SqliteResources.QUERY_LOG_ENTRIES_DATE_NO_ORDERBY,
                                table,
                                SqliteBase.Format(minDT.AddHours(-1)),
                                SqliteBase.Format(minDT)
                               );

            // The reader is stored in the shared field and disposed by the using block, so any
            // reader left open by GetNext is replaced; the field is cleared afterwards, so GetNext
            // queries again.
            using (sqlDataReader = db.ExecuteReader(sql))
            {
              while (sqlDataReader.Read())
              {
                entry = CreateInstance(sqlDataReader);
                if (executer.IsMatch(entry))
                {
                  idsToDelete.Add(entry.Id);
                }
              }
            }

            // Cleared after the using block has disposed the reader, so a later GetNext queries
            // again.
            sqlDataReader = null;
            numDeleted = Delete(idsToDelete);
          }
          else
          {
            // Without a filter, a single statement deletes the window and its affected-row count
            // is returned.
            sql = string.Format(SqliteResources.DELETE_OLD_ENTRIES, table, SqliteBase.Format(minDT.AddHours(-1)), SqliteBase.Format(minDT));
            numDeleted = db.ExecuteNonQuery(sql);
          }

          // An emptied table is dropped together with its index, which leaves the same state as a
          // missing table.
          entry = GetLastEntry();
          if (entry == null)
          {
            db.DropTable(table);
            db.Execute(DeleteIndexSql);
          }
        }
      }
      finally
      {
        if (!isOpen)
        {
          db.Close();
        }
      }

      return numDeleted;
    }

    /// <summary>
    /// Joins a transaction the caller already holds, otherwise runs its own that it commits or
    /// rolls back. The result is the number of ids given, not affected rows; an empty list returns
    /// 0 without starting a transaction.
    /// </summary>
    protected int Delete(List<int> idsToDelete)
    {
      int numDeleted = 0; /// Records deleted.

      if (idsToDelete.Count > 0)
      {
        bool isTransacted = db.IsTransacted;
        if (!isTransacted)
        {
          db.BeginTransaction();
        }

        try
        {
          foreach (int id in idsToDelete)
          {
            string SQL_DELETE = string.Format(SqliteResources.DELETE_LOG_ENTRY, table, id);
            db.ExecuteNonQuery(SQL_DELETE);
          }

          if (!isTransacted)
          {
            db.CommitTransaction();
          }

          numDeleted += idsToDelete.Count;
        }
        catch (Exception)
        {
          if (!isTransacted)
          {
            db.Rollback();
          }

          throw;
        }
      }

      return numDeleted;
    }

    public FilterExecuter<T> CreateFilterExecutor(FilterModel filterModel)
    {
      return new FilterExecuter<T>(filterModel);
    }

    public void SetNotes(BaseEntry e)
    {
      // Notes go through FormatString with the limit 4000 before being placed in the statement.
      string sql = string.Format(SqliteResources.UPDATE_NOTES, table, db.FormatString(e.Notes, 4000), e.Id);
      db.Execute(sql);
    }

    /// <summary>Set flag.</summary>
    /// <param name="ids">Ids of the entries to set.</param>
    /// <param name="flag">Flag to set.</param>
    public void SetFlag(int[] ids, FlagTypes flag)
    {
      // One statement per id, with no transaction of its own; each runs separately unless the
      // caller holds one.
      foreach (int Id in ids)
      {
        db.Execute(string.Format(SqliteResources.UPDATE_FLAG, table, (byte)flag, Id));
      }
    }

    /// <summary>
    /// Prefixes the message with the runtime subclass name; nothing is logged when no logger was
    /// given.
    /// </summary>
    protected void Log(Level level, string message, Dictionary<string, object> kvps)
    {
      if (logger != null)
      {
        logger.Log(level, this.GetType().Name + ": " + message, kvps);
      }
    }

    /// <summary>
    /// Lists, in ColumnModels order, each defined column the entry has a value for, each preceded
    /// by ", " so it can follow the fixed column list. Columns A, B, C with values for A and C give
    /// ", [A], [C]". Returns null with no definitions or no values, and an empty string if none
    /// match; ConvertColumnValuesToInsert walks the same order with the same test, so positions
    /// line up.
    /// </summary>
    public string ConvertColumnNamesToInsert(BaseEntry entry)
    {
      if ((ColumnModels == null) || (ColumnModels.Count == 0))
      {
        return null;
      }

      if ((entry.ColumnValueModels == null) || (entry.ColumnValueModels.Count == 0))
      {
        return null;
      }

      StringBuilder sb = new StringBuilder();
      int cnt = 0;

      foreach (ColumnModel columnModel in ColumnModels.Items)
      {
        if (entry.ColumnValueModels.ContainsKey(columnModel.Key))
        {
          sb.Append(", [" + columnModel.Key + "]");
          cnt++;
        }
      }

      return sb.ToString();
    }

    /// <summary>
    /// Yields nothing when ColumnModels is null.
    /// </summary>
    public IEnumerable<ColumnModel> GetExtendedColumns()
    {
      if (ColumnModels != null)
      {
        foreach (ColumnModel columnModel in ColumnModels.Items)
        {
          yield return columnModel;
        }
      }
    }

    /// <summary>
    /// Renders the values matching ConvertColumnNamesToInsert, each preceded by ", ", converted per
    /// column DataType; unlisted types give null.
    /// </summary>
    public string ConvertColumnValuesToInsert(BaseEntry entry)
    {
      if ((ColumnModels == null) || (ColumnModels.Count == 0))
      {
        return null;
      }

      if ((entry.ColumnValueModels == null) || (entry.ColumnValueModels.Count == 0))
      {
        return null;
      }

      StringBuilder sb = new StringBuilder();
      int cnt = 0;

      foreach (ColumnModel columnModel in ColumnModels.Items)
      {
        if (entry.ColumnValueModels.ContainsKey(columnModel.Key))
        {
          ColumnValueModel columnValueModel = entry.ColumnValueModels[columnModel.Key];

          sb.Append(", ");

          switch(columnModel.DataType)
          {
            case DataTableDataTypes.String:
              string stringValue = columnValueModel.Value as string;
              stringValue = this.db.FormatString(stringValue);
              sb.Append(stringValue);
              break;
            case DataTableDataTypes.Bool:
              {
                object value = columnValueModel.Value;
                if(value is bool)
                {
                  bool boolValue = (bool)value;
                  // A value that is not a bool writes null, so the column keeps its place in the
                  // list but receives no value.
                  sb.Append(boolValue ? "1" : "0");
                }
                else
                {
                  sb.Append("null");
                }
              }
              break;
            case DataTableDataTypes.SByte:
            case DataTableDataTypes.Short:
            case DataTableDataTypes.Int:
            case DataTableDataTypes.Long:
            case DataTableDataTypes.Byte:
            case DataTableDataTypes.UShort:
            case DataTableDataTypes.UInt:
            case DataTableDataTypes.Float:
            case DataTableDataTypes.Double:
            case DataTableDataTypes.Decimal:
              // Numbers are written with their invariant culture text form, a missing one as null.
              sb.Append(Convert.ToString(columnValueModel.Value ?? "null", CultureInfo.InvariantCulture));
              break;
            case DataTableDataTypes.DateTime:
              {
                DateTime? dt = columnValueModel.Value as DateTime?;
                string value = this.db.Format(dt);
                sb.Append(value);
              }
              break;
            case DataTableDataTypes.TimeSpan:
              {
                TimeSpan? ts = columnValueModel.Value as TimeSpan?;
                string value = this.db.Format(ts);
                sb.Append(value);
              }
              break;
            case DataTableDataTypes.ULong:
            case DataTableDataTypes.IpAddress:
            case DataTableDataTypes.IPv6Address:
            case DataTableDataTypes.PhysicalAddress:
              // Appended through the value's own text form, without quoting or formatting.
              sb.Append(columnValueModel.Value ?? "null");
              break;
            case DataTableDataTypes.LogLevel:
              {
                byte? levelValue = null;
                object value = columnValueModel.Value;
                // A value that is not a Level passes null to Format.
                if(value is Level)
                {
                  Level level = (Level)value;
                  levelValue = (byte)level;
                }
                string value2 = this.db.Format(levelValue);
                sb.Append(value2);
              }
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
    /// Adds one typed DataColumn per extended column; columns whose type GetDataType maps to null
    /// are skipped.
    /// </summary>
    public void AddColumns(DataTable dt)
    {
      foreach(ColumnModel columnModel in GetExtendedColumns())
      {
        Type dataType = DataTableDataTypeExtensions.GetDataType(columnModel.DataType);
        if(dataType != null)
        {
          dt.Columns.Add(new DataColumn(columnModel.Key, dataType));
        }
      }
    }

    /// <summary>
    /// Copies every value of the entry by key, not only defined columns, so each key must already
    /// be a column of the row's table or the DataRow indexer throws.
    /// </summary>
    public void AddColumns(BaseEntry entry, DataRow dr)
    {
      if ((ColumnModels == null) || (ColumnModels.Count == 0))
      {
        return;
      }

      if ((entry.ColumnValueModels == null) || (entry.ColumnValueModels.Count == 0))
      {
        return;
      }

      foreach (KeyValuePair<string, ColumnValueModel> kvp in entry.ColumnValueModels)
      {
        dr[kvp.Key] = kvp.Value.Value;
      }
    }

    /// <summary>
    /// Brings the table schema in line with ColumnModels: missing columns are added with a SQL type
    /// chosen from DataType, but existing columns are left as they are. Indexes are named
    /// Idx_{table}_{key}, so table Log and key Src give Idx_Log_Src. An index is created when Index
    /// is set and dropped when it is not.
    /// </summary>
    public void AddColumns()
    {
      if ((ColumnModels == null) || (ColumnModels.Count == 0))
      {
        return;
      }

      foreach (ColumnModel columnModel in ColumnModels.Items)
      {
        if(!db.ColumnExists(table, columnModel.Key))
        {
          string type;

          switch(columnModel.DataType)
          {
            case DataTableDataTypes.String:
              type = "varchar NULL";
              break;
            case DataTableDataTypes.Bool:
              type = "BIT NULL";
              break;
            case DataTableDataTypes.SByte:
            case DataTableDataTypes.LogLevel:
              type = "TINYINT NULL";
              break;
            case DataTableDataTypes.Short:
              type = "SMALLINT NULL";
              break;
            case DataTableDataTypes.Int:
            case DataTableDataTypes.IpAddress:
            case DataTableDataTypes.IPv6Address:
              type = "INT NULL";
              break;
            case DataTableDataTypes.Long:
              type = "BIGINT NULL";
              break;
            case DataTableDataTypes.Byte:
              type = "NUMERIC(5) NULL";
              break;
            case DataTableDataTypes.UShort:
              type = "NUMERIC(10) NULL";
              break;
            case DataTableDataTypes.UInt:
            case DataTableDataTypes.PhysicalAddress:
              type = "NUMERIC(20,0) NULL";
              break;
            case DataTableDataTypes.DateTime:
              type = "INTEGER NULL";
              break;
            case DataTableDataTypes.TimeSpan:
              type = "BIGINT NULL";
              break;
            case DataTableDataTypes.Float:
            case DataTableDataTypes.Double:
              type = "FLOAT NULL";
              break;
            case DataTableDataTypes.Decimal:
              type = "DECIMAL NULL";
              break;
            default:
              type = "varchar NULL";
              break;
          }

          string sql = string.Format(SqliteResources.ALTER_TABLE_ADD_COLUMN, table, columnModel.Key, type);
          db.ExecuteQuery(sql);
        }
      }

      foreach (ColumnModel columnModel in ColumnModels.Items)
      { 
        string indexName = "Idx_" + table + "_" + columnModel.Key;

        if (columnModel.Index)
        {
          if (!db.IndexExists(table, indexName))
          {
            db.CreateIndex(indexName, table, columnModel.Key);
          }
        }
        else 
        {
          if(db.IndexExists(table, indexName))
          { 
            db.DropIndex(table, indexName);
          }
        }
      }
    }    

    protected abstract T CreateInstance(DataRow dr);
    /// <summary>
    /// Extra column definitions; null or empty turns off the insert text and schema handling above.
    /// </summary>
    public ListModel<ColumnModel> ColumnModels
    {
      get;
      set;
    }
  }
}
