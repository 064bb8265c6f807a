/*
 * Stores monitor data rows in MySQL, one table per monitor, with the table name kept in an index
 * table keyed by the host id and template id. The constructor only looks up that table name,
 * making up an unsaved GUID name if no index row exists. StartSession must run before
 * WriteToSession: it opens the connection, records the index row, creates the monitor table if it
 * is missing, and begins a transaction. Inserts that fail on an unknown column add the columns and
 * retry once. The CreateInstance overloads turn query results back into entries using the
 * configured column models.
 */
using MySql.Data.MySqlClient;
using ServerManagerLibrary;
using ServerManagerService.LogRepository.MySql;
using ServerManagerWindowsLibrary.LogRepository;
using System;
using System.Data;
using System.Data.Common;
using System.Threading;
using XPlatformShared;
using XPlatformShared.Data;
using XPlatformWindowsShared.Data;

namespace ServerManagerService
{
    public class MySqlMonitorRepository : BaseMySqlLogRepository<DataRowEntry>, IRepositoryDataRow
    {
        protected override string DeleteIndexSql
        {
            get
            {
                // Uses the same host id and template id key that AddIndex looks up and inserts.
                return String.Format(MySqlResources.DELETE_MONITOR_INDEX, MonitorModel.Host.Id, MonitorModel.Template.Id);
            }
        }

        protected override string QueryEntriesRangeSql
        {
            get
            {
                return MySqlResources.QUERY_ENTRIES_RANGE;
            }
        }

        protected override string QueryEntriesDateRangeSql
        {
            get
            {
                return MySqlResources.QUERY_ENTRIES_DATE_RANGE;
            }
        }

        protected override string QueryGetStartPositionSql
        {
            get
            {
                return MySqlResources.QUERY_START_POSITION;
            }
        }

        public MonitorModel MonitorModel { get; private set; }

        /// <summary>
        /// Both constructors pass their arguments to the base and then resolve the table name
        /// without creating anything.
        /// </summary>
        public MySqlMonitorRepository(MonitorModel monitorModel, ListModel<ColumnModel> columnModels, MySqlDataProviderModel model, IBaseLogger logger, CancellationToken cancellationToken) : base(model, logger, cancellationToken)
        {
            Initialize(monitorModel, columnModels);
        }

        public MySqlMonitorRepository(MonitorModel monitorModel, ListModel<ColumnModel> columnModels, MySqlDataProviderModel model, String auxilary, IBaseLogger logger, CancellationToken cancellationToken) : base(model, auxilary, logger, cancellationToken)
        {
            Initialize(monitorModel, columnModels);
        }

        /// <summary>
        /// LoadTableName(false) never writes, so with no index row the table name stays an
        /// in-memory GUID until CreateTable saves it.
        /// </summary>
        private void Initialize(MonitorModel monitorModel, ListModel<ColumnModel> columnModels)
        {
            MonitorModel = monitorModel;
            ColumnModels = columnModels;
            Host = MonitorModel.Host.Name;
            LogName = MonitorModel.Template.Name;
            LoadTableName(false);
        }

        public String RepositoryHost
        {
            get
            {
                // For example, parent id 3 and host "srv1" give "3\srv1".
                return String.Format("{0}\\{1}", model.Parent.Id, Host);
            }
        }

        /// <summary>
        /// The full repo name
        /// </summary>
        public String FullName
        {
            get
            {
                // For example, host "srv1" and log name "cpu" give "srv1\cpu".
                return Host + "\\" + LogName;
            }
        }

        /// <summary>
        /// The order matters: the connection must be open before CreateTable, so that LoadTableName
        /// leaves it open. Inserts made through WriteToSession then run inside the transaction
        /// begun here.
        /// </summary>
        public void StartSession()
        {
            // the table is created when we start recording on a give monitor
            Open();

            CreateTable();

            db.BeginTransaction();
        }

        public void WriteToSession(DataRowEntry e)
        {
            // Names and values come from the entry's own columns, so they stay aligned position by
            // position in the insert.
            string columnNames = ConvertColumnNamesToInsert(e);
            string columnValues = ConvertColumnValuesToInsert(e);

            // writes the actual monitor event...
            String insert = String.Format(MySqlResources.INSERT_DATAROW_ENTRY, table, MySqlBase.Format(e.DateTime), columnNames, columnValues);

            // The insert is retried once, after AddColumns, only for BadFieldError on an entry
            // that has column values. A second failure propagates.
            try
            {
                e.Id = db.ExecuteQueryIdentity(insert);
            }
            catch (MySqlException mex)
            {
                // only the first record has and a single call
                if (e.ColumnValueModels == null || e.ColumnValueModels.Count == 0)
                {
                    // With no column values, adding columns cannot help, so the error is rethrown
                    // unchanged.
                    throw;
                }

                // we need to found out if we are executing for the first time, to make adjustments to the tables
                if (mex.Number == (int)MySqlErrorCode.BadFieldError)
                {
                    // we can just call add column, and adjust the positions in the insert statement
                    AddColumns();

                    // once we fix, we re-execute the insert
                    e.Id = db.ExecuteQueryIdentity(insert);
                }
                else
                {
                    throw;
                }
            }
      
        }

        /// <summary>
        /// The auxiliary value picks the constructor. Column values are then read in ColumnModels
        /// order, and are skipped when no columns are configured.
        /// </summary>
        protected override DataRowEntry CreateInstance(DbDataReader dr)
        {
            DataRowEntry entry;

            if (auxiliary == null)
            {
                entry = new DataRowEntry(dr);
            }
            else
            {
                entry = new DataRowEntry(auxiliary, dr);
            }

            // if we have columns, we need to load them...
            if (ColumnModels != null && ColumnModels.Count > 0)
            {
                foreach (ColumnModel cm in ColumnModels.Items)
                {
                    entry.AddColumn(cm, dr);
                }
            }

            return entry;
        }

        /// <summary>
        /// Mirrors the DbDataReader overload for rows already loaded into a DataTable.
        /// </summary>
        protected override DataRowEntry CreateInstance(DataRow dr)
        {
            DataRowEntry entry;

            if (auxiliary == null)
            {
                entry = new DataRowEntry(dr);
            }
            else
            {
                entry = new DataRowEntry(auxiliary, dr);
            }

            // if we have columns, we need to load them...
            if (ColumnModels != null && ColumnModels.Count > 0)
            {
                foreach (ColumnModel cm in ColumnModels.Items)
                {
                    entry.AddColumn(cm, dr);
                }
            }

            return entry;
        }

        /// <summary>
        /// Load the table name, that we need to query off of...
        /// </summary>
        private void LoadTableName(bool create)
        {
            // Only a connection opened here is closed in the finally block, so a connection the
            // caller already opened stays open.
            bool opening = !db.IsOpen;
            if (opening)
            {
                db.Open();
            }

            try
            {
                // NoSuchTable means the index table itself is missing. When create is false, that
                // error is swallowed and table keeps its current value.
                AddIndex(create);
            }
            catch (MySqlException mex)
            {
                // we need to create the sessions table..
                if (mex.Number == (int)MySqlErrorCode.NoSuchTable)
                {
                    // Creates the index table, then runs AddIndex once more. A second failure
                    // propagates.
                    if (create == true)
                    {
                        // we need to create the session table...
                        db.ExecuteQuery(MySqlResources.CREATE_TABLE_MONITORS);

                        // get the value
                        AddIndex(create);
                    }
                }
                else
                {
                    throw;
                }
            }
            finally
            {
                if(opening == true)
                {
                    db.Close();
                }
            }
        }

        /// <summary>
        /// If the table exists, we look for it, otherwise, we create an entry
        /// </summary>
        private void AddIndex(bool create)
        {
            // The result is expected to hold at most one row for this host and template pair.
            string sql = String.Format(MySqlResources.QUERY_MONITOR_TABLENAME, MonitorModel.Host.Id, MonitorModel.Template.Id);

            DataTable dt = db.ExecuteQuery(sql);

            if (dt.Rows.Count == 0)
            {
                // An earlier generated name is kept. The name made in the constructor is the one
                // CreateTable later saves and creates, so it does not change between calls.
                if (String.IsNullOrEmpty(table))
                {
                    // The "N" format gives 32 hex digits without hyphens.
                    table = Guid.NewGuid().ToString("N");
                }

                if (create == true)
                {
                    sql = String.Format(MySqlResources.INSERT_MONITOR_INDEX, MonitorModel.Host.Id, MonitorModel.Template.Id, table);
                    db.Execute(sql);
                }
            }
            else
            {
                // The stored name is taken from the first column of the first row.
                table = (String)dt.Rows[0][0];
            }
        }

        private void CreateTable()
        {
            // LoadTableName(true) makes sure the index table and the index row exist before the
            // monitor table is checked.
            LoadTableName(true);

            if (!db.TableExists(table))
            {
                // The same GUID string is formatted into both the table and the date-index
                // statements.
                String ie = Guid.NewGuid().ToString();
                String sql = String.Format(MySqlResources.CREATE_TABLE_MONITOR, table, ie);
                db.Execute(sql);

                sql = String.Format(MySqlResources.CREATE_INDEX_DATE, table, ie);
                db.Execute(sql);
            }
        }
    }
}
