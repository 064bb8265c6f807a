/*
 * Builds one explorer root per kind of object as a tree: groups of the root's kind are nested
 * under the root by ParentId, and each object is placed under every shown group it is assigned to.
 * LoadAsync reads the objects from the service object named by ObjectId, keeps only the groups
 * whose Type matches GroupType, and passes both to Build. Build replaces Models and all children
 * in one pass, so GetObjectModel sees the same objects the tree shows. Each subclass only supplies
 * the root's name, service object id, group type, and the node factories for its object and group
 * view models.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace ServerManagerLibrary
{
    /// <summary>The roots of the explorer: each holds the objects of one of the service's objects.</summary>
    public interface IObjectViewModels
    {
        /// <summary>The id of the service object whose items the root shows (hosts, templates, ...).</summary>
        string ObjectId { get; }

        /// <summary>Reads the items and the groups of the root's kind and builds the branch again.</summary>
        Task LoadAsync(GroupModel[] groups);
    }

    /// <summary>
    /// A root of the explorer (Hosts, Templates, ...): the groups of its kind, nested by ParentId,
    /// and each object under every group it is assigned to, or under the root when it is in none.
    /// OM is the model, OVM the object node, GVM the group node.
    /// </summary>
    public abstract class BaseGroupAssigmentsViewModel<OM, OVM, GVM> : TreeNodeViewModel, IObjectViewModels
        where OM : BaseGroupAssignmentModel
        where OVM : BaseGroupAssigmentViewModel<OM>
        where GVM : GroupViewModel
    {
        private string name;

        /// <summary>
        /// The root has no parent node, hence base(null); its name, object id and group type are
        /// fixed per subclass.
        /// </summary>
        protected BaseGroupAssigmentsViewModel(string name, string objectId, ExplorerObjectTypes groupType) : base(null)
        {
            this.name = name;
            ObjectId = objectId;
            GroupType = groupType;
        }

        public string ObjectId { get; }

        public ExplorerObjectTypes GroupType { get; }

        /// <summary>
        /// Unlike ObjectId and GroupType, the displayed name can be replaced after construction.
        /// </summary>
        public override string Name
        {
            get => name;
            set => name = value;
        }

        /// <summary>
        /// The root's id is 0, the same value AddGroups uses as the ParentId of top-level groups.
        /// </summary>
        public override uint Id => 0;

        /// <summary>New object and new group, under this root.</summary>
        public override IEnumerable<MenuItemViewModel> MenuItemVMs => new[]
        {
            new MenuItemViewModel(Resources.NEW, () => Run(Commands.NewObject)),
            new MenuItemViewModel(Resources.NEW_GROUP, () => Run(Commands.NewGroup))
        };

        /// <summary>
        /// Called once per placement, so an object assigned to two shown groups gets two separate
        /// nodes, each with its own parent.
        /// </summary>
        protected abstract OVM CreateObjectViewModel(TreeNodeViewModel parent, OM model);

        protected abstract GVM CreateGroupViewModel(TreeNodeViewModel parent, GroupModel model);

        /// <summary>
        /// The groups array holds groups of every kind, and each root takes only its own, so one
        /// read of all groups can feed every root.
        /// </summary>
        public async Task LoadAsync(GroupModel[] groups)
        {
            // The service's "Read" result is cast to this root's model array; a null result
            // becomes an empty array, so Build still clears the branch and shows only the groups.
            var models = (OM[])await MainViewModel.Instance.InvokeAsync(ObjectId, "Read") ?? new OM[0];
            Build(groups.Where(g => g.Type == GroupType).ToArray(), models);
        }

        /// <summary>The objects the branch was last built from.</summary>
        public OM[] Models { get; private set; } = new OM[0];

        /// <summary>The object with the id; null when there is none.</summary>
        public OM GetObjectModel(uint id) => Models.FirstOrDefault(m => m.Id == id);

        /// <summary>The object with the name (case ignored); null when there is none.</summary>
        public OM GetObjectModel(string name) => Models.FirstOrDefault(m => string.Equals(m.Name, name, StringComparison.OrdinalIgnoreCase));

        /// <summary>Builds the branch from the groups of this kind and the objects.</summary>
        public void Build(GroupModel[] groups, OM[] models)
        {
            // Models is set before the tree is rebuilt, so the lookups by id and by name match the
            // nodes about to be created.
            Models = models;
            // Every old node is discarded; nodes are never reused between builds.
            Children.Clear();
            var groupVMs = new Dictionary<uint, GVM>();
            // Groups are attached depth first from the root (parent id 0); groupVMs ends up
            // holding only the groups that could be reached from the root.
            AddGroups(this, 0, groups, groupVMs);
            // Objects are added in name order; within a group they follow that group's subgroups,
            // which AddGroups has already added.
            foreach (var model in models.OrderBy(m => m.Name))
            {
                // Assignments to groups that were never attached are dropped. Example: groups 1
                // (parent 0), 2 (parent 1) and 3 (parent 9, absent); an object assigned to {2, 3}
                // appears only under group 2, and one assigned to {3} falls through to the root.
                var groupIds = model.GroupAssignmentsModel.Ids.Where(groupVMs.ContainsKey).ToList();
                // Objects with no shown group go directly under the root, so no object disappears
                // from the tree.
                if (groupIds.Count == 0)
                {
                    Children.Add(CreateObjectViewModel(this, model));
                }
                foreach (var groupId in groupIds)
                {
                    groupVMs[groupId].Children.Add(CreateObjectViewModel(groupVMs[groupId], model));
                }
            }
            // The root is opened after each build, so its groups and ungrouped objects are visible
            // at once.
            IsExpanded = true;
        }

        /// <summary>
        /// Recursion descends one level per call; the groupVMs check skips a group id seen earlier,
        /// so a repeated id is attached only once.
        /// </summary>
        private void AddGroups(TreeNodeViewModel parent, uint parentId, GroupModel[] groups, Dictionary<uint, GVM> groupVMs)
        {
            // Siblings are sorted by name. A group whose ParentId names no reachable group is
            // never matched here and stays out of the tree, along with its descendants.
            foreach (var group in groups.Where(g => g.ParentId == parentId && !groupVMs.ContainsKey(g.Id)).OrderBy(g => g.Name))
            {
                var groupVM = CreateGroupViewModel(parent, group);
                groupVMs[group.Id] = groupVM;
                parent.Children.Add(groupVM);
                // The child's own id becomes the parent id for the next level, so a group with id
                // 4 collects the groups whose ParentId is 4.
                AddGroups(groupVM, group.Id, groups, groupVMs);
            }
        }
    }

    /// <summary>
    /// Each concrete root pairs a group type with its model and node types; its OBJECT_ID is the
    /// service object LoadAsync reads from.
    /// </summary>
    public class HostsViewModel : BaseGroupAssigmentsViewModel<HostModel, HostViewModel, HostGroupViewModel>
    {
        public const string OBJECT_ID = "5B0E60D6C1A94B0C9B1B3F8E2A7D4C11";

        public HostsViewModel() : base(Resources.HOSTS, OBJECT_ID, ExplorerObjectTypes.HostGroup) { }

        /// <summary>
        /// The third argument to the object node is true for most roots; templates and reports pass
        /// false.
        /// </summary>
        protected override HostViewModel CreateObjectViewModel(TreeNodeViewModel parent, HostModel model) => new HostViewModel(parent, model, true);

        protected override HostGroupViewModel CreateGroupViewModel(TreeNodeViewModel parent, GroupModel model) => new HostGroupViewModel(parent, model);
    }

    /// <summary>
    /// Same shape as the hosts root, with templates and template groups.
    /// </summary>
    public class TemplatesViewModel : BaseGroupAssigmentsViewModel<TemplateModel, TemplateViewModel, TemplateGroupViewModel>
    {
        public const string OBJECT_ID = "1F42B579F1ED4B59B91A56D975086957";

        public TemplatesViewModel() : base(Resources.TEMPLATES, OBJECT_ID, ExplorerObjectTypes.TemplateGroup) { }

        /// <summary>
        /// Passes false as the third argument, as the reports root does.
        /// </summary>
        protected override TemplateViewModel CreateObjectViewModel(TreeNodeViewModel parent, TemplateModel model) => new TemplateViewModel(parent, model, false);

        protected override TemplateGroupViewModel CreateGroupViewModel(TreeNodeViewModel parent, GroupModel model) => new TemplateGroupViewModel(parent, model);
    }

    /// <summary>
    /// Reports read from their own service object and keep only ReportGroup groups.
    /// </summary>
    public class ReportsViewModel : BaseGroupAssigmentsViewModel<ReportModel, ReportViewModel, ReportGroupViewModel>
    {
        public const string OBJECT_ID = "8D2F3A41E0C64E7A9F5B12C7D8E9A302";

        public ReportsViewModel() : base(Resources.REPORTS, OBJECT_ID, ExplorerObjectTypes.ReportGroup) { }

        protected override ReportViewModel CreateObjectViewModel(TreeNodeViewModel parent, ReportModel model) => new ReportViewModel(parent, model, false);

        protected override ReportGroupViewModel CreateGroupViewModel(TreeNodeViewModel parent, GroupModel model) => new ReportGroupViewModel(parent, model);
    }

    /// <summary>
    /// Filters are built like the other roots, from FilterGroup groups.
    /// </summary>
    public class FiltersViewModel : BaseGroupAssigmentsViewModel<FilterModel, FilterViewModel, FilterGroupViewModel>
    {
        public const string OBJECT_ID = "830F946ACE34415780100A5DE63D2F4D";

        public FiltersViewModel() : base(Resources.FILTERS, OBJECT_ID, ExplorerObjectTypes.FilterGroup) { }

        protected override FilterViewModel CreateObjectViewModel(TreeNodeViewModel parent, FilterModel model) => new FilterViewModel(parent, model, true);

        protected override FilterGroupViewModel CreateGroupViewModel(TreeNodeViewModel parent, GroupModel model) => new FilterGroupViewModel(parent, model);
    }

    /// <summary>
    /// Actions are built from ActionGroup groups.
    /// </summary>
    public class ActionsViewModel : BaseGroupAssigmentsViewModel<ActionModel, ActionViewModel, ActionGroupViewModel>
    {
        public const string OBJECT_ID = "5EA4F3EEFB7C47CFB807AB65FBF65149";

        public ActionsViewModel() : base(Resources.ACTIONS, OBJECT_ID, ExplorerObjectTypes.ActionGroup) { }

        protected override ActionViewModel CreateObjectViewModel(TreeNodeViewModel parent, ActionModel model) => new ActionViewModel(parent, model, true);

        protected override ActionGroupViewModel CreateGroupViewModel(TreeNodeViewModel parent, GroupModel model) => new ActionGroupViewModel(parent, model);
    }

    /// <summary>
    /// Schedules are built from ScheduleGroup groups.
    /// </summary>
    public class SchedulesViewModel : BaseGroupAssigmentsViewModel<ScheduleModel, ScheduleViewModel, ScheduleGroupViewModel>
    {
        public const string OBJECT_ID = "E7372729096D4D80A2BDAB93E1C830EE";

        public SchedulesViewModel() : base(Resources.SCHEDULES, OBJECT_ID, ExplorerObjectTypes.ScheduleGroup) { }

        protected override ScheduleViewModel CreateObjectViewModel(TreeNodeViewModel parent, ScheduleModel model) => new ScheduleViewModel(parent, model, true);

        protected override ScheduleGroupViewModel CreateGroupViewModel(TreeNodeViewModel parent, GroupModel model) => new ScheduleGroupViewModel(parent, model);
    }

    /// <summary>
    /// Data providers are built from DataProviderGroup groups.
    /// </summary>
    public class DataProvidersViewModel : BaseGroupAssigmentsViewModel<DataProviderModel, DataProviderViewModel, DataProviderGroupViewModel>
    {
        public const string OBJECT_ID = "C76BED8F7B7A4011AC6029E12B32A9B9";

        public DataProvidersViewModel() : base(Resources.DATA_PROVIDERS, OBJECT_ID, ExplorerObjectTypes.DataProviderGroup) { }

        protected override DataProviderViewModel CreateObjectViewModel(TreeNodeViewModel parent, DataProviderModel model) => new DataProviderViewModel(parent, model, true);

        protected override DataProviderGroupViewModel CreateGroupViewModel(TreeNodeViewModel parent, GroupModel model) => new DataProviderGroupViewModel(parent, model);
    }

    /// <summary>
    /// Directory services are built from DirectoryServiceGroup groups.
    /// </summary>
    public class DirectoryServicesViewModel : BaseGroupAssigmentsViewModel<DirectoryServiceModel, DirectoryServiceViewModel, DirectoryServiceGroupViewModel>
    {
        public const string OBJECT_ID = "1C1CC243E8314AF8BE8EA2040E00A043";

        public DirectoryServicesViewModel() : base(Resources.DIRECTORY_SERVICES, OBJECT_ID, ExplorerObjectTypes.DirectoryServiceGroup) { }

        protected override DirectoryServiceViewModel CreateObjectViewModel(TreeNodeViewModel parent, DirectoryServiceModel model) => new DirectoryServiceViewModel(parent, model, true);

        protected override DirectoryServiceGroupViewModel CreateGroupViewModel(TreeNodeViewModel parent, GroupModel model) => new DirectoryServiceGroupViewModel(parent, model);
    }

    /// <summary>
    /// Its object node type is KeyValueTreeViewModel, which the node factory below creates.
    /// </summary>
    public class KeyValuesViewModel : BaseGroupAssigmentsViewModel<KeyValueModel, KeyValueTreeViewModel, KeyValueGroupViewModel>
    {
        public const string OBJECT_ID = "6B454FA02A464463B0E4DEC84B711547";

        public KeyValuesViewModel() : base(Resources.KEY_VALUES, OBJECT_ID, ExplorerObjectTypes.KeyValueGroup) { }

        protected override KeyValueTreeViewModel CreateObjectViewModel(TreeNodeViewModel parent, KeyValueModel model) => new KeyValueTreeViewModel(parent, model, true);

        protected override KeyValueGroupViewModel CreateGroupViewModel(TreeNodeViewModel parent, GroupModel model) => new KeyValueGroupViewModel(parent, model);
    }

    /// <summary>
    /// Auto configs are built from AutoConfigGroup groups; the third argument is true, as for most
    /// roots.
    /// </summary>
    public class AutoConfigsViewModel : BaseGroupAssigmentsViewModel<AutoConfigModel, AutoConfigViewModel, AutoConfigGroupViewModel>
    {
        public const string OBJECT_ID = "9E4A1B7C3D5F4A2B8C6D0E1F2A3B4C53";

        public AutoConfigsViewModel() : base(Resources.AUTO_CONFIGS, OBJECT_ID, ExplorerObjectTypes.AutoConfigGroup) { }

        protected override AutoConfigViewModel CreateObjectViewModel(TreeNodeViewModel parent, AutoConfigModel model) => new AutoConfigViewModel(parent, model, true);

        protected override AutoConfigGroupViewModel CreateGroupViewModel(TreeNodeViewModel parent, GroupModel model) => new AutoConfigGroupViewModel(parent, model);
    }
}
