/*
 * Keeps the service's group records in a persisted store, alongside six link stores that tie hosts
 * and host groups to templates, reports and their groups. Create, update and delete write to the
 * store, log the change and raise the matching event, first to in-process handlers and then to
 * event subscriptions. Deleting a group walks its subtree children first, clearing links and
 * detaching or deleting member items through other objects' static instances before the group
 * record itself goes. Assigning or unassigning a host group to a template group also works through
 * each pairing of a host assigned to the host group with a template assigned to the template
 * group. Other objects reach this one through the static Instance that the constructor sets.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ServerManagerLibrary;
using ServerManagerService;
using ServerManagerWindowsLibrary;
using XPlatformShared;
using XPlatformShared.Protocols;
using XPlatformServer;

public class GroupsObject : ObjectImplementationBase, IGroupsObject
{
    #region Construction
    private const string OBJECT_NAME = "Groups Object";
    private const string OBJECT_DESC = "Implements group CRUD.";

    /// <summary>
    /// Label that GetNames writes for an entry whose Id is 0. The new modifier hides an inherited
    /// member of the same name.
    /// </summary>
    public new const string Root = "Root";
    /// <summary>
    /// Set by the constructor, so it refers to the most recently constructed instance.
    /// </summary>
    public static GroupsObject Instance;

    public GroupsDat dat;
    public HostTemplateGroupLinksDat hostTemplateGroupLinks;
    public HostGroupTemplateLinksDat hostGroupTemplateLinks;
    public HostReportGroupLinksDat hostReportGroupLinks;
    public HostGroupReportLinksDat hostGroupReportLinks;
    public HostGroupTemplateGroupLinksDat hostGroupTemplateGroupLinks;
    public HostGroupReportGroupLinksDat hostGroupReportGroupLinks;

    /// <summary>
    /// Instance is assigned before the stores are built. The group store is opened under the name
    /// Groups.dat, and each link store gets its own object.
    /// </summary>
    public GroupsObject() : base("3A8C2CA2F4DE49F2B0EBDB9557C939CA", OBJECT_NAME, OBJECT_DESC)
    {
		Instance = this;

        dat = new GroupsDat("Groups.dat");
        hostTemplateGroupLinks = new HostTemplateGroupLinksDat();
        hostGroupTemplateLinks = new HostGroupTemplateLinksDat();
        hostReportGroupLinks = new HostReportGroupLinksDat();
        hostGroupReportLinks = new HostGroupReportLinksDat();
        hostGroupTemplateGroupLinks = new HostGroupTemplateGroupLinksDat();
        hostGroupReportGroupLinks = new HostGroupReportGroupLinksDat();
    }
    #endregion

    #region Method
    /// <summary>
    /// An id of 0 is never looked up: it yields a fresh, blank GroupModel that callers treat as the
    /// root. A missing id is logged at ERROR. It then throws KeyNotFoundException, or returns null
    /// when throwException is false.
    /// </summary>
    public GroupModel Get(uint id, bool throwException = true)
    {
        GroupModel model = (id == 0) ? new GroupModel() : dat.GetItem(id);

        if (model == null)
        {
            Log(Level.ERROR, Resources.ERROR_OBJECT_NOT_FOUND, Resources.ID, id);

            if (throwException)
            {
                throw new KeyNotFoundException();
            }
        }

        return model;
    }

    /// <summary>
    /// Finds a group by type and name whose parent id is 0, that is, one directly under the root.
    /// It returns whatever the store returns when there is no match.
    /// </summary>
    public GroupModel GetGroup(ExplorerObjectTypes type, string name)
    {
        return dat.GetItem(type, 0, name);
    }

    /// <summary>
    /// Builds a display string from the assigned ids. An entry with Id 0 becomes Root, and entries
    /// with an empty name are skipped. Example: entries 0, 5 named "Web" and 7 with no name give
    /// "Root, Web".
    /// </summary>
    public string GetNames(GroupAssignmentsModel m)
    {
        var groups = dat.GetItems(m.Ids);
        var list = new List<string>();

        foreach (var g in groups)
        {
            if (g.Id > 0)
            {
                if (!string.IsNullOrEmpty(g.Name))
                {
                    list.Add(g.Name);
                }
            }
            else
            {
                list.Add(Root);
            }
        }

        return string.Join(", ", list);
    }

    /// <summary>
    /// Removes every template, report, filter, action and schedule group. Host, auto-config and
    /// monitor hierarchy groups stay. This bypasses DeleteTree, so no links are cleared, no member
    /// items are detached and no delete events fire.
    /// </summary>
    public void ClearConfigurationGroups(object sender)
    {

        Log(sender, Level.ERROR, Resources.CLEAR);

        // Ids are collected first so that the store is not changed while dat.Items is being
        // enumerated.
        var groupIdsToDelete = new List<uint>();

        foreach (var group in dat.Items)
        {
            switch (group.Type)
            {
                case ExplorerObjectTypes.TemplateGroup:
                case ExplorerObjectTypes.ReportGroup:
                case ExplorerObjectTypes.FilterGroup:
                case ExplorerObjectTypes.ActionGroup:
                case ExplorerObjectTypes.ScheduleGroup:
                    groupIdsToDelete.Add(group.Id);
                    break;
            }
        }

        dat.DeleteRange(groupIdsToDelete);
    }

    /// <summary>
    /// The model is stored before ItemCreated fires, so handlers can read it back from the store.
    /// The same instance that was passed in is returned.
    /// </summary>
    [ObjectInterface]
    public GroupModel Create(object sender, GroupModel model)
    {
        dat.SetItem(model);
        ItemCreated(model);
        Log(sender, Level.SUCCESS, Resources.OBJECT_CREATED.AppendKvp(Resources.GROUP, model.Name));

        // Monitor hierarchy groups also need a matching entry in MonitorHierarchysObject.
        if (model.Type == ExplorerObjectTypes.MonitorHierarchyGroup)
        {
            MonitorHierarchysObject.Instance.CreateGroup(model);
        }

        return model;
    }

    /// <summary>
    /// Returns all groups of every type, sorted by name.
    /// </summary>
    [ObjectInterface]
    public GroupModel[] Read(object sender)
    {
        return dat.Items.OrderBy(i => i.Name).ToArray();
    }

    /// <summary>
    /// For an id that is not in the store, nothing is saved, logged or raised, yet model.Id is
    /// still returned.
    /// </summary>
    [ObjectInterface]
    public uint Update(object sender, GroupModel model)
    {
        var dbModel = dat.GetItem(model.Id);

        if (dbModel != null)
        {
            // The old name and parent are captured before SetItem replaces the stored record, so
            // they can be compared afterwards.
            var oldName = dbModel.Name;
            var oldParentId = dbModel.ParentId;

            dat.SetItem(model);

            if (oldName != model.Name)
            {
                Log(sender, Level.SUCCESS, Resources.GROUP_RENAMED, new Dictionary<string, object> {
                    { Resources.OLD_NAME, oldName },
                    { Resources.NEW_NAME, model.Name }});
            }

            if (oldParentId != model.ParentId)
            {
                var oldParentGroup = dat.GetItem(oldParentId);
                var newParentGroup = dat.GetItem(model.ParentId);

                // The move is logged only when the store can return both the old and the new
                // parent. The update itself still stands either way.
                if ((oldParentGroup != null) && (newParentGroup != null))
                {
                    Log(sender, Level.SUCCESS, Resources.GROUP_MOVED, new Dictionary<string, object> {
                        { Resources.OLD_PARENT, oldParentGroup },
                        { Resources.NEW_PARENT, newParentGroup }});
                }
            }

            ItemUpdated(model);
        }

        return model.Id;
    }

    /// <summary>
    /// An unknown id does nothing. DeleteTree calls DeleteItem with false for each group, and the
    /// store is saved once here after the whole subtree is gone.
    /// </summary>
    [ObjectInterface]
    public void Delete(object sender, uint id)
    {
        var dbModel = dat.GetItem(id);

        if (dbModel != null)
        {
            DeleteTree(sender, dbModel);
            dat.Save();
        }
    }

    /// <summary>
    /// Recursion runs on the children first, so descendants are removed before their parent. Every
    /// group, whatever its type, is also removed from auto-configs, and the delete event fires only
    /// when DeleteItem returned a record.
    /// </summary>
    private void DeleteTree(object sender, GroupModel model)
    {
        foreach (var child in dat.GetChildren(model.Id))
        {
            DeleteTree(sender, child);
        }

        switch (model.Type)
        {
            // A host group is the left side of its link stores. Its links to templates, template
            // groups, reports and report groups are removed and saved before its hosts are
            // detached.
            case ExplorerObjectTypes.HostGroup:
                hostGroupTemplateLinks.RemoveLeft(model, save: true);
                hostGroupTemplateGroupLinks.RemoveLeft(model, save: true);
                hostGroupReportLinks.RemoveLeft(model, save: true);
                hostGroupReportGroupLinks.RemoveLeft(model, save: true);
                DeleteChildren(sender, model, HostsObject.Instance.dat, HostsObject.Instance);
                break;

            // Template and report groups are the right side of their links. This removes links
            // from single hosts and from host groups that point at this group.
            case ExplorerObjectTypes.TemplateGroup:
                hostTemplateGroupLinks.RemoveRight(model, save: true);
                hostGroupTemplateGroupLinks.RemoveRight(model, save: true);
                DeleteChildren(sender, model, TemplatesObject.Instance.dat, TemplatesObject.Instance);
                break;

            case ExplorerObjectTypes.ReportGroup:
                hostReportGroupLinks.RemoveRight(model, save: true);
                hostGroupReportGroupLinks.RemoveRight(model, save: true);
                DeleteChildren(sender, model, ReportsObject.Instance.dat, ReportsObject.Instance);
                break;

            case ExplorerObjectTypes.FilterGroup:
                DeleteChildren(sender, model, FiltersObject.Instance.dat, FiltersObject.Instance);
                break;

            case ExplorerObjectTypes.ActionGroup:
                DeleteChildren(sender, model, ActionsObject.Instance.dat, ActionsObject.Instance);
                break;

            case ExplorerObjectTypes.ScheduleGroup:
                DeleteChildren(sender, model, SchedulesObject.Instance.dat, SchedulesObject.Instance);
                break;

            case ExplorerObjectTypes.AutoConfigGroup:
                DeleteChildren(sender, model, AutoConfigsObject.Instance.dat, AutoConfigsObject.Instance);
                break;

            case ExplorerObjectTypes.MonitorHierarchyGroup:
                // No references object is passed, so member hierarchies only lose the group id in
                // memory. They are neither deleted nor updated through an object.
                DeleteChildren<MonitorHierarchyModel>(sender, model, MonitorHierarchysObject.Instance.dat);
                break;
        }

        AutoConfigsObject.Instance.RemoveGroup(sender, model);

        var deleted = dat.DeleteItem(model.Id, false);

        if (deleted != null)
        {
            Log(sender, Level.SUCCESS, Resources.OBJECT_DELETED.AppendKvp(Resources.GROUP, deleted.Name));
            ItemDeleted(model);

            if (model.Type == ExplorerObjectTypes.MonitorHierarchyGroup)
            {
                MonitorHierarchysObject.Instance.DeleteGroup(sender, model);
            }
        }
    }

    /// <summary>
    /// An item assigned only to this group is deleted through referencesObject. Any other item
    /// loses this group's id and is updated only if that made it dirty. Example: deleting group 4
    /// deletes an item assigned to [4] and turns [4, 9] into [9]. With a null referencesObject,
    /// sole members are left untouched.
    /// </summary>
    private void DeleteChildren<T>(object sender, GroupModel groupModel, BaseIdDat<T> dat, IReferencesObject<T> referencesObject = null) where T : BaseGroupAssignmentModel
    {
        foreach (var child in dat.Items)
        {
            if ((child.GroupAssignmentsModel.Ids.Count == 1) && (child.GroupAssignmentsModel.Ids[0] == groupModel.Id))
            {
                if (referencesObject != null)
                {
                    referencesObject.Delete(sender, child.Id);
                }
            }
            else
            {
                child.GroupAssignmentsModel.RemoveId(groupModel.Id);

                if (child.IsDirty && (referencesObject != null))
                {
                    referencesObject.Update(sender, child);
                }
            }
        }
    }

    #region Event - ItemCreatedEvent
    public delegate void ItemCreatedEventDelegate(GroupModel model);

    [ObjectInterface]
    public event ItemCreatedEventDelegate ItemCreatedEvent;

    /// <summary>
    /// In-process handlers run first, then remote subscriptions keyed by the string name. That
    /// string must match the event's name.
    /// </summary>
    private void ItemCreated(GroupModel model)
    {
        ItemCreatedEvent?.Invoke(model);

        FireEventSubscriptions("ItemCreatedEvent", new object[] { model });
    }
    #endregion

    #region Event - ItemUpdatedEvent
    public delegate void ItemUpdatedEventDelegate(GroupModel model);

    [ObjectInterface]
    public event ItemUpdatedEventDelegate ItemUpdatedEvent;

    private void ItemUpdated(GroupModel model)
    {
        ItemUpdatedEvent?.Invoke(model);

        FireEventSubscriptions("ItemUpdatedEvent", new object[] { model });
    }
    #endregion

    #region Event - ItemDeletedEvent
    public delegate void ItemDeletedEventDelegate(GroupModel model);

    [ObjectInterface]
    public event ItemDeletedEventDelegate ItemDeletedEvent;

    private void ItemDeleted(GroupModel model)
    {
        ItemDeletedEvent?.Invoke(model);

        FireEventSubscriptions("ItemDeletedEvent", new object[] { model });
    }
    #endregion

    /// <summary>
    /// Each Read...Links method returns the AssignmentsModel of one link store as held in memory.
    /// </summary>
    [ObjectInterface]
    public AssignmentsModel ReadHostTemplateGroupLinks(object sender)
    {
        return hostTemplateGroupLinks.AssignmentsModel;
    }

    [ObjectInterface]
    public AssignmentsModel ReadHostGroupTemplateLinks(object sender)
    {
        return hostGroupTemplateLinks.AssignmentsModel;
    }

    [ObjectInterface]
    public AssignmentsModel ReadHostReportGroupLinks(object sender)
    {
        return hostReportGroupLinks.AssignmentsModel;
    }

    [ObjectInterface]
    public AssignmentsModel ReadHostGroupReportLinks(object sender)
    {
        return hostGroupReportLinks.AssignmentsModel;
    }

    [ObjectInterface]
    public AssignmentsModel ReadHostGroupTemplateGroupLinks(object sender)
    {
        return hostGroupTemplateGroupLinks.AssignmentsModel;
    }

    [ObjectInterface]
    public AssignmentsModel ReadHostGroupReportGroupLinks(object sender)
    {
        return hostGroupReportGroupLinks.AssignmentsModel;
    }

    /// <summary>
    /// A node with Id 0 is the root. Get(0) returns a blank model, so its type is taken from the
    /// node. The host side may only be a host group, and the target only a template or report
    /// group. Anything else throws NotImplementedException, and an unknown id throws
    /// KeyNotFoundException through Get.
    /// </summary>
    [ObjectInterface]
    public void AssignHostGroupToTargetGroup(object sender, NodeModel hostGroupNode, NodeModel targetGroupNode)
    {
        var hostGroupModel = Get(hostGroupNode.Id);

        if (hostGroupNode.Id == 0)
        {
            if (hostGroupNode.Type == NodeTypes.HostGroup)
            {
                hostGroupModel.Type = ExplorerObjectTypes.HostGroup;
            }
            else
            {
                throw new NotImplementedException();
            }
        }

        var targetGroupModel = Get(targetGroupNode.Id);

        if (targetGroupModel.Id == 0)
        {
            switch (targetGroupNode.Type)
            {
                case NodeTypes.TemplateGroup:
                    targetGroupModel.Type = ExplorerObjectTypes.TemplateGroup;
                    break;

                case NodeTypes.ReportGroup:
                    targetGroupModel.Type = ExplorerObjectTypes.ReportGroup;
                    break;

                default:
                    throw new NotImplementedException();
            }
        }

        switch (targetGroupNode.Type)
        {
            case NodeTypes.TemplateGroup:
                hostGroupTemplateGroupLinks.AddItem(hostGroupModel, targetGroupModel);
                Log(sender, Level.SUCCESS, $"{Resources.GROUP_ASSIGN_HOST_GROUP_TEMPLATE_GROUP}  {Resources.HOST_GROUP}: {hostGroupModel}  {Resources.TEMPLATE_GROUP}: {targetGroupModel}");

                // Subscribers are told about the new link before the per-host work, which can take
                // long for large groups.
                ChildItemCreated(hostGroupModel, targetGroupModel);

                var hostModels = HostsObject.Instance.dat.GetAssignedModels(hostGroupModel.Id);
                var templateModels = TemplatesObject.Instance.dat.GetAssignedModels(targetGroupModel.Id);

                // Each host in the host group is paired with each template in the template group.
                // Example: 2 hosts and 3 templates make 6 passes, so each template is rescheduled
                // twice.
                foreach (var hostModel in hostModels)
                {
                    foreach (var templateModel in templateModels)
                    {
                        HostsObject.Instance.Assigned(sender, hostModel, templateModel);
                        SchedulesObject.Instance.ReScheduleTemplate(DateTime.Now, templateModel);
                        HostsObject.Instance.AssignDependentTemplates(sender, hostModel, templateModel);
                    }
                }
                break;

            // Report groups only get the link and the event. No per-host work is done.
            case NodeTypes.ReportGroup:
                hostGroupReportGroupLinks.AddItem(hostGroupModel, targetGroupModel);
                Log(sender, Level.SUCCESS, $"{Resources.GROUP_ASSIGN_HOST_GROUP_REPORT_GROUP}  {Resources.HOST_GROUP}: {hostGroupModel}  {Resources.REPORT_GROUP}: {targetGroupModel}");

                ChildItemCreated(hostGroupModel, targetGroupModel);
                break;

            default:
                throw new NotImplementedException();
        }
    }

    #region Event - ChildItemCreatedEvent
    [ObjectInterface]
    public event GroupItemCreatedDelegate ChildItemCreatedEvent;

    /// <summary>
    /// Wraps both groups in NodeModel so that event handlers receive node shapes.
    /// </summary>
    public void ChildItemCreated(GroupModel hostGroup, GroupModel group)
    {
        ChildItemCreated(new NodeModel(hostGroup), new NodeModel(group));
    }

    private void ChildItemCreated(NodeModel hostGroupModel, NodeModel childGroupModel)
    {
        ChildItemCreatedEvent?.Invoke(hostGroupModel, childGroupModel);

        FireEventSubscriptions("ChildItemCreatedEvent", new object[] { hostGroupModel, childGroupModel });
    }
    #endregion

    /// <summary>
    /// Mirrors AssignHostGroupToTargetGroup, with the same root and type rules. It removes the link
    /// and raises ChildItemDeleted instead.
    /// </summary>
    [ObjectInterface]
    public void UnassignHostGroupFromTargetGroup(object sender, NodeModel hostGroupNode, NodeModel targetGroupNode)
    {
        var hostGroupModel = Get(hostGroupNode.Id);

        if (hostGroupNode.Id == 0)
        {
            if (hostGroupNode.Type == NodeTypes.HostGroup)
            {
                hostGroupModel.Type = ExplorerObjectTypes.HostGroup;
            }
            else
            {
                throw new NotImplementedException();
            }
        }

        var targetGroupModel = Get(targetGroupNode.Id);

        if (targetGroupModel.Id == 0)
        {
            switch (targetGroupNode.Type)
            {
                case NodeTypes.TemplateGroup:
                    targetGroupModel.Type = ExplorerObjectTypes.TemplateGroup;
                    break;

                case NodeTypes.ReportGroup:
                    targetGroupModel.Type = ExplorerObjectTypes.ReportGroup;
                    break;

                default:
                    throw new NotImplementedException();
            }
        }

        switch (targetGroupNode.Type)
        {
            case NodeTypes.TemplateGroup:
                hostGroupTemplateGroupLinks.RemoveItem(hostGroupModel, targetGroupModel);
                Log(sender, Level.SUCCESS, $"{Resources.GROUP_USASSIGN_HOST_GROUP_TEMPLATE_GROUP}  {Resources.HOST_GROUP}: {hostGroupModel}  {Resources.TEMPLATE_GROUP}: {targetGroupModel}");
                ChildItemDeleted(hostGroupModel, targetGroupModel);

                var hostModels = HostsObject.Instance.dat.GetAssignedModels(hostGroupModel.Id);
                var templateModels = TemplatesObject.Instance.dat.GetAssignedModels(targetGroupModel.Id);

                // Each assigned host is released from each template of the group through
                // HostsObject.Dispose. Nothing is rescheduled here.
                foreach (var hostModel in hostModels)
                {
                    foreach (var templateModel in templateModels)
                    {
                        HostsObject.Instance.Dispose(sender, hostModel, templateModel);
                    }
                }
                break;

            case NodeTypes.ReportGroup:
                hostGroupReportGroupLinks.RemoveItem(hostGroupModel, targetGroupModel);
                Log(sender, Level.SUCCESS, $"{Resources.GROUP_UNASSIGN_HOST_GROUP_REPORT_GROUP}  {Resources.HOST_GROUP}: {hostGroupModel}  {Resources.REPORT_GROUP}: {targetGroupModel}");
                ChildItemDeleted(hostGroupModel, targetGroupModel);
                break;

            default:
                throw new NotImplementedException();
        }
    }

    /// <summary>
    /// Get throws KeyNotFoundException for an unknown id. Group types other than host, template and
    /// report groups are ignored.
    /// </summary>
    [ObjectInterface]
    public void UnassignAll(object sender, uint groupId)
    {
        var groupModel = Get(groupId);

        switch (groupModel.Type)
        {
            case ExplorerObjectTypes.HostGroup:
                TemplatesObject.Instance.UnassignAllTemplatesFromHostGroup(sender, groupModel);
                ReportsObject.Instance.UnassignAllReportsFromHostGroup(sender, groupModel);
                break;

            case ExplorerObjectTypes.TemplateGroup:
                HostsObject.Instance.UnassignAllHostsFromTemplateGroup(sender, groupModel);
                break;

            case ExplorerObjectTypes.ReportGroup:
                HostsObject.Instance.UnassignAllHostsFromReportGroup(sender, groupModel);
                break;
        }
    }

    #region Event - ChildItemDeletedEvent
    [ObjectInterface]
    public event GroupItemDeletedDelegate ChildItemDeletedEvent;

    public void ChildItemDeleted(GroupModel hostGroup, GroupModel group)
    {
        ChildItemDeleted(new NodeModel(hostGroup), new NodeModel(group));
    }

    private void ChildItemDeleted(NodeModel hostGroupModel, NodeModel childGroupModel)
    {
        ChildItemDeletedEvent?.Invoke(hostGroupModel, childGroupModel);

        FireEventSubscriptions("ChildItemDeletedEvent", new object[] { hostGroupModel, childGroupModel });
    }
    #endregion

    /// <summary>
    /// Get-or-create for a group directly under the root. A repeat call with the same type and name
    /// returns the existing group instead of adding a duplicate.
    /// </summary>
    public GroupModel CreateGroupModel(object sender, ExplorerObjectTypes type, string name)
    {
        var groupModel = dat.GetItem(type, 0, name);

        if (groupModel == null)
        {
            groupModel = new GroupModel(type, name, 0);
            groupModel = Create(sender, groupModel);
        }

        return groupModel;
    }

    /// <summary>
    /// The lookup uses the parent's type and id, so a name is unique only among one parent's
    /// children of that type.
    /// </summary>
    public GroupModel CreateGroupModel(object sender, string name, GroupModel parent)
    {
        var groupModel = dat.GetItem(parent.Type, parent.Id, name);

        if (groupModel == null)
        {
            groupModel = new GroupModel(name, parent);
            groupModel = Create(sender, groupModel);
        }

        return groupModel;
    }
    #endregion
}
