/*
 * Keeps the stored list of data provider records and prepares the storage that each record points
 * at. On startup, Initialize adds a default record for each required role that the store reports
 * invalid, sets up its folder or SQLite file, and saves once. Create, Update and Delete go through
 * the base store and raise item-set notifications. Delete is refused while reports still reference
 * a provider, or when its role is Primary or Archive. Test and Initialize switch on the provider
 * type and hand off to per-backend routines that open connections, create missing databases and
 * run schema setup, reporting percentage progress through FireCommandProgress when verbose is set.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using XPlatformShared;
using XPlatformShared.Protocols;
using XPlatformShared.Protocols.Roap;
using ServerManagerLibrary;
using ServerManagerWindowsLibrary;
using IO = System.IO;
using Debug = System.Diagnostics.Debug;
using Pth = System.IO.Path;
using Env = System.Environment;
using XPlatformShared.Data;
using XPlatformWindowsShared.Data;



namespace ServerManagerService
{

    /// <summary>
    /// Adds role defaults, a fallback lookup for id zero, delete guards and per-backend
    /// provisioning on top of the generic named-item store held in dat.
    /// </summary>
    public class DataProvidersObject : BaseNameDatObject<DataProviderModel, DataProviders2Dat>, IDataProvidersObject
    {
        const string OBJECT_NAME = "Data Providers Object";
        const string OBJECT_DESC = "Implements data provider CRUD.";
        /// <summary>
        /// Set by the constructor, so it holds the most recently constructed object; other objects
        /// can reach it without a reference being passed in.
        /// </summary>
        public static DataProvidersObject Instance;

        //-----------------------------------------------------------------------------------------------------------------------

        public DataProvidersObject() : base("C76BED8F7B7A4011AC6029E12B32A9B9", OBJECT_NAME, OBJECT_DESC, new DataProviders2Dat()) { Instance = this; }

        //-----------------------------------------------------------------------------------------------------------------------

        public override void Initialize(XPlatformShared.Logger logger)
        {
            // Base initialization runs before the try block, so the role checks below run after
            // it, and any failure it raises is not caught by the handler here.
            base.Initialize(logger);
            try
            {
                // Each role is checked on its own, so only the missing or invalid defaults are
                // added and the existing records are left alone.
                if (dat.IsHistoryValid == false) { Add(DataProviderRoleTypes.History); }
                if (dat.IsPrimaryValid == false) { Add(DataProviderRoleTypes.Primary); }
                if (dat.IsArchiveValid == false) { Add(DataProviderRoleTypes.Archive); }
                if (dat.IsAudityValid == false) { Add(DataProviderRoleTypes.Audit); }
                // One Save persists every record added above, and it also runs when nothing was
                // added.
                dat.Save();
            }
            catch (Exception ex) { Log(Level.ERR, Resources.DAT_INITALIZATION_ERROR, new Dictionary<string, object> { { Resources.ERROR, ex.Message } }); }
        }

        //---------------------------------------------------------------------------------------------------------------

        private void Add(DataProviderRoleTypes role)
        {
            // Builds a default record for one role, provisions its storage without verbose
            // progress, and then puts it into the store.
            DataProviderModel model;
            string path;
            // Only these four roles have defaults. Any other role value, such as Reporting,
            // returns here and adds nothing.
            switch (role)
            {
                case DataProviderRoleTypes.Primary:
                    model = new DataProviderModel(DataProviderTypes.Sqlite);
                    // Every default path sits under the common application data folder. The
                    // Primary and Archive paths are SQLite files, and the History and Audit paths
                    // are directories.
                    path = Pth.Combine(CBPath.CommonApplicationDataPath, "Log Databases", "seltania.db");
                    break;
                case DataProviderRoleTypes.Archive:
                    model = new DataProviderModel(DataProviderTypes.Sqlite);
                    path = Pth.Combine(CBPath.CommonApplicationDataPath, "Log Databases", "seltania_archive.db");
                    break;
                case DataProviderRoleTypes.History:
                    model = new DataProviderModel(DataProviderTypes.Filesystem);
                    path = Pth.Combine(CBPath.CommonApplicationDataPath, "History");
                    break;
                case DataProviderRoleTypes.Audit:
                    model = new DataProviderModel(DataProviderTypes.Filesystem);
                    path = Pth.Combine(CBPath.CommonApplicationDataPath, "Audit");
                    break;
                default:
                    return;
            }
            model.TypeModel.Role = role;
            // The name comes from the type model's default and not from any input.
            model.Name = model.TypeModel.DefaultName;
            if (model.TypeModel is SqliteDataProviderModel sqliteModel)
            {
                sqliteModel.Path = path;
                // The SQLite Initialize rethrows on failure, so SetItem below never runs. The
                // exception reaches the catch in Initialize(Logger), which means the record is not
                // added and nothing is saved.
                Initialize(this, sqliteModel, false);
            }
            else if (model.TypeModel is FileSystemDataProviderModel fsModel)
            {
                fsModel.Path = path;
                // The file system Initialize logs its errors and does not rethrow, so the record
                // is still added even if the directory could not be created.
                Initialize(this, fsModel, false);
            }
            dat.SetItem(model, true);
        }

        //---------------------------------------------------------------------------------------------------------------

        public override DataProviderModel Get(uint? id, bool throwException = true)
        {
            // Looks the id up in the store. A hit is returned straight away, with no logging.
            DataProviderModel model = dat.GetItem(id);
            if (model is null)
            {
                // Id zero falls back to the first stored record whose role is Primary. For
                // example, Get(0) with the primary stored under id 3 returns record 3 and logs
                // nothing. A null id is not equal to zero, so it skips this fallback.
                if (id == 0)
                {
                    foreach (DataProviderModel m in dat.Items) { if (m.TypeModel.Role == DataProviderRoleTypes.Primary) { return m; } }
                }
                // Reached on a miss, including id zero when no Primary exists. It logs a warning,
                // then either throws or returns null, depending on throwException.
                Log(Level.WRN, Resources.ERROR_OBJECT_NOT_FOUND, Resources.ID, id);
                if (throwException == true) { throw new KeyNotFoundException(); }
            }
            return model;
        }

        //---------------------------------------------------------------------------------------------------------------

        [ObjectInterface()]
        public override DataProviderModel Create(object sender, DataProviderModel model)
        {
            // Saves through Update and then reads the item back by the returned id, so the caller
            // gets the entry the store now holds under that id.
            uint id = Update(sender, model);
            return dat.GetItem(id);
        }

        [ObjectInterface()]
        public override uint Update(object sender, DataProviderModel model)
        {
            // IsNew is read before the save, so the notification reports the state the caller
            // passed in, whatever storing does to the model.
            bool isNew = model.IsNew;
            // The store returns any other items it changed while setting this one. Each of them
            // gets its own notification marked not-new, after the notification for the main item.
            IList<DataProviderModel> models = dat.SetItemAndGetUpdatedItems(model, true);
            OnSetItem(sender, isNew, model);
            foreach (DataProviderModel m in models) { OnSetItem(sender, false, m); }
            return model.Id;
        }

        [ObjectInterface()]
        public override void Delete(object sender, uint id)
        {
            // A missing id is a silent no-op for the caller. Get still logs a warning, but it does
            // not throw.
            DataProviderModel model = Get(id, false);
            if (model is null) { return; /* Noop */ }
            // Any report that still references this provider blocks the delete.
            // ThrowReferenceException is called when the list is non-null.
            List<BasePkNameModel> referencingModels = ReportsObject.Instance.GetReferencingModels(model);
            if (referencingModels is object) { model.ThrowReferenceException(referencingModels); }
            BaseDataProviderModel typeModel = model.TypeModel;
            // Primary and Archive providers can never be deleted, while History, Audit and other
            // roles can. Both this guard and the reference check run before base.Delete, so
            // nothing is removed when either one throws.
            if (typeModel is not null)
                switch (typeModel.Role)
                {
                    case DataProviderRoleTypes.Primary: throw new Exception(Resources.DATA_PROVIDER_DELETE_PRIMARY_ERROR);
                    case DataProviderRoleTypes.Archive: throw new Exception(Resources.DATA_PROVIDER_DELETE_ARCHIVE_ERROR);
                }
            base.Delete(sender, id);
        }

        //---------------------------------------------------------------------------------------------------------------

        [ObjectInterface()]
        public void Test(object sender, DataProviderModel model, bool verbose)
        {
            // Each cast assumes TypeModel matches Type. If they don't match, the cast throws
            // InvalidCastException, and any type not listed does nothing.
            switch (model.Type)
            {
                case DataProviderTypes.Filesystem: Test(sender, (FileSystemDataProviderModel)(model.TypeModel), verbose); break;
                case DataProviderTypes.SqlServer: Test(sender, (SqlServerDataProviderModel)(model.TypeModel), verbose); break;
                case DataProviderTypes.MySql: Test(sender, (MySqlDataProviderModel)(model.TypeModel), verbose); break;
                case DataProviderTypes.ElasticSearch: Test(sender, (ElasticSearchDataProviderModel)(model.TypeModel), verbose); break;
                case DataProviderTypes.Sqlite: Test(sender, (SqliteDataProviderModel)(model.TypeModel), verbose); break;
            }
        }

        [ObjectInterface()]
        public void Initialize(object sender, DataProviderModel model, bool verbose)
        {
            // Same dispatch as Test, but it leads to the routines that create and set up storage,
            // not just the ones that check connectivity.
            switch (model.Type)
            {
                case DataProviderTypes.Filesystem: Initialize(sender, (FileSystemDataProviderModel)(model.TypeModel), verbose); break;
                case DataProviderTypes.SqlServer: Initialize(sender, (SqlServerDataProviderModel)(model.TypeModel), verbose); break;
                case DataProviderTypes.MySql: Initialize(sender, (MySqlDataProviderModel)(model.TypeModel), verbose); break;
                case DataProviderTypes.ElasticSearch: Initialize(sender, (ElasticSearchDataProviderModel)(model.TypeModel), verbose); break;
                case DataProviderTypes.Sqlite: Initialize(sender, (SqliteDataProviderModel)(model.TypeModel), verbose); break;
            }
        }

        //---------------------------------------------------------------------------------------------------------------

        private void Test(object sender, FileSystemDataProviderModel model, bool verbose) { Initialize(sender, model, verbose); }
        /// <summary>
        /// For a directory, testing is the same as initializing: the directory is created if it is
        /// missing. Unlike the database backends, errors here are logged and not rethrown.
        /// </summary>
        private void Initialize(object sender, FileSystemDataProviderModel model, bool verbose)
        {
            Sender s = sender as Sender;
            try
            {
                IO.DirectoryInfo directory = new(model.Path);
                if (directory.Exists == true) { if (verbose == true) { FireCommandProgress(s, Level.INF, Resources.DIRECTORY_ALREADY_EXISTS + "  " + Resources.PATH + ": " + directory.FullName); } }
                else
                {
                    if (verbose == true) { FireCommandProgress(s, Level.INF, Resources.ERROR_DIRECTORY_NOT_FOUND + "  " + Resources.CREATING + "  " + Resources.PATH + ": " + directory.FullName); }
                    directory.Create();
                }
                if (verbose == true) { FireCommandProgress(s, Level.INF, Resources.INITIALIZATION_COMPLETE, 100); }
            }
            catch (Exception ex)
            {
                if (verbose == true) { FireCommandProgress(s, Level.ERR, ex.Message, 100); }
                Log(sender, Level.ERR, ex.Message);
            }
        }

        private void Test(object sender, SqlServerDataProviderModel model, bool verbose)
        {
            Sender s = sender as Sender;
            try
            {
                // Passing null as the database connects at server level, so this only proves that
                // the host and credentials work. The using block disposes the connection.
                using (SqlServerBase db = new SqlServerBase(model.Host, null, model.IntegratedSecurity, model.UserName, model.Pswd, model.ConnectionTimeout, model.CommandTimeout, model.Encrypt, model.Unicode, model.MaxPoolSize, cts.Token))
                {
                    // With integrated security the login is the service process account, so that
                    // account is shown and not the configured user name.
                    string user = model.IntegratedSecurity == true ? Env.UserName : model.UserName;
                    if (verbose == true) { FireCommandProgress(s, Level.INF, Resources.CONNECTION_OPENING.AppendKvps(new Dictionary<string, object> { { Resources.HOST, model.Host }, { Resources.USER, user } }), 25); }
                    db.Open();
                    if (verbose == true) { FireCommandProgress(s, Level.INF, Resources.CONNECTION_SUCCESS.AppendKvps(new Dictionary<string, object> { { Resources.HOST, model.Host }, { Resources.USER, user } }), 30); }
                }
            }
            catch (Exception ex)
            {
                if (verbose == true) { FireCommandProgress(s, Level.ERR, ex.Message, 100); }
                Log(sender, Level.ERR, ex.Message);
                // Rethrowing lets the caller see the failure after it has been reported and
                // logged.
                throw;
            }
        }

        private void Initialize(object sender, SqlServerDataProviderModel model, bool verbose)
        {
            Sender s = (Sender)sender;
            try
            {
                // A missing database is created first. Creation reports at 20 percent even when
                // verbose is off.
                if (DatabaseExists(s, model, verbose) == false)
                {
                    FireCommandProgress(s, Level.INF, Resources.DATA_PROVIDER_DB_DOES_NOT_EXIST + "  " + Resources.CREATING, 20);
                    CreateDatabase(s, model, verbose);
                }
                // Only Primary and Archive get schema setup through LMSqlServer. Other roles stop
                // once the database exists.
                switch (model.Role)
                {
                    case DataProviderRoleTypes.Primary:
                    case DataProviderRoleTypes.Archive:
                        if (verbose == true) { FireCommandProgress(s, Level.INF, Resources.CONNECTION_OPENING, 30); }
                        using (LMSqlServer db = new LMSqlServer(model, this, cts.Token))
                        {
                            db.Open();
                            if (verbose == true) { FireCommandProgress(s, Level.INF, Resources.CONNECTED, 35); }
                            // The callback forwards the schema step messages only when verbose is
                            // set.
                            db.Initialize(delegate (Level level, string message) { if (verbose == true) { FireCommandProgress(s, level, message); } });
                        }
                        break;
                }
                if (verbose == true) { FireCommandProgress(s, Level.INF, Resources.INITIALIZATION_COMPLETE, 100); }
            }
            catch (Exception ex)
            {
                if (verbose == true) { FireCommandProgress(s, Level.ERR, ex.Message, 100); }
                Log(sender, Level.ERR, ex.Message);
                throw;
            }
        }

        /// <summary>
        /// Tries the cheaper direct open first. If that fails, for example because the database is
        /// missing or the login cannot open it, it falls back to a server-level check. Progress
        /// runs 8, 10, 12 or 14, then 15.
        /// </summary>
        private bool DatabaseExists(Sender s, SqlServerDataProviderModel model, bool verbose)
        {
            FireCommandProgress(s, Level.INF, Resources.INITIALIZING + "  " + Resources.DATABASE + ": " + model.Host + "\\" + model.Database, 8);
            using (SqlServerBase db = new SqlServerBase(model.Host, model.Database, model.IntegratedSecurity, model.UserName, model.Pswd, model.ConnectionTimeout, model.CommandTimeout, model.Encrypt, model.Unicode, model.MaxPoolSize, cts.Token))
            {
                if (verbose == true) { FireCommandProgress(s, Level.INF, Resources.OPENING + "  " + Resources.DATABASE + ": " + model.Host + "\\" + model.Database, 10); }
                try
                {
                    db.Open();
                    if (verbose == true) { FireCommandProgress(s, Level.INF, Resources.DATA_PROVIDER_DB_EXSITS, 15); }
                    return true;
                }
                catch (Exception ex)
                {
                    if (verbose == true) { FireCommandProgress(s, Level.ERR, ex.Message, 12); }
                    if (verbose == true) { FireCommandProgress(s, Level.INF, Resources.OPENING + "  " + Resources.SERVER + ": " + model.Host, 14); }
                    // Exceptions from OpenRoot or the existence query are not caught here, so they
                    // reach the caller's catch.
                    db.OpenRoot();
                    bool exists = db.DatabaseExists(model.Database);
                    if (exists == true)
                    {
                        if (verbose == true) { FireCommandProgress(s, Level.INF, Resources.DATA_PROVIDER_DB_EXSITS, 15); }
                    }
                    return exists;
                }
            }
        }

        /// <summary>
        /// Opens at server level, because the target database does not exist yet.
        /// </summary>
        private void CreateDatabase(Sender s, SqlServerDataProviderModel model, bool verbose)
        {
            using (LMSqlServer db = new LMSqlServer(model, this, cts.Token))
            {
                db.OpenRoot();
                bool reportsEnabled = false;
                // Report support is enabled only for the Primary and Archive roles and is passed
                // into CreateDatabase.
                switch (model.Role)
                {
                    case DataProviderRoleTypes.Primary:
                    case DataProviderRoleTypes.Archive:
                        reportsEnabled = true;
                        break;
                }
                db.CreateDatabase(model.Database, reportsEnabled);
                if (verbose == true) { FireCommandProgress(s, Level.INF, Resources.OBJECT_CREATED.AppendKvp(Resources.DATA_PROVIDER, model.Database), 25); }
            }
        }

        private void Test(object sender, MySqlDataProviderModel model, bool verbose)
        {
            Sender s = sender as Sender;
            try
            {
                // Database is null, so only host and credentials are checked. The progress after a
                // successful open goes straight to 100.
                MySqlBase db = new MySqlBase(model.Host, null, model.UserName, model.Pswd, model.ConnectionTimeout, model.CommandTimeout, cts.Token);
                if (verbose == true) { FireCommandProgress(s, Level.INF, Resources.CONNECTION_OPENING + "  " + Resources.HOST + ": " + model.Host + "  " + Resources.USER + ": " + model.UserName, 25); }
                db.Open();
                if (verbose == true) { FireCommandProgress(s, Level.INF, Resources.CONNECTION_SUCCESS + "  " + Resources.HOST + ": " + model.Host + "  " + Resources.USER + ": " + model.UserName, 100); }
            }
            catch (Exception ex)
            {
                if (verbose == true) { FireCommandProgress(s, Level.ERR, ex.Message, 100); }
                Log(sender, Level.ERR, ex.Message);
                throw;
            }
        }

        private void Initialize(object sender, MySqlDataProviderModel model, bool verbose)
        {
            Sender s = (Sender)sender;
            MySqlBase db = null;
            try
            {
                if (verbose == true) { FireCommandProgress(s, Level.INF, Resources.INITIALIZING + "  " + Resources.DATABASE + ": " + model.Host + "\\" + model.Database, 10); }
                // Primary, Archive and Reporting use LMMySql, which can also set up the schema.
                // Other roles only get a plain MySqlBase.
                switch (model.Role)
                {
                    case DataProviderRoleTypes.Primary:
                    case DataProviderRoleTypes.Archive:
                    case DataProviderRoleTypes.Reporting:
                        db = new LMMySql(model, this, cts.Token);
                        break;
                    default:
                        db = new MySqlBase(model.Host, model.Database, model.UserName, model.Pswd, model.ConnectionTimeout, model.CommandTimeout, cts.Token);
                        break;
                }
                // The database is created over a server-level connection. The connection is then
                // closed and reopened so that it targets the new database.
                db.OpenRoot();
                db.CreateDatabase(model.Database);
                db.Close();
                db.Open();

                // Only an LMMySql connection runs schema setup.
                switch (db)
                {
                    // Unlike the SQL Server and SQLite paths, this callback and the completion
                    // message below are sent whether or not verbose is set.
                    case LMMySql lmdb: lmdb.Initialize(delegate (Level level, string message) { FireCommandProgress(s, level, message); }); break;
                }
                FireCommandProgress(s, Level.INF, Resources.INITIALIZATION_COMPLETE, 100);
            }
            catch (Exception ex)
            {
                if (verbose == true) { FireCommandProgress(s, Level.ERR, ex.Message, 100); }
                Log(sender, Level.ERR, ex.Message);
                throw;
            }
            finally { if (db is not null) { db.Close(); } }
        }

        private void Test(object sender, ElasticSearchDataProviderModel model, bool verbose)
        {
            Sender s = sender as Sender;
            try
            {
                // Opening the connection is the whole test, and no schema work is done.
                LMElasticSearch db = new LMElasticSearch(model, this, cts.Token);
                if (verbose == true) { FireCommandProgress(s, Level.INF, Resources.CONNECTION_OPENING + "  " + Resources.URI + ": " + model.Uri, 25); }
                db.Open();
                if (verbose == true) { FireCommandProgress(s, Level.INF, Resources.CONNECTION_SUCCESS + "  " + Resources.URI + ": " + model.Uri, 100); }
            }
            catch (Exception ex)
            {
                if (verbose == true) { FireCommandProgress(s, Level.ERR, ex.Message, 100); }
                Log(sender, Level.ERR, ex.Message);
                throw;
            }
        }

        /// <summary>
        /// Blocks on the async setup. Task.Wait wraps any rethrown exception in an
        /// AggregateException before it reaches callers.
        /// </summary>
        private void Initialize(object sender, ElasticSearchDataProviderModel model, bool verbose) { InitializeAsync(sender, model, verbose).Wait(); }
        private async Task InitializeAsync(object sender, ElasticSearchDataProviderModel model, bool verbose)
        {
            Sender s = (Sender)sender;
            try
            {
                LMElasticSearch db = new(model, this, cts.Token);
                if (verbose == true) { FireCommandProgress(s, Level.INF, Resources.CONNECTION_OPENING + "  " + Resources.URI + ": " + model.Uri, 25); }
                // The callback always forwards messages, without checking verbose.
                await db.InitializeAsync(delegate (Level level, string message) { FireCommandProgress(s, level, message); });
                if (verbose == true) { FireCommandProgress(s, Level.INF, Resources.CONNECTION_SUCCESS + "  " + Resources.URI + ": " + model.Uri, 100); }
            }
            catch (Exception ex)
            {
                if (verbose == true) { FireCommandProgress(s, Level.ERR, ex.Message, 100); }
                Log(sender, Level.ERR, ex.Message);
                throw;
            }
        }

        private void Test(object sender, SqliteDataProviderModel model, bool verbose) { Initialize(sender, model, verbose); }
        private void Initialize(object sender, SqliteDataProviderModel model, bool verbose)
        {
            Sender s = sender as Sender;
            try
            {
                // When the database is reported missing, the existing file is deleted and
                // recreated, see CreateDatabase.
                if (DatabaseExists(sender, model, verbose) == false)
                {
                    FireCommandProgress(s, Level.INF, Resources.DATA_PROVIDER_DB_DOES_NOT_EXIST + "  " + Resources.CREATING, 20);
                    CreateDatabase(s, model, verbose);
                }
                // As with SQL Server, only Primary and Archive get schema setup. Other roles only
                // need the file to exist.
                switch (model.Role)
                {
                    case DataProviderRoleTypes.Primary:
                    case DataProviderRoleTypes.Archive:
                        if (verbose == true) { FireCommandProgress(s, Level.INF, Resources.CONNECTION_OPENING, 30); }
                        using (LMSqlite db = new LMSqlite(model, this, cts.Token))
                        {
                            db.Open();
                            if (verbose == true) { FireCommandProgress(s, Level.INF, Resources.CONNECTED, 35); }
                            db.Initialize(delegate (Level level, string message) { if (verbose == true) { FireCommandProgress(s, level, message); } });
                        }
                        break;
                }
                if (verbose == true) { FireCommandProgress(s, Level.INF, Resources.INITIALIZATION_COMPLETE, 100); }
            }
            catch (Exception ex)
            {
                if (verbose == true) { FireCommandProgress(s, Level.ERR, ex.Message, 100); }
                Log(sender, Level.ERR, ex.Message);
                throw;
            }
        }

        /// <summary>
        /// Returns false when the file is absent. It also returns false when the file exists but
        /// cannot be opened, after logging the error.
        /// </summary>
        private bool DatabaseExists(object sender, SqliteDataProviderModel model, bool verbose)
        {
            Sender s = sender as Sender;
            var info = new IO.FileInfo(model.Path);
            // An existing file that fails to open also returns false. Initialize then calls
            // CreateDatabase, which deletes that file and replaces it with a new one.
            if (!info.Exists) { return false; }
            try
            {
                using (LMSqlite db = new LMSqlite(model, this, cts.Token)) { db.Open(); return true; }
            }
            catch (Exception ex) { if (verbose == true) { FireCommandProgress(s, Level.ERR, ex.Message, 100); } Log(sender, Level.ERR, ex.Message); }
            return false;
        }

        private void CreateDatabase(Sender s, SqliteDataProviderModel model, bool verbose)
        {
            IO.FileInfo info = new IO.FileInfo(model.Path);
            // The parent folder is created if it is missing, so a default path under application
            // data works on first run.
            if (!info.Directory.Exists) { info.Directory.Create(); }
            // Any existing file is removed before opening, so the database starts empty.
            if (info.Exists) { info.Delete(); }
            // No separate create call follows; the new database comes from opening LMSqlite on the
            // emptied path.
            using (LMSqlite db = new LMSqlite(model, this, cts.Token))
            {
                db.Open();
                if (verbose == true) { FireCommandProgress(s, Level.INF, Resources.OBJECT_CREATED.AppendKvp(Resources.DATA_PROVIDER, model.Path), 25); }
            }
        }

        //---------------------------------------------------------------------------------------------------------------

        public void RemoveReferences(uint id)
        {
            // An unknown id returns without doing anything.
            DataProviderModel model = dat.GetItem(id);
            if (model is null) { return; }
            // Asks ReportsObject to drop its links to this provider, which is the same reference
            // data that Delete checks through GetReferencingModels.
            ReportsObject.Instance.RemoveReferencingModels(model);
        }

        //---------------------------------------------------------------------------------------------------------------

    }

}
