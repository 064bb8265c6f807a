using System;
using System.Collections.Generic;
using System.Linq;
using ServerManagerLibrary;
using ServerManagerWindowsLibrary;
using XPlatformServer;
using XPlatformShared;
using XPlatformShared.Protocols;

namespace ServerManagerService
{
    /// <summary>
    /// Host CRUD and the host side of the assignments. A template applies to a host when it is linked
    /// to the host, to a template group linked to the host, to a host group the host is in, or to a
    /// template group linked to one of those host groups; reports the same way. The host-to-template
    /// and host-to-report links are kept here, the group links in GroupsObject.
    /// </summary>
    public class HostsObject : BaseNameDatObject<HostModel, HostsDat>, IReferencesObject<HostModel>
    {
        private const string OBJECT_NAME = "Hosts Object";
        private const string OBJECT_DESC = "Implements host CRUD and host assignments.";

        public static HostsObject Instance;

        public HostTemplateLinksDat hostTemplateLinks;
        public HostReportLinksDat hostReportLinks;

        /// <summary>Inventory state, one file per host, loaded on first use.</summary>
        private readonly Dictionary<uint, HostStateDat> hostStates = new Dictionary<uint, HostStateDat>();

        public HostsObject() : base("5B0E60D6C1A94B0C9B1B3F8E2A7D4C11", OBJECT_NAME, OBJECT_DESC, new HostsDat())
        {
            Instance = this;
            hostTemplateLinks = new HostTemplateLinksDat();
            hostReportLinks = new HostReportLinksDat();
        }

        #region CRUD

        /// <summary>
        /// Stores the model (written to Hosts.dat only when save is set) and tells the clients; returns
        /// the id.
        /// </summary>
        public uint Update(object sender, HostModel model, bool save)
        {
            return SetItem(sender, model, save);
        }

        /// <summary>
        /// Removes the host with its links, its monitor states and its hierarchy entries.
        /// </summary>
        [ObjectInterface]
        public override void Delete(object sender, uint id)
        {
            var model = dat.GetItem(id);
            if (model == null)
                return;

            foreach (var templateModel in GetAssignedTemplateTree(model))
            {
                ManagerObject.Instance.CancelMonitor(sender, model, templateModel);
                MonitorsObject.Instance.DeleteState(model, templateModel);
            }
            hostTemplateLinks.RemoveLeft(model, true);
            hostReportLinks.RemoveLeft(model, true);
            GroupsObject.Instance.hostTemplateGroupLinks.RemoveLeft(model, true);
            GroupsObject.Instance.hostReportGroupLinks.RemoveLeft(model, true);
            MonitorHierarchysObject.Instance.RemoveReferencingModels(model);
            MonitorsObject.Instance.OnHostDeleted(model);
            lock (hostStates)
            {
                if (hostStates.TryGetValue(id, out var state))
                {
                    state.Delete();
                    hostStates.Remove(id);
                }
            }
            base.Delete(sender, id);
        }

        public void RemoveReferences(uint id)
        {
            // Hosts are referenced only through links, which Delete removes.
        }

        #endregion

        #region Assignment reads

        [ObjectInterface]
        public AssignmentsModel ReadHostTemplateLinks(object sender)
        {
            return hostTemplateLinks.AssignmentsModel;
        }

        [ObjectInterface]
        public AssignmentsModel ReadHostReportLinks(object sender)
        {
            return hostReportLinks.AssignmentsModel;
        }

        /// <summary>
        /// The templates that apply to the host, each once: linked directly, through template groups
        /// linked to the host, and through the host's groups (their templates and template groups).
        /// Templates the host excludes are left out.
        /// </summary>
        public List<TemplateModel> GetAssignedTemplateTree(HostModel hostModel)
        {
            var templates = new Dictionary<uint, TemplateModel>();
            if (hostModel == null)
                return new List<TemplateModel>();

            void Add(IEnumerable<TemplateModel> models)
            {
                foreach (var t in models)
                {
                    if (t != null && !templates.ContainsKey(t.Id) && !hostModel.TemplateExculsions.ContainsId(t.Id))
                        templates.Add(t.Id, t);
                }
            }

            var templatesDat = TemplatesObject.Instance.dat;
            var groups = GroupsObject.Instance;
            Add(hostTemplateLinks.GetAssignedRights(hostModel, templatesDat));
            foreach (var templateGroup in groups.hostTemplateGroupLinks.GetAssignedRights(hostModel, groups.dat))
                Add(GetAssignedTemplateGroupTemplates(templateGroup));
            foreach (var hostGroupId in hostModel.GroupAssignmentsModel.Ids)
            {
                var hostGroup = groups.Get(hostGroupId, false);
                if (hostGroup == null)
                    continue;
                Add(groups.hostGroupTemplateLinks.GetAssignedRights(hostGroup, templatesDat));
                foreach (var templateGroup in groups.hostGroupTemplateGroupLinks.GetAssignedRights(hostGroup, groups.dat))
                    Add(GetAssignedTemplateGroupTemplates(templateGroup));
            }
            return templates.Values.ToList();
        }

        /// <summary>The hosts a template applies to; see GetAssignedTemplateTree.</summary>
        public List<HostModel> GetAssignedHostTree(TemplateModel templateModel)
        {
            var hosts = new List<HostModel>();
            if (templateModel == null)
                return hosts;
            foreach (var hostModel in dat.Items)
            {
                if (IsAssignedToTemplate(hostModel, templateModel))
                    hosts.Add(hostModel);
            }
            return hosts;
        }

        /// <summary>The hosts a report covers: linked directly or through groups, each once.</summary>
        public List<HostModel> GetAssignedHostTree(ReportModel reportModel)
        {
            var hosts = new List<HostModel>();
            if (reportModel == null)
                return hosts;
            foreach (var hostModel in dat.Items)
            {
                if (GetAssignedReportTree(hostModel).Any(r => r.Id == reportModel.Id))
                    hosts.Add(hostModel);
            }
            return hosts;
        }

        /// <summary>The hosts in a host group (the host group itself is a GroupModel).</summary>
        public List<HostModel> GetAssignedHostTree(GroupModel hostGroupModel)
        {
            return GetAssignedHostGroupHosts(hostGroupModel);
        }

        /// <summary>The reports that apply to the host, through the same paths as templates.</summary>
        public List<ReportModel> GetAssignedReportTree(HostModel hostModel)
        {
            var reports = new Dictionary<uint, ReportModel>();
            void Add(IEnumerable<ReportModel> models)
            {
                foreach (var r in models)
                {
                    if (r != null && !reports.ContainsKey(r.Id))
                        reports.Add(r.Id, r);
                }
            }

            var reportsDat = ReportsObject.Instance.dat;
            var groups = GroupsObject.Instance;
            Add(hostReportLinks.GetAssignedRights(hostModel, reportsDat));
            foreach (var reportGroup in groups.hostReportGroupLinks.GetAssignedRights(hostModel, groups.dat))
                Add(reportsDat.GetAssignedModels(reportGroup.Id));
            foreach (var hostGroupId in hostModel.GroupAssignmentsModel.Ids)
            {
                var hostGroup = groups.Get(hostGroupId, false);
                if (hostGroup == null)
                    continue;
                Add(groups.hostGroupReportLinks.GetAssignedRights(hostGroup, reportsDat));
                foreach (var reportGroup in groups.hostGroupReportGroupLinks.GetAssignedRights(hostGroup, groups.dat))
                    Add(reportsDat.GetAssignedModels(reportGroup.Id));
            }
            return reports.Values.ToList();
        }

        public List<HostModel> GetAssignedHostGroupHosts(GroupModel groupModel)
        {
            return dat.GetAssignedModels(groupModel.Id);
        }

        public List<TemplateModel> GetAssignedTemplateGroupTemplates(GroupModel groupModel)
        {
            return TemplatesObject.Instance.dat.GetAssignedModels(groupModel.Id);
        }

        public List<TemplateModel> GetAssignedTemplateModels(HostModel hostModel)
        {
            return GetAssignedTemplateTree(hostModel);
        }

        public List<TemplateModel> GetAssignedTemplateModels(HostModel hostModel, TemplateTypes type)
        {
            return GetAssignedTemplateTree(hostModel).Where(t => t.Type == type).ToList();
        }

        public bool IsAssignedToTemplate(HostModel hostModel, TemplateModel templateModel)
        {
            if (hostModel == null || templateModel == null)
                return false;
            return GetAssignedTemplateTree(hostModel).Any(t => t.Id == templateModel.Id);
        }

        public bool IsTemplateTypeAssigned(HostModel hostModel, TemplateTypes type)
        {
            return GetAssignedTemplateTree(hostModel).Any(t => t.Type == type);
        }

        /// <summary>
        /// The enabled template of the given type, assigned to the host, that has an item of that name (and,
        /// for event logs, that kind of log); null and a null item when there is none.
        /// </summary>
        public TemplateModel GetActiveEventLogTemplateModel<T>(HostModel hostModel, TemplateTypes type, string logName, bool isApplicationLog, out T itemModel) where T : EventLogBaseItemModel
        {
            foreach (var templateModel in GetAssignedTemplateModels(hostModel, type))
            {
                if (!templateModel.ExecutionEnabledModel.Enabled)
                    continue;
                foreach (var item in GetLogItemModels(templateModel).OfType<T>())
                {
                    if (item.IsApplicationLog == isApplicationLog && string.Equals(item.Name, logName, StringComparison.OrdinalIgnoreCase))
                    {
                        itemModel = item;
                        return templateModel;
                    }
                }
            }
            itemModel = null;
            return null;
        }

        public TemplateModel GetActiveTextLogTemplateModel<T>(HostModel hostModel, TemplateTypes type, string mask, out T itemModel) where T : TextLogMonitorBaseItemModel
        {
            foreach (var templateModel in GetAssignedTemplateModels(hostModel, type))
            {
                if (!templateModel.ExecutionEnabledModel.Enabled)
                    continue;
                foreach (var item in GetLogItemModels(templateModel).OfType<T>())
                {
                    if (string.Equals(item.Name, mask, StringComparison.OrdinalIgnoreCase))
                    {
                        itemModel = item;
                        return templateModel;
                    }
                }
            }
            itemModel = null;
            return null;
        }

        /// <summary>
        /// Whether the host's event log of that name is read through the event log API (an
        /// application or services log) rather than WMI: an assigned event log template has an item for
        /// it marked as an application log.
        /// </summary>
        public bool IsMSApplicationLog(HostModel hostModel, string logName)
        {
            foreach (var templateModel in GetAssignedTemplateTree(hostModel))
            {
                foreach (var item in GetLogItemModels(templateModel).OfType<EventLogBaseItemModel>())
                {
                    if (string.Equals(item.Name, logName, StringComparison.OrdinalIgnoreCase))
                        return item.IsApplicationLog;
                }
            }
            return false;
        }

        /// <summary>
        /// The logs of a log template (consolidation, monitor or backup): the items of the model of
        /// its log kind; none for other templates.
        /// </summary>
        private static IEnumerable<BaseModel> GetLogItemModels(TemplateModel templateModel)
        {
            switch ((templateModel.TypeModel as BaseTemplateLogCollectionModel)?.TypeModel)
            {
                case EventLogConsolidationModel m: return m.ItemModels;
                case EventLogMonitorModel m: return m.ItemModels;
                case EventLogBackupModel m: return m.ItemModels;
                case TextLogConsolidationModel m: return m.Items;
                case TextLogMonitorModel m: return m.Items;
                case TextLogBackupModel m: return m.ItemModels;
                default: return Enumerable.Empty<BaseModel>();
            }
        }

        /// <summary>A Windows host: neither a Unix host nor a Docker host.</summary>
        public bool IsWindowsHost(HostModel hostModel)
        {
            return !hostModel.IsUnix && !hostModel.IsDocker;
        }

        #endregion

        #region Assign

        /// <summary>
        /// Assigns the template to the hosts. With link false the template's direct links to other
        /// hosts are removed first, so the hosts given are the only directly linked ones.
        /// </summary>
        [ObjectInterface]
        public void AssignHostsToTemplate(object sender, uint templateId, uint[] hostIds, bool link)
        {
            var templateModel = TemplatesObject.Instance.Get(templateId);
            if (!link)
            {
                foreach (var hostModel in hostTemplateLinks.GetAssignedLefts(templateModel, dat).ToList())
                {
                    if (!hostIds.Contains(hostModel.Id))
                        UnassignTemplateFromHost(sender, hostModel.Id, templateId);
                }
            }
            foreach (var hostId in hostIds)
                AssignTemplateToHost(sender, hostId, templateId);
        }

        /// <summary>Links the template to the host; false when it was linked already.</summary>
        [ObjectInterface]
        public bool AssignTemplateToHost(object sender, uint hostId, uint templateId)
        {
            var hostModel = Get(hostId);
            var templateModel = TemplatesObject.Instance.Get(templateId);
            if (!hostTemplateLinks.AddItem(hostModel, templateModel, true))
                return false;
            Log(sender, Level.Success, Resources.HOST_ASSIGN_TEMPLATE, new Dictionary<string, object> { { Resources.HOST, hostModel }, { Resources.TEMPLATE, templateModel } });
            ChildItemCreated(hostModel, templateModel);
            Assigned(sender, hostModel, templateModel);
            return true;
        }

        [ObjectInterface]
        public void UnassignTemplateFromHost(object sender, uint hostId, uint templateId)
        {
            var hostModel = Get(hostId);
            var templateModel = TemplatesObject.Instance.Get(templateId);
            if (hostTemplateLinks.RemoveItem(hostModel, templateModel, true))
            {
                Log(sender, Level.Success, Resources.HOST_UNASSIGN_TEMPLATE, new Dictionary<string, object> { { Resources.HOST, hostModel }, { Resources.TEMPLATE, templateModel } });
                ChildItemDeleted(hostModel, templateModel);
                Dispose(sender, hostModel, templateModel);
            }
        }

        /// <summary>Links the host to a template group; with link false its other template groups are unlinked.</summary>
        [ObjectInterface]
        public bool AssignHostToTemplateGroup(object sender, uint templateGroupId, uint hostId, bool link)
        {
            var hostModel = Get(hostId);
            var groupModel = GroupsObject.Instance.Get(templateGroupId);
            var links = GroupsObject.Instance.hostTemplateGroupLinks;
            if (!link)
            {
                foreach (var other in links.GetAssignedRights(hostModel, GroupsObject.Instance.dat).ToList())
                {
                    if (other.Id != groupModel.Id)
                        UnassignHostFromTemplateGroup(sender, other.Id, hostId);
                }
            }
            if (!links.AddItem(hostModel, groupModel, true))
                return false;
            Log(sender, Level.Success, Resources.HOST_ASSIGN_TEMPLATE_GROUP, new Dictionary<string, object> { { Resources.HOST, hostModel }, { Resources.TEMPLATE_GROUP, groupModel } });
            foreach (var templateModel in GetAssignedTemplateGroupTemplates(groupModel))
            {
                Assigned(sender, hostModel, templateModel);
                AssignDependentTemplates(sender, hostModel, templateModel);
            }
            return true;
        }

        [ObjectInterface]
        public void UnassignHostFromTemplateGroup(object sender, uint templateGroupId, uint hostId)
        {
            var hostModel = Get(hostId);
            var groupModel = GroupsObject.Instance.Get(templateGroupId);
            if (GroupsObject.Instance.hostTemplateGroupLinks.RemoveItem(hostModel, groupModel, true))
            {
                Log(sender, Level.Success, Resources.HOST_UNASSIGN_TEMPLATE_GROUP, new Dictionary<string, object> { { Resources.HOST, hostModel }, { Resources.TEMPLATE_GROUP, groupModel } });
                foreach (var templateModel in GetAssignedTemplateGroupTemplates(groupModel))
                    Dispose(sender, hostModel, templateModel);
            }
        }

        [ObjectInterface]
        public bool AssignReportToHost(object sender, uint hostId, uint reportId)
        {
            var hostModel = Get(hostId);
            var reportModel = ReportsObject.Instance.Get(reportId);
            if (!hostReportLinks.AddItem(hostModel, reportModel, true))
                return false;
            Log(sender, Level.Success, Resources.HOST_ASSIGN_REPORT, new Dictionary<string, object> { { Resources.HOST, hostModel }, { Resources.REPORT, reportModel } });
            return true;
        }

        [ObjectInterface]
        public void UnassignReportFromHost(object sender, uint hostId, uint reportId)
        {
            var hostModel = Get(hostId);
            var reportModel = ReportsObject.Instance.Get(reportId);
            if (hostReportLinks.RemoveItem(hostModel, reportModel, true))
                Log(sender, Level.Success, Resources.HOST_UNASSIGN_REPORT, new Dictionary<string, object> { { Resources.HOST, hostModel }, { Resources.REPORT, reportModel } });
        }

        [ObjectInterface]
        public bool AssignHostToReportGroup(object sender, uint reportGroupId, uint hostId, bool link)
        {
            var hostModel = Get(hostId);
            var groupModel = GroupsObject.Instance.Get(reportGroupId);
            var links = GroupsObject.Instance.hostReportGroupLinks;
            if (!link)
            {
                foreach (var other in links.GetAssignedRights(hostModel, GroupsObject.Instance.dat).ToList())
                {
                    if (other.Id != groupModel.Id)
                        links.RemoveItem(hostModel, other, true);
                }
            }
            if (!links.AddItem(hostModel, groupModel, true))
                return false;
            Log(sender, Level.Success, Resources.HOST_ASSIGN_REPORT_GROUP, new Dictionary<string, object> { { Resources.HOST, hostModel }, { Resources.REPORT_GROUP, groupModel } });
            return true;
        }

        /// <summary>Removes every host's link to the template group.</summary>
        public void UnassignAllHostsFromTemplateGroup(object sender, GroupModel groupModel)
        {
            foreach (var hostModel in GroupsObject.Instance.hostTemplateGroupLinks.GetAssignedLefts(groupModel, dat).ToList())
                UnassignHostFromTemplateGroup(sender, groupModel.Id, hostModel.Id);
        }

        /// <summary>Removes every host's link to the report group.</summary>
        public void UnassignAllHostsFromReportGroup(object sender, GroupModel groupModel)
        {
            GroupsObject.Instance.hostReportGroupLinks.RemoveRight(groupModel, true);
            Log(sender, Level.Success, Resources.GROUP_UNASSIGN_ALL.AppendKvp(Resources.REPORT_GROUP, groupModel));
        }

        /// <summary>
        /// Makes the host's assignments those of the model: its groups, templates, template groups,
        /// reports and report groups are added (a new host also takes the groups).
        /// </summary>
        public void SynchronizeAssignments(HostModel hostModel, HostAssignmentsModel assignmentsModel, bool newHost)
        {
            if (newHost)
            {
                foreach (var groupId in assignmentsModel.HostGroupsModel.Ids)
                    hostModel.GroupAssignmentsModel.AddId(groupId);
                if (hostModel.IsDirty)
                    Update(this, hostModel);
            }
            foreach (var templateId in assignmentsModel.TemplatesModel.Ids)
                AssignTemplateToHost(this, hostModel.Id, templateId);
            foreach (var groupId in assignmentsModel.TemplateGroupsModel.Ids)
                AssignHostToTemplateGroup(this, groupId, hostModel.Id, true);
            foreach (var reportId in assignmentsModel.ReportsModel.Ids)
                AssignReportToHost(this, hostModel.Id, reportId);
            foreach (var groupId in assignmentsModel.ReportGroupsModel.Ids)
                AssignHostToReportGroup(this, groupId, hostModel.Id, true);
        }

        /// <summary>
        /// The template now applies to the host: its monitor is scheduled and the scheduler picks it
        /// up on its next pass.
        /// </summary>
        public void Assigned(object sender, HostModel hostModel, TemplateModel templateModel)
        {
            SchedulesObject.Instance.ReSchedule(sender, hostModel, templateModel);
            ManagerObject.Instance.Refresh();
        }

        /// <summary>
        /// Called once a template applies to the host through a group link: the host's node for the
        /// template is shown to the clients, as a direct assignment does.
        /// </summary>
        public void AssignDependentTemplates(object sender, HostModel hostModel, TemplateModel templateModel)
        {
            ChildItemCreated(hostModel, templateModel);
        }

        /// <summary>
        /// The template no longer applies to the host through the path just removed: unless it still
        /// applies through another, its monitor is stopped and its state dropped.
        /// </summary>
        public void Dispose(object sender, HostModel hostModel, TemplateModel templateModel)
        {
            if (IsAssignedToTemplate(hostModel, templateModel))
                return;
            ManagerObject.Instance.CancelMonitor(sender, hostModel, templateModel);
            MonitorsObject.Instance.DeleteState(hostModel, templateModel);
        }

        #endregion

        #region Inventory and status

        private HostStateDat GetHostState(HostModel hostModel)
        {
            lock (hostStates)
            {
                if (!hostStates.TryGetValue(hostModel.Id, out var state))
                {
                    state = new HostStateDat(hostModel);
                    hostStates.Add(hostModel.Id, state);
                }
                return state;
            }
        }

        /// <summary>Stores the host's inventory (InventoryService).</summary>
        public void Set(HostModel hostModel, HostInventoryModel inventoryModel)
        {
            var state = GetHostState(hostModel);
            if (state.Model == null)
                state.Model = new HostInventoryModel();
            state.Save(inventoryModel);
        }

        [ObjectInterface]
        public HostInventoryModel GetInventory(object sender, uint hostId)
        {
            return GetInventory(Get(hostId));
        }

        /// <summary>The host's inventory; an empty one while none has been taken.</summary>
        public HostInventoryModel GetInventory(HostModel hostModel)
        {
            return GetHostState(hostModel).Model ?? new HostInventoryModel(hostModel);
        }

        /// <summary>
        /// The host's status: running while any of its monitors runs, in the worst state of its
        /// monitors' last results.
        /// </summary>
        [ObjectInterface]
        public MonitorStatusModel GetHostStatus(uint hostId)
        {
            var hostModel = Get(hostId);
            var state = ResultState.Ok;
            var isRunning = false;
            DateTime? last = null;
            DateTime? next = null;
            foreach (var templateModel in GetAssignedTemplateTree(hostModel))
            {
                isRunning |= MonitorsObject.Instance.IsRunning(hostModel, templateModel);
                var stateDat = MonitorsObject.Instance.GetState(hostModel.Id, templateModel.Id);
                if (stateDat == null)
                    continue;
                if (stateDat.SResultModel.State > state)
                    state = stateDat.SResultModel.State;
                if (stateDat.LastTimeExecuted > last || last == null)
                    last = stateDat.LastTimeExecuted;
                if (stateDat.NextTimeToExecute < next || next == null)
                    next = stateDat.NextTimeToExecute;
            }
            return new MonitorStatusModel(isRunning, state, string.Empty, last, next);
        }

        [ObjectInterface]
        public event StateUpdatedEventDelegate StateUpdatedEvent;

        /// <summary>A monitor of the host saved a result: the host's status is sent to the clients.</summary>
        public void OnStateUpdated(uint hostId)
        {
            try
            {
                var status = GetHostStatus(hostId);
                StateUpdatedEvent?.Invoke(new[] { hostId }, status);
                FireEventSubscriptions(nameof(StateUpdatedEvent), new object[] { new[] { hostId }, status });
            }
            catch (Exception e)
            {
                Log(Level.Error, e.Message);
            }
        }

        #endregion

        #region Child events

        [ObjectInterface]
        public event HostChildItemUpdatedDelegate ChildItemCreatedEvent;

        [ObjectInterface]
        public event HostChildItemUpdatedDelegate ChildItemDeletedEvent;

        /// <summary>A host made by a server (syslog, SNMP traps) is shown to the clients as a new host.</summary>
        public void ChildItemCreated(HostModel hostModel)
        {
            ItemCreated(hostModel);
        }

        private void ChildItemCreated(HostModel hostModel, TemplateModel templateModel)
        {
            var nodeModel = new NodeModel(templateModel);
            ChildItemCreatedEvent?.Invoke(hostModel.Id, nodeModel);
            FireEventSubscriptions(nameof(ChildItemCreatedEvent), new object[] { hostModel.Id, nodeModel });
        }

        private void ChildItemDeleted(HostModel hostModel, TemplateModel templateModel)
        {
            var nodeModel = new NodeModel(templateModel);
            ChildItemDeletedEvent?.Invoke(hostModel.Id, nodeModel);
            FireEventSubscriptions(nameof(ChildItemDeletedEvent), new object[] { hostModel.Id, nodeModel });
        }

        #endregion
    }
}
