/*
 * Keeps a stored list of monitor hierarchy entries, each pairing a host id with a template id and
 * listing the group ids it belongs to, plus a stored table of per-group hierarchy settings.
 * Initialize builds two in-memory indexes from these stores: entry key to entry, and group id to
 * the entries assigned to it. Assign, Unassign, Delete and the group methods then keep the indexes
 * in step under one lock. When a monitor triggers or recovers, the states of its group's monitors
 * are checked and a drop-next-recovery flag is pushed to monitors in child groups, down the group
 * tree. QueryFireTriggerActions decides from the parent group's monitor states whether a group's
 * trigger actions run, and every change is announced through three events and
 * FireEventSubscriptions.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using XPlatformServer;

using ServerManagerLibrary;
using XPlatformShared.Protocols;
using ServerManagerService;
using XPlatformShared;

public class MonitorHierarchysObject : ObjectImplementationBase, ServerManagerLibrary.IMonitorHierarchysObject
{
    #region Object Implementation
    private const string OBJECT_NAME = "Monitor Hierarchy Object";
    private const string OBJECT_DESC = "Implements monitor hierarchy CRUD.";
    /// <summary>
    /// Store of hierarchy entries; GetItem, SetItem, DeleteItem, Save and Items are its only uses
    /// here.
    /// </summary>
    public MonitorHierarchyDat dat;
    /// <summary>
    /// Store of per-group settings rows keyed by group id, holding the DropTriggerActions and
    /// DropRecoveryActions flags read below.
    /// </summary>
    public MonitorHierarchyGroupsDat groupsDat;
    /// <summary>
    /// Set by the constructor, so it refers to the most recently constructed object.
    /// </summary>
    public static MonitorHierarchysObject Instance;
    /// <summary>
    /// Guards both dictionaries; IsTriggered, IsRecovered and SetDropNextRecoveryActions read them
    /// without locking and are reached only from methods that already hold it.
    /// </summary>
    private object synchObject = new object();

    /// <summary>
    /// Keys are entry Keys; Get(MonitorModel) and the monitor callbacks look them up with a monitor
    /// model's HashCode, and Assign looks up with the Key of a new model built from the same host
    /// and template ids.
    /// </summary>
    private Dictionary<ulong, MonitorHierarchyModel> monitorHierarchyModels = new Dictionary<ulong, MonitorHierarchyModel>();
    /// <summary>
    /// The lists hold the same objects as the dictionary above, and Assign checks by key before
    /// appending, so one key appears at most once per list through that path.
    /// </summary>
    private Dictionary<uint, List<MonitorHierarchyModel>> monitorHierarchyAssignments =
        new Dictionary<uint, List<MonitorHierarchyModel>>();

    /// <summary>
    /// Only creates the stores and sets Instance; both indexes stay empty until Initialize runs.
    /// </summary>
    public MonitorHierarchysObject()
        : base("0A6315DAEE064393AD13A122E255F4CE", OBJECT_NAME, OBJECT_DESC)
    {
        Instance = this;
        dat = new MonitorHierarchyDat();
        groupsDat = new MonitorHierarchyGroupsDat();
    }

    /// <summary>
    /// Calls the base first, then builds the indexes: an empty list for each stored group row, then
    /// each entry indexed by key, keeping the first one on a duplicate key, and appended to the
    /// list of each group it names.
    /// </summary>
    public override void Initialize(Logger logger)
    {
        base.Initialize(logger);

        try
        {
            lock (synchObject)
            {
                foreach (MonitorHierarchyGroupModel m in groupsDat.Items)
                {
                    // Dictionary.Add throws on a repeated group id; the catch below would then log
                    // it and leave the indexes partly built.
                    monitorHierarchyAssignments.Add(m.Id, new List<MonitorHierarchyModel>());
                }

                foreach (MonitorHierarchyModel m in dat.Items)
                {
                    if (!monitorHierarchyModels.ContainsKey(m.Key))
                    {
                        monitorHierarchyModels.Add(m.Key, m);
                    }

                    foreach (uint groupId in m.GroupAssignmentsModel.Ids)
                    {
                        // Group ids that have no stored settings row have no list, so such
                        // assignments are left out of the group index.
                        if (monitorHierarchyAssignments.ContainsKey(groupId))
                        {
                            monitorHierarchyAssignments[groupId].Add(m);
                        }
                    }
                }
            }
        }
        catch (Exception ex)
        {
            Log(ex);
        }
    }
    #endregion       

    #region Object Interface
    /// <summary>
    /// On a missing id, an error is logged and either KeyNotFoundException is thrown or null is
    /// returned, depending on throwException.
    /// </summary>
    public MonitorHierarchyModel Get(uint id, bool throwException = true)
    {
        MonitorHierarchyModel model = dat.GetItem(id);

        if (model == null)
        {
            Log(Level.Error, Resources.ERROR_OBJECT_NOT_FOUND, Resources.ID, id);

            if (throwException)
            {
                throw new KeyNotFoundException();
            }
        }

        return model;
    }

    [ObjectInterface]
    public MonitorHierarchyModel[] Read(object sender)
    {
        // Returns the store's items directly, without taking the lock.
        return dat.Items;
    }

    [ObjectInterface]
    public uint Update(object sender, MonitorHierarchyModel model)
    {
        // Group ids are diffed against the stored copy: ones only in the stored entry are dropped
        // from the group index, then every id in the update is assigned. Example: stored {1,2},
        // update {2,3}: group 1 is unassigned, then groups 2 and 3 go through Assign, where 2 is
        // already listed and is not appended again.
        MonitorHierarchyModel originalModel = dat.GetItem(model.Id);

        //remove assignments not in update
        List<uint> removedGroups = null;
        foreach (uint id in originalModel.GroupAssignmentsModel.Ids)
        {
            if (!model.GroupAssignmentsModel.ContainsId(id))
            {
                if (removedGroups == null)
                {
                    removedGroups = new List<uint>();
                }
                removedGroups.Add(id);
            }
        }

        if (removedGroups != null)
        {
            foreach (uint id in removedGroups)
            {
                // The private overload only edits the group's list; the entry's own id set comes
                // from the incoming model.
                Unassign(model.Key, id);
            }
        }

        foreach (uint id in model.GroupAssignmentsModel.Ids)
        {
            // Ids unknown to GroupsObject are skipped here but stay in the model's id list when it
            // is stored below.
            GroupModel groupModel = GroupsObject.Instance.Get(id, false);
            if (groupModel != null)
            {
                Assign(model, groupModel);
            }
        }

        // Assign already stored the model once per group; this final store also covers an update
        // with no groups.
        dat.SetItem(model);

        ItemUpdated(model);

        Log(sender, Level.Info, Resources.OBJECT_UPDATED.AppendKvp(Resources.MONITORY_HIERARCHY, model.Id));
        return model.Id;
    }

    [ObjectInterface]
    public void Delete(object sender, uint id)
    {
        // The whole deletion runs under the lock, so the store, the key index and every group list
        // change together.
        lock (synchObject)
        {
            MonitorHierarchyModel monitorHierarchyModel = dat.GetItem(id);

            if (monitorHierarchyModel != null)
            {
                dat.DeleteItem(monitorHierarchyModel.Id);

                ItemDeleted(monitorHierarchyModel.Id);

                Log(sender, Level.Info, Resources.OBJECT_DELETED.AppendKvp(Resources.MONITORY_HIERARCHY, monitorHierarchyModel.Id));

                // Entries are removed from group lists by Key comparison, not by reference.
                if (monitorHierarchyModels.ContainsKey(monitorHierarchyModel.Key))
                {
                    monitorHierarchyModels.Remove(monitorHierarchyModel.Key);

                    foreach (uint groupId in monitorHierarchyModel.GroupAssignmentsModel.Ids)
                    {
                        if (monitorHierarchyAssignments.ContainsKey(groupId))
                        {
                            List<MonitorHierarchyModel> assignments = monitorHierarchyAssignments[groupId];
                            foreach (MonitorHierarchyModel m in assignments)
                            {
                                if (m.Key == monitorHierarchyModel.Key)
                                {
                                    assignments.Remove(m);
                                    // Leaving the loop right after Remove is required, since
                                    // enumerating a List after it changes throws
                                    // InvalidOperationException.
                                    break;
                                }
                            }
                        }
                    }
                }
            }
        }
    }
    /// <summary>
    /// Deletes every monitor of the hierarchy (Tools > Configuration > Clear clears each object of the explorer); the
    /// groups are the groups object's.
    /// </summary>
    [ObjectInterface]
    public void Clear(object sender)
    {
        foreach (MonitorHierarchyModel model in dat.Items)
        {
            // Each entry goes through Delete, so index cleanup, ItemDeleted and a log line happen
            // once per entry.
            Delete(sender, model.Id);
        }
    }

    [ObjectInterface]
    public void Assign(object sender, uint hostId, uint templateId, uint groupId)
    {
        //validates parameters
        HostModel hostModel = HostsObject.Instance.Get(hostId, true);
        TemplateModel templateModel = TemplatesObject.Instance.Get(templateId, true);
        GroupModel groupModel = GroupsObject.Instance.Get(groupId, true);
      
        MonitorHierarchyModel monitorHierarchyModel = new MonitorHierarchyModel(hostModel.Id, templateModel.Id);
        // An entry already indexed for this host and template is reused, so assigning it to
        // another group adds to its id set instead of creating a second entry.
        if (monitorHierarchyModels.ContainsKey(monitorHierarchyModel.Key))
        {
            monitorHierarchyModel = monitorHierarchyModels[monitorHierarchyModel.Key];
        }

        Assign(monitorHierarchyModel, groupModel);

        // Raised even when an existing entry was reused.
        ItemCreated(monitorHierarchyModel);
    }

    [ObjectInterface]
    public void Unassign(object sender, ulong key, uint groupId)
    {
        // Captured under the lock so that ItemDeleted can be raised after it is released.
        uint? id = null; 
        lock (synchObject)
        {
            if (monitorHierarchyModels.ContainsKey(key))
            {
                MonitorHierarchyModel monitorHierarchyModel = monitorHierarchyModels[key];
                // Dropping the last group id deletes the entry from the index and the store;
                // otherwise the store is saved with the shorter id set. Example: ids {4,7},
                // unassign 7 leaves {4}, so only Save runs.
                monitorHierarchyModel.GroupAssignmentsModel.RemoveId(groupId);
                id = monitorHierarchyModel.Id;
                if (monitorHierarchyModel.GroupAssignmentsModel.Ids.Count == 0)
                {
                    monitorHierarchyModels.Remove(key);
                    dat.DeleteItem(monitorHierarchyModel.Id);
                }
                else
                {
                    dat.Save();
                }
            }
        }

        // Runs even when the key was not indexed, so a list member left without an entry is still
        // removed from the group's list.
        Unassign(key, groupId);

        if (id.HasValue)
        {
            // Raised whenever the key was found, including when the entry still has other groups.
            ItemDeleted(id.Value);
        }
    }

    /// <summary>
    /// Creates the group's settings row and list on first use, adds the group id to the entry,
    /// stores the entry, then indexes it by key and appends it to the group's list if not already
    /// there.
    /// </summary>
    private void Assign(MonitorHierarchyModel model, GroupModel groupModel)
    {
        lock (synchObject)
        {
            MonitorHierarchyGroupModel monitorHierachyGroupModel = groupsDat.GetItem(groupModel.Id);
            if (monitorHierachyGroupModel == null)
            {
                monitorHierachyGroupModel = new MonitorHierarchyGroupModel(groupModel);
                groupsDat.SetItem(monitorHierachyGroupModel);
                monitorHierarchyAssignments.Add(groupModel.Id, new List<MonitorHierarchyModel>());
            }

            model.GroupAssignmentsModel.AddId(groupModel.Id);
            dat.SetItem(model);

            if (!monitorHierarchyModels.ContainsKey(model.Key))
            {
                monitorHierarchyModels.Add(model.Key, model);
            }

            if (monitorHierarchyAssignments.ContainsKey(groupModel.Id))
            {
                List<MonitorHierarchyModel> assignments = monitorHierarchyAssignments[groupModel.Id];
                if (!Contains(assignments, model.Key))
                {
                    monitorHierarchyAssignments[groupModel.Id].Add(model);
                }
            }
        }
    }

    /// <summary>
    /// Touches only the group's list; the entry's id set and both stores are left as they are.
    /// </summary>
    private void Unassign(ulong key, uint groupId)
    {
        lock (synchObject)
        {
            if (monitorHierarchyAssignments.ContainsKey(groupId))
            {
                List<MonitorHierarchyModel> assignments = monitorHierarchyAssignments[groupId];
                foreach (MonitorHierarchyModel m in assignments)
                {
                    if (m.Key == key)
                    {
                        assignments.Remove(m);
                        // Returning at once avoids enumerating the list after it has changed.
                        return;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Linear scan by Key, the same match Delete and Unassign use.
    /// </summary>
    private bool Contains(List<MonitorHierarchyModel> list, ulong key)
    {
        foreach (MonitorHierarchyModel m in list)
        {
            if (m.Key == key)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Stores a settings row built from the group and makes sure a list exists; an existing list is
    /// kept, so its assignments survive.
    /// </summary>
    public GroupModel CreateGroup(GroupModel model)
    {
        lock (synchObject)
        {
            MonitorHierarchyGroupModel monitorHierarchyGroup = new MonitorHierarchyGroupModel(model);
            groupsDat.SetItem(monitorHierarchyGroup);
            if (!monitorHierarchyAssignments.ContainsKey(model.Id))
            {
                monitorHierarchyAssignments.Add(model.Id, new List<MonitorHierarchyModel>());
            }
            return model;
        }
    }

    /// <summary>
    /// Removes the settings row, then runs every assigned entry through the public Unassign, so
    /// entries left with no group are deleted and ItemDeleted fires for each; the group's now empty
    /// list stays in the dictionary.
    /// </summary>
    public void DeleteGroup(object sender, GroupModel model)
    {
        lock (synchObject)
        {
            groupsDat.DeleteItem(model.Id);

            if (monitorHierarchyAssignments.ContainsKey(model.Id))
            {
                // A copy is iterated because Unassign removes entries from this same list. Unassign
                // re-enters the lock, which is allowed because C# locks are reentrant on the same
                // thread.
                foreach (MonitorHierarchyModel m in monitorHierarchyAssignments[model.Id].ToArray())
                {
                    Unassign(sender, m.Key, model.Id);
                }
            }
        }
    }

    [ObjectInterface]
    public MonitorHierarchyGroupModel ReadGroup(object sender, uint groupId)
    {
        // Throws when the group is unknown; otherwise a missing settings row is created with
        // defaults from the group and stored, along with an empty list.
        GroupModel groupModel = GroupsObject.Instance.Get(groupId, true);
        MonitorHierarchyGroupModel monitorHierachyGroupModel = groupsDat.GetItem(groupModel.Id);
        if (monitorHierachyGroupModel == null)
        {
            monitorHierachyGroupModel = new MonitorHierarchyGroupModel(groupModel);
            groupsDat.SetItem(monitorHierachyGroupModel);
            lock (synchObject)
            {
                if (!monitorHierarchyAssignments.ContainsKey(groupModel.Id))
                {
                    monitorHierarchyAssignments.Add(groupModel.Id, new List<MonitorHierarchyModel>());
                }
            }
        }

        return monitorHierachyGroupModel;
    }

    [ObjectInterface]
    public void SetGroup(object sender, GroupModel groupModel, MonitorHierarchyGroupModel monitorHierachyGroupModel)
    {
        lock (synchObject)
        {
            // The id returned by GroupsObject.Update is written into the settings model before it
            // is stored, so the row is keyed by the id that Update returns.
            uint groupId = GroupsObject.Instance.Update(sender, groupModel);
            monitorHierachyGroupModel.Id = groupId;
            groupsDat.SetItem(monitorHierachyGroupModel);

            Log(sender, Level.Info, Resources.OBJECT_UPDATED.AppendKvp(Resources.MONITORY_HIERARCHY, groupModel.Name));
        }        
    }

    /// <summary>
    /// Returns null for a monitor that is not in the hierarchy.
    /// </summary>
    public MonitorHierarchyModel Get(MonitorModel monitorModel)
    {
        lock (synchObject)
        {
            if (monitorHierarchyModels.ContainsKey(monitorModel.HashCode))
            {
                return monitorHierarchyModels[monitorModel.HashCode];
            }
        }

        return null;
    }

    public MonitorHierarchyGroupModel Get(uint groupId)
    {
        // May return null when the group has no settings row.
        return groupsDat.GetItem(groupId);
    }

    /// <summary>
    /// Returns a copy so callers can enumerate it while the list changes; returns null when the
    /// group has no list, and an empty array when it has an empty one.
    /// </summary>
    public MonitorHierarchyModel[] GetAssignments(MonitorHierarchyGroupModel groupModel)
    {
        lock (synchObject)
        {
            if (monitorHierarchyAssignments.ContainsKey(groupModel.Id))
            {
                return monitorHierarchyAssignments[groupModel.Id].ToArray();
            }
        }

        return null;
    }

    /// <summary>
    /// Parent is found through the group's ParentId in GroupsObject; null when the group is unknown
    /// there or the parent has no settings row.
    /// </summary>
    public MonitorHierarchyGroupModel GetParent(MonitorHierarchyGroupModel monitorHierarchyGroupModel)
    {
        GroupModel group = GroupsObject.Instance.Get(monitorHierarchyGroupModel.Id, false);
        if (group != null)
        {
            return groupsDat.GetItem(group.ParentId);
        }
        return null;
    }

    #endregion
    #region ModelsReferenceObject
    [ObjectInterface]
    public event ItemCreatedEventDelegate ItemCreatedEvent;
    /// <summary>
    /// Invokes local handlers first, then FireEventSubscriptions with the event's name as a string
    /// and the argument array; the two other raisers below follow the same order.
    /// </summary>
    private void ItemCreated(MonitorHierarchyModel model)
    {
        if (ItemCreatedEvent != null)
        {
            ItemCreatedEvent(model);
        }
        FireEventSubscriptions("ItemCreatedEvent", new object[] { model }, null, false);
    }

    [ObjectInterface]
    public event ItemUpdatedEventDelegate ItemUpdatedEvent;
    private void ItemUpdated(MonitorHierarchyModel model)
    {
        if (ItemUpdatedEvent != null)
        {
            ItemUpdatedEvent(model);
        }
        FireEventSubscriptions("ItemUpdatedEvent", new object[] { model }, null, false);
    }

    [ObjectInterface]
    public event ItemDeletedEventDelegate ItemDeletedEvent;
    private void ItemDeleted(uint id)
    {
        if (ItemDeletedEvent != null)
        {
            ItemDeletedEvent(id);
        }
        FireEventSubscriptions("ItemDeletedEvent", new object[] { id }, null, false);
    }
    #endregion
    /// <summary>
    /// Signatures of the three events above; deletion passes only the entry id.
    /// </summary>
    public delegate void ItemCreatedEventDelegate(MonitorHierarchyModel model);
    public  delegate void ItemUpdatedEventDelegate(MonitorHierarchyModel model);
    public delegate void ItemDeletedEventDelegate(uint id);

    /// <summary>
    /// Returns null rather than an empty list when no entry uses the template.
    /// </summary>
    public List<BasePkNameModel> GetReferencingModels(TemplateModel t)
    {
        List<BasePkNameModel> referencingModels = null;
        foreach (MonitorHierarchyModel model in dat.Items)
        {
            if (model.TemplateId == t.Id)
            {
                if (referencingModels == null)
                {
                    referencingModels = new List<BasePkNameModel>();
                }
                referencingModels.Add(model);
            }
        }

        return referencingModels;
    }

    /// <summary>
    /// Deletes every entry that uses the template, passing this object as the sender.
    /// </summary>
    public void RemoveReferences(TemplateModel t)
    {
        foreach (MonitorHierarchyModel model in dat.Items)
        {
            if (model.TemplateId == t.Id)
            {
                Delete(this, model.Id);
            }
        }
    }

    public void RemoveReferences(uint id)
    {
        // Not Implemented
    }

    /// <summary>
    /// Deletes every entry on the host, passing this object as the sender.
    /// </summary>
    public void RemoveReferencingModels(HostModel m)
    {
        foreach (MonitorHierarchyModel model in dat.Items)
        {
            if (model.HostId == m.Id)
            {
                Delete(this, model.Id);
            }
        }
    }

    /// <summary>
    /// A lazy iterator: lookups run only as the caller enumerates, and entries whose host or
    /// template is missing or disabled yield nothing, while a null state from MonitorsObject is
    /// still yielded, which is why every caller checks for null.
    /// </summary>
    public IEnumerable<BaseMonitorStateDat> GetStates(MonitorHierarchyModel[] monitorHierarchyModels)
    {         
        foreach (MonitorHierarchyModel model in monitorHierarchyModels)
        {
            HostModel hostModel = HostsObject.Instance.Get(model.HostId, false);
            if (hostModel == null || !hostModel.Enabled)
            {
                continue;
            }

            TemplateModel templateModel = TemplatesObject.Instance.Get(model.TemplateId, false);
            if (templateModel == null || !templateModel.Enabled)
            {
                continue;
            }

            yield return MonitorsObject.Instance.GetState(hostModel, templateModel);
        }
    }

    /// <summary>
    /// Returns true, meaning actions fire, when the group has no settings row, no parent row, or a
    /// parent with no assignments; otherwise the parent's monitor states decide.
    /// </summary>
    public bool QueryFireTriggerActions(uint groupId)
    {
        MonitorHierarchyGroupModel groupModel = Get(groupId);
        if (groupModel == null)
        {
            return true;
        }

        MonitorHierarchyGroupModel parentGroupModel = GetParent(groupModel);
        if (parentGroupModel == null)
        {
            return true;
        }

        MonitorHierarchyModel[] models = GetAssignments(parentGroupModel);

        if (models == null || models.Count() == 0)
        {
            return true;
        }

        // Counts only non-null states. Without DropTriggerActions on the parent, any state at or
        // above Triggered gives false; with it, any state below Triggered gives true. Example with
        // it on: [Triggered, Ok] returns true at Ok, while [Triggered, Triggered] reaches the
        // final check and returns false.
        bool hasInstance = false;
        foreach (BaseMonitorStateDat monitorStateDat in GetStates(models))
        {
            if (monitorStateDat == null)
            {
                continue;
            }
            hasInstance = true;
            if (!parentGroupModel.DropTriggerActions)
            {
                if (monitorStateDat.MonitorState >= ResultState.Triggered)
                {
                    return false;
                }
            }
            else
            {
                if (monitorStateDat.MonitorState < ResultState.Triggered)
                {
                    return true;
                }
            }
        }

        // Reached only when no early return happened: either every counted parent monitor was
        // triggered under DropTriggerActions, or none was triggered without it. The first case
        // must return false; the second case returns true.
        if (hasInstance && parentGroupModel.DropTriggerActions)
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Monitors not in the hierarchy return at once; otherwise every settings-backed group of the
    /// entry is tested, and where the group counts as triggered, child-group monitors are flagged.
    /// </summary>
    public void MonitorTriggered(BaseMonitor m)
    {
        lock (synchObject)
        {
            if (!monitorHierarchyModels.ContainsKey(m.Model.HashCode))
            {
                return;
            }

            MonitorHierarchyModel monitorHierarchyModel = monitorHierarchyModels[m.Model.HashCode];

            foreach (uint groupId in monitorHierarchyModel.GroupAssignmentsModel.Ids)
            {
                MonitorHierarchyGroupModel groupModel = groupsDat.GetItem(groupId);
                if (groupModel != null)
                {
                    if (IsTriggered(groupModel))
                    {
                        SetDropNextRecoveryActions(groupModel, true);
                    }
                }
            }
        }
    }

    /// <summary>
    /// A group with no list or an empty list is never triggered. Without DropTriggerActions, one
    /// non-null state exactly equal to Triggered is enough; with it, any state below Triggered
    /// gives false, and true needs at least one non-null state. Example with it on: [Triggered,
    /// null, Triggered] gives true, while [null] gives false.
    /// </summary>
    private bool IsTriggered(MonitorHierarchyGroupModel groupModel)
    {
        if (monitorHierarchyAssignments.ContainsKey(groupModel.Id))
        {
            MonitorHierarchyModel[] models = monitorHierarchyAssignments[groupModel.Id].ToArray();

            if (models == null || models.Length == 0)
            {
                return false;
            }

            bool hasInstance = false;
            foreach (BaseMonitorStateDat monitorStateDat in GetStates(models))
            {
                if (monitorStateDat == null)
                {
                    continue;
                }
                hasInstance = true;
                if (groupModel.DropTriggerActions)
                {
                    if (monitorStateDat.MonitorState < ResultState.Triggered)
                    {
                        return false;
                    }
                }
                else
                {
                    if (monitorStateDat.MonitorState == ResultState.Triggered)
                    {
                        return true;
                    }
                }
            }

            if (groupModel.DropTriggerActions)
            {
                if (!hasInstance)
                {
                    return false;
                }

                return true;
            }
            else
            {
                return false;
            }
        }

        return false;
    }

    /// <summary>
    /// Mirror of MonitorTriggered: where a group of the entry counts as recovered, the flag is
    /// cleared on child-group monitors.
    /// </summary>
    public void MonitorRecovered(BaseMonitor m)
    {
        lock (synchObject)
        {
            if (!monitorHierarchyModels.ContainsKey(m.Model.HashCode))
            {
                return;
            }

            MonitorHierarchyModel monitorHierarchyModel = monitorHierarchyModels[m.Model.HashCode];

            foreach (uint groupId in monitorHierarchyModel.GroupAssignmentsModel.Ids)
            {
                MonitorHierarchyGroupModel groupModel = groupsDat.GetItem(groupId);
                if (groupModel != null)
                {
                    if (IsRecovered(groupModel))
                    {
                        SetDropNextRecoveryActions(groupModel, false);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Unlike IsTriggered, a group with no list counts as recovered, though an empty list does not.
    /// Without DropRecoveryActions, one non-null state other than Triggered is enough; with it, any
    /// Triggered state gives false, and true needs at least one non-null state.
    /// </summary>
    private bool IsRecovered(MonitorHierarchyGroupModel groupModel)
    {
        if (monitorHierarchyAssignments.ContainsKey(groupModel.Id))
        {
            MonitorHierarchyModel[] models = monitorHierarchyAssignments[groupModel.Id].ToArray();

            if (models == null || models.Length == 0)
            {
                return false;
            }

            bool instanceFound = false;
            foreach (BaseMonitorStateDat monitorStateDat in GetStates(models))
            {
                if (monitorStateDat == null)
                {
                    continue;
                }
                instanceFound = true;
                if (groupModel.DropRecoveryActions)
                {
                    if (monitorStateDat.MonitorState == ResultState.Triggered)
                    {
                        return false;
                    }
                }
                else
                {
                    if (monitorStateDat.MonitorState != ResultState.Triggered)
                    {
                        return true;
                    }
                }
            }

            if (groupModel.DropRecoveryActions)
            {
                if (!instanceFound)
                {
                    return false;
                }

                return true;
            }

            return false;
        }

        return true;
    }

    /// <summary>
    /// Scans every settings row for groups whose ParentId is the given group, and for each enabled
    /// monitor with a state in those groups applies the flag, then recurses into the child with the
    /// same value, so the subtree below is reached one level at a time.
    /// </summary>
    private void SetDropNextRecoveryActions(MonitorHierarchyGroupModel parentGroupModel, bool dropNextRecoveryAction)
    {
        foreach (MonitorHierarchyGroupModel monitorHierarchyGroupModel in groupsDat.Items)
        {
            GroupModel group = GroupsObject.Instance.Get(monitorHierarchyGroupModel.Id, false);

            if (group != null && group.ParentId == parentGroupModel.Id)
            {
                if (monitorHierarchyAssignments.ContainsKey(group.Id))
                {
                    List<MonitorHierarchyModel> models = monitorHierarchyAssignments[group.Id];
                    // A child group with no assigned entries is not descended into, so groups
                    // below it are not reached through it.
                    if (models != null && models.Count != 0)
                    {
                        foreach (MonitorHierarchyModel model in models)
                        {
                            HostModel hostModel = HostsObject.Instance.Get(model.HostId, false);
                            if (hostModel == null || !hostModel.Enabled)
                            {
                                continue;
                            }

                            TemplateModel templateModel = TemplatesObject.Instance.Get(model.TemplateId, false);
                            if (templateModel == null || !templateModel.Enabled)
                            {
                                continue;
                            }

                            BaseMonitorStateDat monitorStateDat = MonitorsObject.Instance.GetState(hostModel, templateModel);
                            if (monitorStateDat == null)
                            {
                                continue;
                            }

                            if (!dropNextRecoveryAction) //Setting not dropping
                            {
                                // Clearing with DropRecoveryActions on the parent needs both the
                                // parent to count as recovered and this monitor not to be
                                // Triggered; without it, only a state below Triggered is needed.
                                if (parentGroupModel.DropRecoveryActions)
                                {
                                    if (IsRecovered(parentGroupModel))
                                    {
                                        if (monitorStateDat.MonitorState != ResultState.Triggered)
                                        {
                                            //Setting not drop because last checked instance was not triggered
                                            monitorStateDat.SetDropNextRecoveryAction(false);
                                        }

                                    }
                                }
                                else
                                {
                                    //Setting not dropping because drop recovery actions is false
                                    if (monitorStateDat.MonitorState < ResultState.Triggered)
                                    {
                                        monitorStateDat.SetDropNextRecoveryAction(false);
                                    }
                                }
                            }
                            else
                            {
                                // Setting with DropTriggerActions on the parent needs the parent
                                // to count as triggered; without it, every visited monitor is
                                // flagged.
                                if (parentGroupModel.DropTriggerActions)
                                {
                                    if (IsTriggered(parentGroupModel))
                                    {
                                        // setting to drop because all instances are triggered and droptriggeractions is true
                                        monitorStateDat.SetDropNextRecoveryAction(true);
                                    }
                                }
                                else
                                {
                                    //Setting to drop because droptriggeractions is false
                                    monitorStateDat.SetDropNextRecoveryAction(true);
                                }
                            }
                        }

                        // The child's settings row becomes the parent for the next level.
                        MonitorHierarchyGroupModel childGroupModel = groupsDat.GetItem(group.Id);
                        if (childGroupModel != null)
                        {
                            SetDropNextRecoveryActions(childGroupModel, dropNextRecoveryAction);
                        }
                    }
                }
            }
        }
    }
}
