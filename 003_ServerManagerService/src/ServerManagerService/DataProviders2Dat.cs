/*
 * Stores the data provider configurations in DataProviders2.dat, keyed by Id and guarded by
 * synchObject. The constructor copies entries from an older DataProviders.dat when the new store
 * is empty. The role properties report which provider holds the Primary, Archive, History or Audit
 * role. SetItemAndGetUpdatedItems adds or updates a provider with name checks, then takes that
 * role away from every other provider holding it and returns the providers it changed.
 */
using ServerManagerLibrary;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ServerManagerWindowsLibrary;

namespace ServerManagerService
{
    public class DataProviders2Dat : BasePkNameModelDat<DataProviderModel>
    {
        protected override DatFileTypes FileType { get { return DatFileTypes.DataProviders; } }

        /// <summary>
        /// Migration runs only when DataProviders2.dat yielded no items and DataProviders.dat
        /// exists in the common application data path. Each old model keeps its Id. If adding it
        /// throws, its name is replaced by the next free one from GetNextAvailableName and the add
        /// is retried; a second failure leaves the constructor with that exception. Save is called
        /// once, after all models are copied.
        /// </summary>
        public DataProviders2Dat() : base("DataProviders2.dat")
        {
            // if file had no values and old file with data exists
            if (items.Count == 0 && File.Exists(Path.Combine(CBPath.CommonApplicationDataPath, "DataProviders.dat")))
            {
                foreach (DataProviderModel model in new DataProvidersDat().Items)
                {
                    try
                    {
                        items.Add(model.Id, model);
                        isDirty = true;
                    }
                    catch (Exception)
                    {
                        model.Name = BasePkNameModel.GetNextAvailableName(Items, model.Name);
                        items.Add(model.Id, model);
                        isDirty = true;
                    }
                }

                Save();
            }
        }

        /// <summary>
        /// Returns the first provider in items.Values whose role is Primary, and throws when none
        /// has it. IsPrimaryValid makes the same check without throwing, and ArchiveModel below
        /// follows the same pattern for Archive.
        /// </summary>
        public DataProviderModel PrimaryModel
        {
            get
            {
                lock (synchObject)
                {
                    foreach (DataProviderModel dataProviderModel in items.Values)
                    {
                        if (dataProviderModel.TypeModel.Role == DataProviderRoleTypes.Primary)
                            return dataProviderModel;
                    }

                    throw new Exception(Resources.LOG_REPOSITORY_NOT_CONFIGURED);
                }
            }
        }

        public DataProviderModel ArchiveModel
        {
            get
            {
                lock (synchObject)
                {
                    foreach (DataProviderModel dataProviderModel in items.Values)
                    {
                        if (dataProviderModel.TypeModel.Role == DataProviderRoleTypes.Archive)
                            return dataProviderModel;
                    }

                    throw new Exception(Resources.LOG_REPOSITORY_ARCHIVE_NOT_CONFIGURED);
                }
            }
        }

        /// <summary>
        /// Unlike Primary and Archive, a missing History provider gives null rather than an
        /// exception; AuditModel behaves the same way for Audit.
        /// </summary>
        public DataProviderModel HistoryModel
        {
            get
            {
                lock (synchObject)
                {
                    foreach (DataProviderModel dataProviderModel in items.Values)
                    {
                        if (dataProviderModel.TypeModel.Role == DataProviderRoleTypes.History)
                            return dataProviderModel;
                    }

                    return null;
                }
            }
        }
        public DataProviderModel AuditModel
        {
            get
            {
                lock (synchObject)
                {
                    foreach (DataProviderModel dataProviderModel in items.Values)
                    {
                        if (dataProviderModel.TypeModel.Role == DataProviderRoleTypes.Audit)
                            return dataProviderModel;
                    }

                    return null;
                }
            }
        }
        public bool IsPrimaryValid
        {
            get
            {
                lock (synchObject)
                {
                    foreach (DataProviderModel dataProviderModel in items.Values)
                    {
                        if (dataProviderModel.TypeModel.Role == DataProviderRoleTypes.Primary)
                            return true;
                    }

                    return false;
                }
            }
        }

        public bool IsArchiveValid
        {
            get
            {
                lock (synchObject)
                {
                    foreach (DataProviderModel dataProviderModel in items.Values)
                    {
                        if (dataProviderModel.TypeModel.Role == DataProviderRoleTypes.Archive)
                            return true;
                    }

                    return false;
                }
            }
        }

        public bool IsHistoryValid
        {
            get
            {
                lock (synchObject)
                {
                    foreach (DataProviderModel dataProviderModel in items.Values)
                    {
                        if (dataProviderModel.TypeModel.Role == DataProviderRoleTypes.History)
                            return true;
                    }

                    return false;
                }
            }
        }

        public bool IsAudityValid
        {
            get
            {
                lock (synchObject)
                {
                    foreach (DataProviderModel dataProviderModel in items.Values)
                    {
                        if (dataProviderModel.TypeModel.Role == DataProviderRoleTypes.Audit)
                            return true;
                    }

                    return false;
                }
            }
        }

        /// <summary>
        /// Returns the first stored provider that DataProviderModel.IsEquivalent reports as
        /// matching dataProviderCfg, or null. The match is whatever IsEquivalent decides, not a
        /// comparison of Id or name.
        /// </summary>
        public DataProviderModel GetEquivalent(DataProviderModel dataProviderCfg)
        {
            lock (synchObject)
            {
                foreach (DataProviderModel dataProviderModel in items.Values)
                {
                    if (dataProviderModel.IsEquivalent(dataProviderCfg))
                        return dataProviderModel;
                }

                return null;
            }
        }

        /// <summary>
        /// Delegates to SetItemAndGetUpdatedItems and discards the list of providers whose roles
        /// were cleared.
        /// </summary>
        public override void SetItem(DataProviderModel model, bool save)
        {
            SetItemAndGetUpdatedItems(model, save);
        }

        /// <summary>
        /// A model whose Id is not in items is treated as new whatever its Id is, and gets a fresh
        /// id from GetNextId, retried until unused; an incoming Id of 7 with only 1 and 2 stored is
        /// replaced. An existing Id copies the fields into the stored model, which remains the same
        /// object. In both cases a name used by another provider throws ERROR_NAME_IN_USE before
        /// anything changes. Names are compared with ==, so the check is case-sensitive.
        /// </summary>
        public IList<DataProviderModel> SetItemAndGetUpdatedItems(DataProviderModel model, bool save)
        {
            List<DataProviderModel> updatedDataProviders = new List<DataProviderModel>();

            lock (synchObject)
            {
                if (!items.ContainsKey(model.Id))
                {
                    if (items.Count == int.MaxValue)
                        throw new Exception(Resources.ERROR_MAX_NUMBER);

                    if (items.Where(i => i.Value.Name == model.Name).Select(i => i.Value).Count() > 0)
                        throw new Exception(Resources.ERROR_NAME_IN_USE);

                    model.Id = GetNextId();
                    while (items.ContainsKey(model.Id))
                        model.Id = GetNextId();

                    items.Add(model.Id, model);
                    isDirty = true;
                }
                else
                {
                    if (items.Where(i => i.Value.Id != model.Id && i.Value.Name == model.Name).Select(i => i.Value).Count() > 0)
                        throw new Exception(Resources.ERROR_NAME_IN_USE);

                    items[model.Id].Copy(model);
                    isDirty = true;
                }

                // Runs on the passed model, not the stored copy; the Id check inside skips the
                // stored one. For example, saving B as Primary while A is Primary demotes A to
                // Unassigned and returns a list holding A. Save, when requested, runs after roles
                // are cleared, so the cleared roles are saved in the same call.
                updatedDataProviders = ClearDuplicateRoles(model);
                if (save) Save();
            }

            return updatedDataProviders;
        }

        /// <summary>
        /// Takes the role of model away from every other item. Primary and Archive fall back to
        /// Unassigned, History and Audit fall back to None. Other roles are not made unique here.
        /// Callers must hold synchObject.
        /// </summary>
        private List<DataProviderModel> ClearDuplicateRoles(DataProviderModel model)
        {
            List<DataProviderModel> updatedDataProviders = new List<DataProviderModel>();
            switch (model.TypeModel.Role)
            {
                case DataProviderRoleTypes.Primary:
                    foreach (DataProviderModel dataProviderCfg in items.Values)
                    {
                        if (dataProviderCfg.Id != model.Id && dataProviderCfg.TypeModel.Role == DataProviderRoleTypes.Primary)
                        {
                            dataProviderCfg.TypeModel.Role = DataProviderRoleTypes.Unassigned;
                            updatedDataProviders.Add(dataProviderCfg);
                        }
                    }
                    break;
                case DataProviderRoleTypes.Archive:
                    foreach (DataProviderModel dataProviderCfg in items.Values)
                    {
                        if (dataProviderCfg.Id != model.Id && dataProviderCfg.TypeModel.Role == DataProviderRoleTypes.Archive)
                        {
                            dataProviderCfg.TypeModel.Role = DataProviderRoleTypes.Unassigned;
                            updatedDataProviders.Add(dataProviderCfg);
                        }
                    }
                    break;
                case DataProviderRoleTypes.History:
                case DataProviderRoleTypes.Audit:
                    foreach (DataProviderModel dataProviderCfg in items.Values)
                    {
                        // One loop serves both roles by comparing with model's own role, so
                        // History clears only History and Audit clears only Audit.
                        if (dataProviderCfg.Id != model.Id && dataProviderCfg.TypeModel.Role == model.TypeModel.Role)
                        {
                            dataProviderCfg.TypeModel.Role = DataProviderRoleTypes.None;
                            updatedDataProviders.Add(dataProviderCfg);
                        }
                    }
                    break;
            }

            return updatedDataProviders;
        }
    }
}
