using System;
using System.Collections.Generic;
using System.Linq;
using ServerManagerLibrary;
using ServerManagerWindowsLibrary;
using XPlatformServer;
using XPlatformShared;
using XPlatformShared.Protocols;
using XPlatformShared.Protocols.Roap;

namespace ServerManagerService
{
    /// <summary>
    /// Template CRUD, enabling and disabling templates by name (the command line's Enable), the
    /// lookups of what a template references, and which thread a template's monitor needs.
    /// </summary>
    public class TemplatesObject : BaseNameDatObject<TemplateModel, TemplatesDat>, IReferencesObject<TemplateModel>
    {
        private const string OBJECT_NAME = "Templates Object";
        private const string OBJECT_DESC = "Implements template CRUD.";

        public static TemplatesObject Instance;

        public TemplatesObject() : base("1F42B579F1ED4B59B91A56D975086957", OBJECT_NAME, OBJECT_DESC, new TemplatesDat())
        {
            Instance = this;
        }

        #region CRUD

        /// <summary>
        /// Stores the template and reschedules its monitors, so a changed schedule or a re-enabled
        /// template takes effect at once.
        /// </summary>
        [ObjectInterface]
        public override uint Update(object sender, TemplateModel model)
        {
            var oldModel = dat.GetItem(model.Id);
            var enabledStateChanged = oldModel != null && !oldModel.ExecutionEnabledModel.Equals(model.ExecutionEnabledModel);
            if (enabledStateChanged)
            {
                if (model.ExecutionEnabledModel.Enabled)
                {
                    model.ExecutionEnabledModel.DisabledBy = null;
                    model.ExecutionEnabledModel.DisabledTime = null;
                }
                else
                {
                    model.ExecutionEnabledModel.DisabledBy = (sender as Sender)?.Session.UserName ?? Environment.UserName;
                    model.ExecutionEnabledModel.DisabledTime = DateTime.Now;
                }
            }
            var id = base.Update(sender, model);
            SchedulesObject.Instance.ReScheduleTemplate(DateTime.Now, dat.GetItem(id));
            ManagerObject.Instance.Refresh();
            return id;
        }

        /// <summary>
        /// Refused while a monitor hierarchy still uses the template; otherwise its host links, monitor
        /// states and references go with it.
        /// </summary>
        [ObjectInterface]
        public override void Delete(object sender, uint id)
        {
            var model = dat.GetItem(id);
            if (model == null)
                return;
            var referencingModels = MonitorHierarchysObject.Instance.GetReferencingModels(model);
            if (referencingModels != null)
                model.ThrowReferenceException(referencingModels);

            foreach (var hostModel in GetAssignedHostTree(model))
            {
                ManagerObject.Instance.CancelMonitor(sender, hostModel, model);
                MonitorsObject.Instance.DeleteState(hostModel, model);
            }
            HostsObject.Instance.hostTemplateLinks.RemoveRight(model, true);
            GroupsObject.Instance.hostGroupTemplateLinks.RemoveRight(model, true);
            MonitorsObject.Instance.OnTemplateDeleted(model);
            base.Delete(sender, id);
        }

        public void RemoveReferences(uint id)
        {
            var model = dat.GetItem(id);
            if (model == null)
                return;
            MonitorHierarchysObject.Instance.RemoveReferences(model);
        }

        /// <summary>
        /// Enables or disables the template of that name with the settings given (the command line
        /// sends them: enabled, and whether and after how long to enable it again). A name no template
        /// has is refused with the service's not-found error.
        /// </summary>
        [ObjectInterface]
        public void Enable(object sender, string name, ExecutionEnabledModel executionEnabledModel)
        {
            var model = Get(name, false);
            if (model == null)
                throw new KeyNotFoundException(Resources.ERROR_OBJECT_NOT_FOUND.AppendKvp(Resources.TEMPLATE, name));

            var copy = new TemplateModel(model);
            copy.ExecutionEnabledModel = executionEnabledModel;
            Update(sender, copy);
            Log(sender, Level.Success, (executionEnabledModel.Enabled ? Resources.ENABLED : Resources.DISABLED).AppendKvp(Resources.TEMPLATE, name));
        }

        /// <summary>
        /// Enables the disabled templates whose automatic re-enable time has come (the scheduler calls
        /// this on each pass).
        /// </summary>
        public void ReEnable(DateTime now)
        {
            foreach (var model in dat.Items)
            {
                var executionEnabledModel = model.ExecutionEnabledModel;
                if (!executionEnabledModel.Enabled && executionEnabledModel.AutoReEnable && executionEnabledModel.GetReEnableTime() <= now)
                {
                    var copy = new TemplateModel(model);
                    copy.ExecutionEnabledModel.Enabled = true;
                    copy.ExecutionEnabledModel.AutoReEnable = false;
                    Update(this, copy);
                    Log(Level.Success, Resources.ENABLED.AppendKvp(Resources.TEMPLATE, model.Name));
                }
            }
        }

        #endregion

        #region Lookups

        public List<HostModel> GetAssignedHostTree(TemplateModel templateModel)
        {
            return HostsObject.Instance.GetAssignedHostTree(templateModel);
        }

        /// <summary>
        /// The templates that reference the model (a schedule, action, filter, directory service or
        /// data provider), or null when none does.
        /// </summary>
        public List<BasePkNameModel> GetReferencingModels(BasePkNameModel model)
        {
            List<BasePkNameModel> referencingModels = null;
            foreach (var templateModel in dat.Items)
            {
                if (templateModel.References(model))
                {
                    if (referencingModels == null)
                        referencingModels = new List<BasePkNameModel>();
                    referencingModels.Add(templateModel);
                }
            }
            return referencingModels;
        }

        /// <summary>Takes the model out of every template that references it, and saves those templates.</summary>
        public void RemoveReferencingModels(BasePkNameModel model)
        {
            foreach (var templateModel in dat.Items)
            {
                if (templateModel.References(model))
                {
                    var copy = new TemplateModel(templateModel);
                    copy.RemoveReferences(model);
                    Update(this, copy);
                }
            }
        }

        /// <summary>The first of the given templates of that sub type; null when there is none.</summary>
        public TemplateModel GetTemplateModel(FkIdsModel templatesModel, TemplateSubTypes subType)
        {
            return dat.GetItems(templatesModel.Ids).FirstOrDefault(t => t.SubType == subType);
        }

        /// <summary>The template named as a new template of that type is named; null when there is none.</summary>
        public TemplateModel GetTemplateWithDefaultName(TemplateTypes type)
        {
            return dat.GetItem(new TemplateModel(type).Name);
        }

        /// <summary>
        /// Links the template to host groups; with link false its links to other host groups go.
        /// </summary>
        [ObjectInterface]
        public void AssignHostGroupsToTemplate(object sender, uint templateId, uint[] hostGroupIds, bool link)
        {
            var templateModel = Get(templateId);
            var links = GroupsObject.Instance.hostGroupTemplateLinks;
            if (!link)
            {
                foreach (var groupModel in links.GetAssignedLefts(templateModel, GroupsObject.Instance.dat).ToList())
                {
                    if (!hostGroupIds.Contains(groupModel.Id))
                        UnassignHostGroupFromTemplate(sender, templateModel, groupModel);
                }
            }
            foreach (var groupId in hostGroupIds)
            {
                var groupModel = GroupsObject.Instance.Get(groupId);
                if (links.AddItem(groupModel, templateModel, true))
                {
                    Log(sender, Level.Success, Resources.GROUP_ASSIGN_HOST_GROUP_TEMPLATE, new Dictionary<string, object> { { Resources.HOST_GROUP, groupModel }, { Resources.TEMPLATE, templateModel } });
                    foreach (var hostModel in HostsObject.Instance.GetAssignedHostGroupHosts(groupModel))
                    {
                        HostsObject.Instance.Assigned(sender, hostModel, templateModel);
                        HostsObject.Instance.AssignDependentTemplates(sender, hostModel, templateModel);
                    }
                }
            }
        }

        private void UnassignHostGroupFromTemplate(object sender, TemplateModel templateModel, GroupModel groupModel)
        {
            if (GroupsObject.Instance.hostGroupTemplateLinks.RemoveItem(groupModel, templateModel, true))
            {
                Log(sender, Level.Success, Resources.GROUP_UNASSIGN_HOST_GROUP_TEMPLATE, new Dictionary<string, object> { { Resources.HOST_GROUP, groupModel }, { Resources.TEMPLATE, templateModel } });
                foreach (var hostModel in HostsObject.Instance.GetAssignedHostGroupHosts(groupModel))
                    HostsObject.Instance.Dispose(sender, hostModel, templateModel);
            }
        }

        /// <summary>Removes the host group's links to templates.</summary>
        public void UnassignAllTemplatesFromHostGroup(object sender, GroupModel groupModel)
        {
            foreach (var templateModel in GroupsObject.Instance.hostGroupTemplateLinks.GetAssignedRights(groupModel, dat).ToList())
                UnassignHostGroupFromTemplate(sender, templateModel, groupModel);
        }

        #endregion

        #region Threads

        /// <summary>
        /// A monitor runs on its own thread while the schedule that applies in this state fires every
        /// few seconds.
        /// </summary>
        public bool RequiresDedicatedThread(TemplateModel templateModel, ResultState state)
        {
            var scheduleModel = SchedulesObject.Instance.GetCurrentScheduleModel(templateModel.SchedulesModel, state);
            return scheduleModel != null && scheduleModel.Type == ScheduleTypes.Fixed && scheduleModel.FixedModel.FrequencyType == FrequencyTypes.EveryXSeconds;
        }

        /// <summary>A monitor keeps a subscription (real-time) thread while its schedule is real time.</summary>
        public bool RequiresSubscriptionThread(TemplateModel templateModel, ResultState state)
        {
            var scheduleModel = SchedulesObject.Instance.GetCurrentScheduleModel(templateModel.SchedulesModel, state);
            return scheduleModel != null && scheduleModel.Type == ScheduleTypes.RealTime;
        }

        #endregion

        #region Import

        /// <summary>
        /// An export package the console sent (File, Import): its templates and what they refer to,
        /// reports and hosts are imported (ImportService); a zip of a Server Manager 2018 data folder
        /// (File, Import Server Manager 2018) is upgraded. A failure goes back to the console.
        /// </summary>
        public override void OnStreamUploaded(SessionBase session, ushort commandId, System.IO.FileInfo fi, uint userCommand, string fileName)
        {
            try
            {
                if (fileName.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
                    new ServerManager2018UpgradeService(new Sender(session), Log).Execute(fi);
                else
                    new ImportService(new Sender(session), Log).Execute(fi);
            }
            finally
            {
                fi.Delete();
            }
        }

        #endregion
    }
}
