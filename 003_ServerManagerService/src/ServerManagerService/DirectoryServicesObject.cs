/*
 * Keeps directory service records in the dat store and opens LDAP DirectoryEntry objects for them.
 * After initialization, if the store is empty, a background task reads defaultNamingContext from
 * rootDSE and creates one record from it. Get and GetDefaultDirectoryEntry fall back to the first
 * stored record, so callers that pass no id use that one. Delete calls ThrowReferenceException
 * when templates, reports or auto-configs return referencing models, and RemoveReferences clears
 * those references instead. Test opens an entry and, when verbose, streams progress and discovered
 * child names to the sender.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.DirectoryServices;
using XPlatformShared.Protocols;
using XPlatformShared;
using ServerManagerLibrary;
using ServerManagerWindowsLibrary;
using XPlatformShared.Protocols.Roap;

namespace ServerManagerService
{
    /// <summary>
    /// Directory Services Object (Singleton) implements directory service CRUD.
    /// </summary>
    public class DirectoryServicesObject : BaseNameDatObject<DirectoryServiceModel, DirectoryServicesDat>, IDirectoryServicesObject, ICrudObject<DirectoryServiceModel>, IReferencesObject<DirectoryServiceModel>
    {
        private const string OBJECT_NAME = "Directory Services Object";
        private const string OBJECT_DESC = "Implements directory service CRUD.";
        public const string ROOTDSE = "LDAP://rootDSE";
        public const string LDAP = "LDAP://";

        /// <summary>
        /// Set by the constructor, so each new construction overwrites it and the last one created
        /// is the instance other code sees.
        /// </summary>
        public static DirectoryServicesObject Instance;

        public DirectoryServicesObject() : base("1C1CC243E8314AF8BE8EA2040E00A043", OBJECT_NAME, OBJECT_DESC, new DirectoryServicesDat())
        {
            Instance = this;
        }

        public override void PostInitialize()
        {
            base.PostInitialize();
            // PostInitialize returns without waiting for the LDAP lookup, which runs on a
            // thread-pool task.
            _ = Task.Run(() => PostInitializeAsync().FireAndForget());
        }

        private async Task PostInitializeAsync()
        {
            // Discovery runs only when the store is empty, so an existing record is never replaced
            // automatically.
            if (dat.Items.Length == 0)
            {
                try
                {
                    Log(Level.INFO, Resources.DIRECTORY_SERVICES_DISCOVERING);
                    DirectoryEntry entry = new DirectoryEntry(ROOTDSE);
                    // Read the DefaultNamingContext from the RootDSE 
                    string dse = (string)entry.Properties["defaultNamingContext"].Value;
                    string pth = LDAP + dse;
                    entry = new DirectoryEntry(pth);
                    DirectoryServiceModel model = new DirectoryServiceModel { Name = entry.Name, Path = dse };
                    Log(Level.INFO, Resources.DIRECTORY_SERVICES_DISCOVER_SUCCESS, new Dictionary<string, object>() { { Resources.PATH, pth } });
                    Create(this, model);
                }
                catch (Exception e)
                {
                    // A failure, such as a machine outside any domain, is only logged, and the
                    // store stays empty, so later Get calls throw the not-configured error.
                    Log(Level.WARNING, Resources.DIRECTORY_SERVICES_DISCOVER_ERROR, new Dictionary<string, object>() { { Resources.ERROR, e.Message } });
                }
            }
            // The method has no other await, so this line just completes the task.
            await Task.CompletedTask;
        }

        /// <summary>
        /// Retrieves the model with the specified id.
        /// </summary>
        /// <param name="id">The nullable model id (primary key).</param>
        /// <param name="throwException">If true, throw exception if not found.</param>
        /// <returns>The model.</returns>
        public override DirectoryServiceModel Get(uint? id, bool throwException = true)
        {
            DirectoryServiceModel model = null;
            // A null or zero id skips the lookup, because a lifted comparison with null is false.
            if (id > 0)
            {
                model = dat.GetItem(id);
                // With throwException false, an unknown id falls through to the first stored
                // record.
                if (model == null && throwException)
                {
                    throw new Exception(Resources.DIRECTORY_SERVICES_NOT_FOUND);
                }
            }

            // If id is not specified, return the first one (LDAP requires one and only one Directory Service to be defined)
            if (model == null && dat.Items.Length > 0)
            {
                model = dat.Items[0];
            }

            // Reached only when the store holds no records.
            if (model == null)
            {
                throw new Exception(Resources.DIRECTORY_SERVICES_NOT_CONFIGURED);
            }

            return model;
        }

        /// <summary>
        /// Gets a new LDAP DirectoryEntry to default Directory Service Data Model
        /// </summary>
        /// <returns>DirectoryEntry</returns>
        /// <exception cref="Exception">If no directory service is configured.</exception>
        public DirectoryEntry GetDefaultDirectoryEntry(Action<Level, string> logger)
        {
            DirectoryServiceModel[] models = dat.Items;
            if (models.Length == 0)
            {
                throw new Exception(Resources.DIRECTORY_SERVICES_NOT_CONFIGURED);
            }

            // Always uses the first record, matching what Get returns for a null id.
            return GetDirectoryEntry(models[0], logger);
        }

        /// <summary>
        /// Gets a DirectoryEntry from a DirectoryServiceModel
        /// </summary>
        public DirectoryEntry GetDirectoryEntry(DirectoryServiceModel model, Action<Level, string> logger)
        {
            // The message includes the connection string and user name only.
            logger?.Invoke(Level.INFO, Resources.DIRECTORY_SERVICES_OPENING + "  " + Resources.PATH + ": " + model.ConnectionString + "  " + Resources.USER + ": " + model.FQUserName);
            return DirectoryServicesHelper.GetDirectoryEntry(model, this);
        }

        [ObjectInterface]
        public override void Delete(object sender, uint id)
        {
            DirectoryServiceModel model = dat.GetItem(id);
            // Deleting an id that is not stored does nothing.
            if (model == null) return;

            // Prevent deletion of referenced objects
            List<BasePkNameModel> l;
            // The checks run in order: templates, then reports, then auto-configs. The first list
            // that is not null is passed to ThrowReferenceException.
            if ((l = TemplatesObject.Instance.GetReferencingModels(model)) != null)
            {
                model.ThrowReferenceException(l);
            }
            if ((l = ReportsObject.Instance.GetReferencingModels(model)) != null)
            {
                model.ThrowReferenceException(l);
            }
            if ((l = AutoConfigsObject.Instance.GetReferencingModels(model)) != null)
            {
                model.ThrowReferenceException(l);
            }

            // The base delete runs only after all three reference checks have passed.
            base.Delete(sender, id);
        }

        [ObjectInterface]
        public void Test(object sender, DirectoryServiceModel model, bool verbose)
        {
            Log(sender, Level.INFO, Resources.DIRECTORY_SERVICES_TESTING + "  " + Resources.PATH + ": " + model.ConnectionString + "  " + Resources.USER + ": " + model.FQUserName);
            // The cast throws for any sender that is not a Sender, before the try
            // block, so no progress or error message is sent.
            Sender responseObjectSender = (Sender)sender;
            try
            {
                if (verbose) FireCommandProgress(responseObjectSender, Level.INFO, Resources.DIRECTORY_SERVICES_OPENING + "  " + Resources.PATH + ": " + model.ConnectionString + "  " + Resources.USER + ": " + model.FQUserName);
                DirectoryEntry entry = DirectoryServicesHelper.GetDirectoryEntry(model, this);
                if (verbose)
                {
                    int i = 0;
                    // Children are listed only in verbose mode, and each child is turned into a
                    // model to get its display name.
                    foreach (DirectoryEntry de in entry.Children)
                    {
                        // The counter makes the "discovered" header appear once, before the first
                        // child. If there are no children, no header is sent.
                        if (i == 0) FireCommandProgress(responseObjectSender, Level.INFO, Resources.DISCOVERED + ":");
                        FireCommandProgress(responseObjectSender, Level.INFO, DirectoryServicesHelper.GetModel(model, de).Name);
                        i++;
                    }
                }
                // The value 100 marks the command as complete in the progress stream.
                if (verbose) FireCommandProgress(responseObjectSender, Level.INFO, Resources.SUCCESS_EXCLAMATION, 100);
            }
            catch (Exception e)
            {
                if (verbose) FireCommandProgress(responseObjectSender, Level.ERROR, e.Message, 100);
                Log(sender, Level.ERROR, e.Message.AppendKvp(Resources.PATH, model.Path));
                // The error is rethrown after logging, so the caller still sees the failed test.
                throw;
            }
        }

        public void RemoveReferences(uint id)
        {
            DirectoryServiceModel model = dat.GetItem(id);
            // Unknown ids are ignored here, as in Delete.
            if (model == null) return;

            // Unlike Delete, which calls ThrowReferenceException when a referencing list is
            // returned, this clears the references in all three objects.
            TemplatesObject.Instance.RemoveReferencingModels(model);
            ReportsObject.Instance.RemoveReferencingModels(model);
            AutoConfigsObject.Instance.RemoveReferencingModels(model);
        }
    }
}
