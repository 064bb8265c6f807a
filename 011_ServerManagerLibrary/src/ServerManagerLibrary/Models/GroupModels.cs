using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace ServerManagerLibrary
{
    /// <summary>
    /// The kinds of node the explorer shows; a group's Type says what its members are. The other
    /// spellings (Actions, Host, Schedule, ...) are aliases of the group kinds.
    /// </summary>
    public enum ExplorerObjectTypes : byte
    {
        None = 0,
        Group = 1,
        HostGroup = 2,
        TemplateGroup = 3,
        ReportGroup = 4,
        FilterGroup = 5,
        ActionGroup = 6,
        ScheduleGroup = 7,
        AutoConfigGroup = 8,
        MonitorHierarchyGroup = 9,
        MonitorGroup = 10,
        LogRepositoryHostGroups = 11,
        Template = 12,
        Report = 13,
        DataProviderGroup = 14,
        DirectoryServiceGroup = 15,
        KeyValueGroup = 16,

        GROUP = Group,
        Host = HostGroup,
        HostGroups = HostGroup,
        Actions = ActionGroup,
        Schedule = ScheduleGroup,
        MonitorHierarchyGroups = MonitorHierarchyGroup,
        /// <summary>The filters object files its stock filters under it.</summary>
        GROUP_MONITOR = FilterGroup,
    }

    /// <summary>
    /// A list of ids of stored models (the groups an item is in, the actions a template fires, ...).
    /// Changing it marks it dirty.
    /// </summary>
    [Serializable]
    public class FkIdsModel : BaseModel
    {
        public List<uint> Ids { get; private set; } = new List<uint>();

        public FkIdsModel() { }
        public FkIdsModel(BinaryReader br) : base(br) { }
        public FkIdsModel(FkIdsModel model) { Ids.AddRange(model.Ids); }

        public int Count => Ids.Count;

        public bool ContainsId(uint id) => Ids.Contains(id);

        public bool AddId(uint id)
        {
            if (Ids.Contains(id))
                return false;
            Ids.Add(id);
            IsDirty = true;
            return true;
        }

        public bool RemoveId(uint id)
        {
            if (!Ids.Remove(id))
                return false;
            IsDirty = true;
            return true;
        }

        public void Clear()
        {
            if (Ids.Count == 0)
                return;
            Ids.Clear();
            IsDirty = true;
        }

        public override void SerializeIn(BinaryReader br)
        {
            base.SerializeIn(br);
            Ids = new List<uint>();
            var count = br.ReadInt32();
            for (var i = 0; i < count; i++)
                Ids.Add(br.ReadUInt32());
        }

        public override void SerializeOut(BinaryWriter bw)
        {
            base.SerializeOut(bw);
            bw.Write(Ids.Count);
            foreach (var id in Ids)
                bw.Write(id);
        }
    }

    /// <summary>The groups an item is in.</summary>
    [Serializable]
    public class GroupAssignmentsModel : FkIdsModel
    {
        public GroupAssignmentsModel() { }
        public GroupAssignmentsModel(BinaryReader br) : base(br) { }

        /// <summary>Moves the item from one group to another.</summary>
        public void MoveGroup(uint fromGroupId, uint toGroupId)
        {
            RemoveId(fromGroupId);
            AddId(toGroupId);
        }

        /// <summary>
        /// Puts the item in that group alone (out of the groups it was in); false when it was
        /// already there alone.
        /// </summary>
        public bool MoveGroup(uint toGroupId)
        {
            if (Ids.Count == 1 && Ids[0] == toGroupId)
                return false;
            Ids.Clear();
            AddId(toGroupId);
            IsDirty = true;
            return true;
        }
    }

    /// <summary>
    /// A stored, named item that sits in groups (host, template, report, filter, action, schedule,
    /// ...).
    /// </summary>
    [Serializable]
    public abstract class BaseGroupAssignmentModel : BasePkNameModel
    {
        private GroupAssignmentsModel groupAssignmentsModel = new GroupAssignmentsModel();

        public GroupAssignmentsModel GroupAssignmentsModel
        {
            get => groupAssignmentsModel;
            set => groupAssignmentsModel = value ?? new GroupAssignmentsModel();
        }

        /// <summary>Not stored yet: it has no id.</summary>
        public bool IsNew => Id == 0;

        /// <summary>Marked dirty also when its group list changed.</summary>
        public new bool IsDirty
        {
            get => base.IsDirty || GroupAssignmentsModel.IsDirty;
            set { base.IsDirty = value; GroupAssignmentsModel.IsDirty = value; }
        }

        protected BaseGroupAssignmentModel() { }
        protected BaseGroupAssignmentModel(BinaryReader br) : base(br) { }

        public override void SerializeIn(BinaryReader br)
        {
            base.SerializeIn(br);
            GroupAssignmentsModel = new GroupAssignmentsModel(br);
        }

        public override void SerializeOut(BinaryWriter bw)
        {
            base.SerializeOut(bw);
            GroupAssignmentsModel.SerializeOut(bw);
        }

        /// <summary>
        /// Whether the other item has the same settings: the two are compared as written out, with
        /// the id, the name and the groups left aside.
        /// </summary>
        public virtual bool IsEquivalent(BaseGroupAssignmentModel model)
        {
            if (model == null || model.GetType() != GetType())
                return false;
            return GetSettingsBytes(this).SequenceEqual(GetSettingsBytes(model));
        }

        private static byte[] GetSettingsBytes(BaseGroupAssignmentModel model)
        {
            var copy = model.Clone<BaseGroupAssignmentModel>();
            copy.Id = 0;
            copy.Name = string.Empty;
            copy.GroupAssignmentsModel = new GroupAssignmentsModel();
            return copy.ToBytes();
        }

        /// <summary>
        /// Refuses the deletion of this item because the given items still reference it.
        /// </summary>
        public void ThrowReferenceException(List<BasePkNameModel> referencingModels)
        {
            throw new Exception(Resources.ERROR_OBJECT_REFERENCED.AppendKvp(Resources.NAME, Name).AppendKvp(Resources.REFERENCED_BY, string.Join(", ", referencingModels.Select(m => m.Name))));
        }
    }

    /// <summary>
    /// A group in the explorer tree: its kind, its parent (0 at the top) and, for monitor hierarchy
    /// groups, whether the actions of its monitors are dropped.
    /// </summary>
    [Serializable]
    public class GroupModel : BasePkNameModel
    {
        public ExplorerObjectTypes Type { get; set; }
        public uint ParentId { get; set; }

        public GroupModel() { }
        public GroupModel(BinaryReader br) : base(br) { }

        public GroupModel(ExplorerObjectTypes type, string name, uint parentId = 0)
        {
            Type = type;
            Name = name;
            ParentId = parentId;
        }

        /// <summary>A child group of the parent, of the parent's kind.</summary>
        public GroupModel(string name, GroupModel parent) : this(parent.Type, name, parent.Id) { }

        /// <summary>A copy of the group (its id too), to change and store; isDirty marks it changed.</summary>
        public GroupModel(GroupModel model, bool isDirty) : this(model.Type, model.Name, model.ParentId)
        {
            Id = model.Id;
            IsDirty = isDirty;
        }

        public override void SerializeIn(BinaryReader br)
        {
            base.SerializeIn(br);
            Type = (ExplorerObjectTypes)br.ReadByte();
            ParentId = br.ReadUInt32();
        }

        public override void SerializeOut(BinaryWriter bw)
        {
            base.SerializeOut(bw);
            bw.Write((byte)Type);
            bw.Write(ParentId);
        }
    }

    /// <summary>The kinds of a node passed between the console and the service.</summary>
    public enum NodeTypes : byte
    {
        None = 0,
        HostGroup = 1,
        TemplateGroup = 2,
        ReportGroup = 3,
        Template = 4,
        TextLogMonitorFile = 5,
        Text = 6,

        TEXT = Text,
        TEXT_LOG_FILE = TextLogMonitorFile,
    }

    /// <summary>
    /// A node of the explorer tree: a group, a template under a host, or a file a text-log template
    /// watches (key: the template item, name: the file).
    /// </summary>
    [Serializable]
    public class NodeModel : BaseModel
    {
        public uint Id { get; set; }
        public NodeTypes Type { get; set; }
        public string Name { get; set; }
        public string Key { get; set; }
        /// <summary>A file node's file: the node's name.</summary>
        public string FileName { get => Name; set => Name = value; }
        /// <summary>The caption the tree shows (null: the name).</summary>
        public string Text { get; set; }
        /// <summary>The state of a file node's last result.</summary>
        public ResultState State { get; set; }

        public NodeModel() { }
        public NodeModel(BinaryReader br) : base(br) { }

        public NodeModel(GroupModel groupModel)
        {
            Id = groupModel.Id;
            Name = groupModel.Name;
            switch (groupModel.Type)
            {
                case ExplorerObjectTypes.HostGroup: Type = NodeTypes.HostGroup; break;
                case ExplorerObjectTypes.TemplateGroup: Type = NodeTypes.TemplateGroup; break;
                case ExplorerObjectTypes.ReportGroup: Type = NodeTypes.ReportGroup; break;
            }
        }

        public NodeModel(TemplateModel templateModel)
        {
            Id = templateModel.Id;
            Name = templateModel.Name;
            Type = NodeTypes.Template;
        }

        public NodeModel(TemplateModel templateModel, string key, string fileName)
        {
            Id = templateModel.Id;
            Type = NodeTypes.TextLogMonitorFile;
            Key = key;
            Name = fileName;
        }

        public override void SerializeIn(BinaryReader br)
        {
            base.SerializeIn(br);
            Id = br.ReadUInt32();
            Type = (NodeTypes)br.ReadByte();
            Name = br.ReadString();
            Key = br.ReadString();
            Text = br.ReadBoolean() ? br.ReadString() : null;
            State = (ResultState)br.ReadByte();
        }

        public override void SerializeOut(BinaryWriter bw)
        {
            base.SerializeOut(bw);
            bw.Write(Id);
            bw.Write((byte)Type);
            bw.WriteString(Name);
            bw.WriteString(Key);
            bw.Write(Text != null);
            if (Text != null)
                bw.Write(Text);
            bw.Write((byte)State);
        }

        public override string ToString() => Name;
    }

    /// <summary>
    /// The links of a link table: for each left id (a host or host group) the right ids it is linked
    /// to.
    /// </summary>
    [Serializable]
    public class AssignmentsModel : BaseModel
    {
        public Dictionary<uint, List<uint>> Links { get; private set; } = new Dictionary<uint, List<uint>>();

        public AssignmentsModel() { }
        public AssignmentsModel(BinaryReader br) : base(br) { }

        public override void SerializeIn(BinaryReader br)
        {
            base.SerializeIn(br);
            Links = new Dictionary<uint, List<uint>>();
            var count = br.ReadInt32();
            for (var i = 0; i < count; i++)
            {
                var key = br.ReadUInt32();
                var values = new List<uint>();
                var n = br.ReadInt32();
                for (var j = 0; j < n; j++)
                    values.Add(br.ReadUInt32());
                Links.Add(key, values);
            }
        }

        public override void SerializeOut(BinaryWriter bw)
        {
            base.SerializeOut(bw);
            bw.Write(Links.Count);
            foreach (var link in Links)
            {
                bw.Write(link.Key);
                bw.Write(link.Value.Count);
                foreach (var value in link.Value)
                    bw.Write(value);
            }
        }
    }

    /// <summary>
    /// What a host made by a server or an auto-configuration is given: its host groups, templates,
    /// template groups, reports and report groups; the hosts (names) left out; whether the host groups
    /// are set again on every run.
    /// </summary>
    [Serializable]
    public class HostAssignmentsModel : BaseModel
    {
        public FkIdsModel HostGroupsModel { get; set; } = new FkIdsModel();
        public FkIdsModel TemplatesModel { get; set; } = new FkIdsModel();
        public FkIdsModel TemplateGroupsModel { get; set; } = new FkIdsModel();
        public FkIdsModel ReportsModel { get; set; } = new FkIdsModel();
        public FkIdsModel ReportGroupsModel { get; set; } = new FkIdsModel();
        public List<string> Exclusions { get; set; } = new List<string>();
        public bool SynchronizeHostGroups { get; set; }

        public HostAssignmentsModel() { }
        public HostAssignmentsModel(BinaryReader br) : base(br) { }

        /// <summary>Takes the group out of the host, template and report groups; true when it was in one.</summary>
        public bool RemoveGroup(uint groupId)
        {
            var removed = HostGroupsModel.RemoveId(groupId);
            removed |= TemplateGroupsModel.RemoveId(groupId);
            removed |= ReportGroupsModel.RemoveId(groupId);
            return removed;
        }

        /// <summary>Whether the template or report is among the ones given.</summary>
        public bool References(BasePkNameModel model)
        {
            return (model is TemplateModel && TemplatesModel.ContainsId(model.Id)) || (model is ReportModel && ReportsModel.ContainsId(model.Id));
        }

        public void RemoveReferences(BasePkNameModel model)
        {
            if (model is TemplateModel)
                TemplatesModel.RemoveId(model.Id);
            else if (model is ReportModel)
                ReportsModel.RemoveId(model.Id);
        }

        public override void SerializeIn(BinaryReader br)
        {
            base.SerializeIn(br);
            HostGroupsModel = new FkIdsModel(br);
            TemplatesModel = new FkIdsModel(br);
            TemplateGroupsModel = new FkIdsModel(br);
            ReportsModel = new FkIdsModel(br);
            ReportGroupsModel = new FkIdsModel(br);
            Exclusions = new List<string>();
            var count = br.ReadInt32();
            for (var i = 0; i < count; i++)
                Exclusions.Add(br.ReadString());
            SynchronizeHostGroups = br.ReadBoolean();
        }

        public override void SerializeOut(BinaryWriter bw)
        {
            base.SerializeOut(bw);
            HostGroupsModel.SerializeOut(bw);
            TemplatesModel.SerializeOut(bw);
            TemplateGroupsModel.SerializeOut(bw);
            ReportsModel.SerializeOut(bw);
            ReportGroupsModel.SerializeOut(bw);
            bw.Write(Exclusions.Count);
            foreach (var exclusion in Exclusions)
                bw.WriteString(exclusion);
            bw.Write(SynchronizeHostGroups);
        }
    }
}
