/*
 * Imports configuration from an export file into the local object stores. Execute first imports
 * filters, actions, schedules, directory services and data providers, recording for each exported
 * Id the local model it became or matched. Templates and reports then have their referenced ids
 * rewritten through those maps before they are imported, and hosts come last. The two Dat classes
 * at the end store monitor hierarchy groups and hierarchy entries in their own files at format
 * version 0.
 */
using ServerManagerLibrary;
using System;
using System.Collections.Generic;
using System.IO;
using ServerManagerWindowsLibrary;

namespace ServerManagerService
{
    public class ImportService
    {
        private readonly object sender;
        private readonly Action<XPlatformShared.Level, string> Log;
        /// <summary>
        /// Each map is keyed by the Id a model had in the export file, and its values are the local
        /// models that Id now stands for. The maps live on the instance, so a second Execute on the
        /// same instance starts with the first run's entries.
        /// </summary>
        private Dictionary<uint, FilterModel> filterMappings = new Dictionary<uint, FilterModel>();
        private Dictionary<uint, ActionModel> actionMappings = new Dictionary<uint, ActionModel>();
        private Dictionary<uint, ScheduleModel> scheduleMappings = new Dictionary<uint, ScheduleModel>();
        private Dictionary<uint, DataProviderModel> dataProviderMappings = new Dictionary<uint, DataProviderModel>();
        private Dictionary<uint, DirectoryServiceModel> directoryServiceMappings = new Dictionary<uint, DirectoryServiceModel>();
        private Dictionary<uint, TemplateModel> templateMappings = new Dictionary<uint, TemplateModel>();
        private Dictionary<uint, ReportModel> reportMappings = new Dictionary<uint, ReportModel>();
        private Dictionary<uint, HostModel> hostMappings = new Dictionary<uint, HostModel>();

        public ImportService(object sender, Action<XPlatformShared.Level, string> log)
        {
            this.sender = sender;
            this.Log = log;
        }

        /// <summary>
        /// Order matters: the id rewriting for templates and reports reads maps filled by the
        /// earlier loops. Templates use all five maps, while reports use only schedules, filters
        /// and actions. Hosts are imported without any id rewriting.
        /// </summary>
        public void Execute(FileInfo fi)
        {
            ExportDat exportDat = new ExportDat(fi);

            foreach (FilterModel filterModel in exportDat.FilterModels)
                Import(FiltersObject.Instance, filterMappings, filterModel);

            foreach (ActionModel actionModel in exportDat.ActionModels)
                Import(ActionsObject.Instance, actionMappings, actionModel);

            foreach (ScheduleModel scheduleModel in exportDat.ScheduleModels)
                Import(SchedulesObject.Instance, scheduleMappings, scheduleModel);

            foreach (DirectoryServiceModel directoryServiceModel in exportDat.DirectoryServiceModels)
                Import(DirectoryServicesObject.Instance, directoryServiceMappings, directoryServiceModel);

            foreach (DataProviderModel dataProviderModel in exportDat.DataProviderModels)
                Import(DataProvidersObject.Instance, dataProviderMappings, dataProviderModel);

            foreach (TemplateModel templateModel in exportDat.TemplateModels)
            {
                templateModel.ReplaceReferencedScheduleIds(scheduleMappings);
                templateModel.ReplaceReferencedFilterIds(filterMappings);
                templateModel.ReplaceReferencedActionIds(actionMappings);
                templateModel.ReplaceReferencedDataProviderIds(dataProviderMappings);
                templateModel.ReplaceReferencedDirectoryServiceIds(directoryServiceMappings);
                Import(TemplatesObject.Instance, templateMappings, templateModel);
            }

            foreach (ReportModel reportModel in exportDat.ReportModels)
            {
                reportModel.ReplaceReferencedScheduleIds(scheduleMappings);
                reportModel.ReplaceReferencedFilterIds(filterMappings);
                reportModel.ReplaceReferencedActionIds(actionMappings);
                Import(ReportsObject.Instance, reportMappings, reportModel);
            }

            foreach (HostModel hostModel in exportDat.HostModels)
                Import(HostsObject.Instance, hostMappings, hostModel);
        }

        /// <summary>
        /// An equivalent local model is reused: its mapping is recorded, a warning is logged, and
        /// nothing is created. Otherwise a clashing name gets the next free one, and Id is reset to
        /// 0 and group assignments are cleared before Create. The old Id is then mapped to the
        /// created model object; mappings.Add throws if that old Id is already mapped.
        /// </summary>
        private void Import<T>(ICrudObject<T> objects, Dictionary<uint, T> mappings, T m) where T : BaseGroupAssignmentModel
        {
            if (ApplyExisting(objects, mappings, m))
            {
                Log(XPlatformShared.Level.Warn, Resources.ERROR_ALREADY_EXISTS.AppendKvp(Resources.NAME, m.Name));
                return;
            }

            if (objects.Get(sender, m.Name) != null)
                m.Name = BasePkNameModel.GetNextAvailableName(objects.Read(sender), m.Name);

            uint id = m.Id;
            m.Id = 0;
            m.GroupAssignmentsModel.Clear();

            objects.Create(sender, m);

            Log(XPlatformShared.Level.Info, Resources.CREATED.AppendKvp(Resources.NAME, m));
            
            mappings.Add(id, m);
        }

        /// <summary>
        /// Tests each local model with IsEquivalent and stops at the first match, mapping the
        /// exported Id to it unless that Id is already mapped.
        /// </summary>
        private bool ApplyExisting<T>(ICrudObject<T> objects, Dictionary<uint, T> mappings, T model) where T : BaseGroupAssignmentModel
        {
            foreach (T cboxModel in objects.Read(sender))
            {
                if (cboxModel.IsEquivalent(model))
                {
                    if (!mappings.ContainsKey(model.Id))
                        mappings.Add(model.Id, cboxModel);

                    return true;
                }
            }

            return false;
        }
    }
    /// <summary>
    /// Persists MonitorHierarchyGroupModel records by Id in MonitorHierarchyGroups.dat, at format
    /// version 0.
    /// </summary>
    public class MonitorHierarchyGroupsDat : BaseIdDat<MonitorHierarchyGroupModel>
    {
        private const byte VERSION_0 = 0;

        protected override DatFileTypes FileType { get { return DatFileTypes.SeltaNia31; } }
        protected override byte Version { get { return VERSION_0; } }

        public MonitorHierarchyGroupsDat()
            : base("MonitorHierarchyGroups.dat", true)
        {
        }
    }
    /// <summary>
    /// Persists MonitorHierarchyModel records by Id in MonitorHierarchy.dat, at format version 0.
    /// </summary>
    public class MonitorHierarchyDat : BaseIdDat<MonitorHierarchyModel>
    {
        private const byte VERSION_0 = 0;

        protected override DatFileTypes FileType { get { return DatFileTypes.SeltaNia31; } }
        protected override byte Version { get { return VERSION_0; } }

        public MonitorHierarchyDat()
            : base("MonitorHierarchy.dat", true)
        {
        }
    }
}
