/*
 * Writes and reads a monitor's log rows in SQLite, using one data table per monitor whose name is
 * looked up in an index keyed by host id and template id. The constructor only resolves that name.
 * StartSession opens the database, writes the index entry (creating the index table if needed),
 * creates the data table and its date index, and begins the transaction that WriteToSession
 * inserts into. An insert that fails on the missing-column error adds columns through the base
 * class and retries once. CreateInstance maps reader or DataRow rows back into entries with the
 * configured columns.
 */
using ServerManagerLibrary;
using ServerManagerWindowsLibrary.LogRepository;
using System;
using System.Data;
using System.Data.Common;
using System.Data.SQLite;
using System.Runtime.CompilerServices;
using System.Threading;
using XPlatformShared;
using XPlatformShared.Data;
using XPlatformServer;
using XPlatformWindowsShared.Data;
using ServerManagerService.LogRepository.Sqlite;

namespace ServerManagerService
{
    public class SqliteMonitorRepository : BaseSqliteLogDatabase<DataRowEntry>, IRepositoryDataRow
    {
        /// <summary>
        /// Treated in LoadTableName as a missing index table.
        /// </summary>
        private const int ERROR_NOT_EXISTS = 32513;

        /// <summary>
        /// Treated in WriteToSession as an insert naming a column the table lacks.
        /// </summary>
        private const int ERROR_MISSING_COLUMN = 32514;

        protected override string DeleteIndexSql
        {
            get
            {
                return string.Format(SqliteResources.DELETE_MONITOR_INDEX,
                    MonitorModel.Host.Id,
                    MonitorModel.Template.Id);
            }
        }

        protected override string QueryEntriesRangeSql
        {
            get
            {
                return SqliteResources.QUERY_ENTRIES_RANGE;
            }
        }

        protected override string QueryEntriesDateRangeSql
        {
            get
            {
                return SqliteResources.QUERY_ENTRIES_DATE_RANGE;
            }
        }

        protected override string QueryGetStartPositionSql
        {
            get
            {
                return SqliteResources.QUERY_START_POSITION;
            }
        }

        /// <summary>
        /// Supplies the host and template ids for the index lookup and the names for Host and
        /// LogName; it is set once, in Initialize.
        /// </summary>
        public MonitorModel MonitorModel { get; private set; }

        public SqliteMonitorRepository(MonitorModel monitorModel,
            ListModel<ColumnModel> columnModels,
            SqliteDataProviderModel model, 
            IBaseLogger logger,
            CancellationToken cancellationToken) : base(model, logger, cancellationToken)
        {
            Initialize(monitorModel, columnModels);
        }

        public SqliteMonitorRepository(MonitorModel monitorModel,
            ListModel<ColumnModel> columnModels,
            SqliteDataProviderModel model, 
            string auxilary, 
            IBaseLogger logger,
            CancellationToken cancellationToken) : base(model, auxilary, logger, cancellationToken)
        {
            Initialize(monitorModel, columnModels);
        }

        private void Initialize(MonitorModel monitorModel,
            ListModel <ColumnModel> columnModels)
        {
            MonitorModel = monitorModel;
            ColumnModels = columnModels;

            Host = MonitorModel.Host.Name;
            LogName = MonitorModel.Template.Name;

            // Passing false only looks the name up; when no entry exists, a new name is chosen in
            // memory and written later by StartSession.
            LoadTableName(false);
        }

        public string RepositoryHost
        {
            get
            {
                // A parent id of 7 and a Host of H give 7\H.
                return string.Format("{0}\\{1}", model.Parent.Id, Host);
            }
        }

        public string FullName
        {
            get
            {
                return Host + "\\" + LogName;
            }
        }

        /// <summary>
        /// Opening first means LoadTableName finds the connection open and leaves it open, and the
        /// transaction begins only after the tables exist.
        /// </summary>
        public void StartSession()
        {
            Open();

            CreateTable();

            db.BeginTransaction();        
        }

        public void WriteToSession(DataRowEntry e)
        {
            // The column text is built before the statement, so the retry below reruns the
            // identical SQL.
            string colText = ConvertColumnNamesToInsert(e);
            string valueText = ConvertColumnValuesToInsert(e);

            string sql = string.Format(SqliteResources.INSERT_DATAROW_ENTRY,
                            table,
                            SqliteBase.Format(e.DateTime),
                            colText,
                            valueText);
            try
            {
                e.Id = db.ExecuteQueryIdentity(sql);
            }
            catch(SQLiteException ex)
            {
                // Entries with no column values are rethrown at once, whatever the error number.
                if (e.ColumnValueModels == null || e.ColumnValueModels.Count == 0)
                    throw;

                // Columns are added through the base class and the insert is retried once; a
                // second failure propagates.
                if (ex.GetNumber() == ERROR_MISSING_COLUMN)
                {
                    AddColumns();

                    e.Id = db.ExecuteQueryIdentity(sql);
                    return;
                }
                throw;
            }
        }

        protected override DataRowEntry CreateInstance(DbDataReader dr)
        {
            DataRowEntry entry;

            // Whether auxiliary is null picks the DataRowEntry constructor, and each configured
            // column is then read from the same row.
            if (auxiliary == null)
                entry = new DataRowEntry(dr);
            else
                entry = new DataRowEntry(auxiliary, dr);

            if (ColumnModels != null && ColumnModels.Count > 0)
            {
                foreach (ColumnModel cm in ColumnModels.Items)
                    entry.AddColumn(cm, dr);
            }
            return entry;
        }

        protected override DataRowEntry CreateInstance(DataRow dr)
        {
            DataRowEntry entry;

            if (auxiliary == null)
                entry = new DataRowEntry(dr);
            else
                entry = new DataRowEntry(auxiliary, dr);

            if (ColumnModels != null && ColumnModels.Count > 0)
            {
                foreach (ColumnModel cm in ColumnModels.Items)
                    entry.AddColumn(cm, dr);
            }
            return entry;
        }

        private void LoadTableName(bool create)
        {
            // The connection is closed afterwards only if this method opened it.
            bool bClose = !db.IsOpen;
            if (bClose)
                db.Open();

            try
            {
                AddIndex(create);
            }
            catch (SQLiteException ex)
            {
                // On a missing index table, nothing is created when create is false and table
                // keeps its prior value; when true, the index table is created and the lookup
                // repeated.
                if (ex.GetNumber() == ERROR_NOT_EXISTS)//doesn't exist
                {
                    if (create)
                    {
                        db.ExecuteQuery(SqliteResources.CREATE_TABLE_MONITORS);
                        AddIndex(create);                        
                    }
                    return;
                }

                throw;
            }
            finally
            {
                if (bClose)
                    db.Close();
            }
        }

        private void AddIndex(bool create)
        {
            string sql = string.Format(SqliteResources.QUERY_MONITOR_TABLENAME,
                MonitorModel.Host.Id,
                MonitorModel.Template.Id);

            DataTable dt = db.ExecuteQuery(sql);
            if (dt.Rows.Count == 0)
            {
                // A name chosen by an earlier call is kept, so the name picked during construction
                // is the one StartSession records.
                if (string.IsNullOrEmpty(table))
                    table = Guid.NewGuid().ToString("N");

                if (create)
                {
                    sql = string.Format(SqliteResources.INSERT_MONITOR_INDEX,
                        MonitorModel.Host.Id,
                        MonitorModel.Template.Id,
                        table);

                    db.Execute(sql);
                }
            }
            else
            {
                // An existing index entry replaces any name generated before.
                table = (string)dt.Rows[0][0];
            }
        }

        private void CreateTable()
        {
            LoadTableName(true);

            // The data table and its date index are created together, only when the table is
            // missing; the index gets a fresh GUID name of its own.
            if(!db.TableExists(table))
            {
                string sql = string.Format(SqliteResources.CREATE_TABLE_MONITOR, table);
                db.Execute(sql);

                string guid = Guid.NewGuid().ToString("N");

                sql = string.Format(SqliteResources.CREATE_INDEX_DATE, table, guid);
                db.Execute(sql);
            }
        }
    }
}
