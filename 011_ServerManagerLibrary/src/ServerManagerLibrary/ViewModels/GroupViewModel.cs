/*
 * Explorer group nodes: GroupViewModel wraps a GroupModel and shows its name and id in the tree,
 * and each subclass fixes the ExplorerObjectTypes value of the groups it creates. A subclass built
 * with only a parent gets a fresh model from NewModel whose Id is 0 until the service stores it.
 * The expected order is BeginRename, then an edit of Name, then CancelRename; for an unstored
 * group that last call either removes the node or sends the model through
 * MainViewModel.UpdateModel.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace ServerManagerLibrary
{
    /// <summary>
    /// A group node of the explorer: a GroupModel of the service's groups object, holding its child
    /// groups and the objects assigned to it. A new group (made with only a parent) is stored when
    /// its rename ends.
    /// </summary>
    public class GroupViewModel : TreeNodeViewModel
    {
        /// <summary>
        /// The model is kept by reference, so Name edits change it at once; nothing reaches the
        /// service until EndRenameAsync runs.
        /// </summary>
        public GroupViewModel(TreeNodeViewModel parent, GroupModel model) : base(parent)
        {
            Model = model;
        }

        /// <summary>
        /// Settable, so the node can be pointed at another GroupModel; Name and Id read from
        /// whichever one it holds now.
        /// </summary>
        public GroupModel Model { get; set; }

        public override string Name
        {
            get => Model.Name;
            set
            {
                // Writes only to the model and notifies the tree; this setter sends nothing to the
                // service.
                Model.Name = value;
                NotifyPropertyChanged();
            }
        }

        /// <summary>
        /// Is 0 for a group made by NewModel and not yet stored; CancelRename tests exactly that.
        /// </summary>
        public override uint Id => Model.Id;

        /// <summary>New object and new group, in this group.</summary>
        public override IEnumerable<MenuItemViewModel> MenuItemVMs => new[]
        {
            new MenuItemViewModel(Resources.NEW, () => Run(Commands.NewObject)),
            new MenuItemViewModel(Resources.NEW_GROUP, () => Run(Commands.NewGroup))
        };

        public void BeginRename(object sender)
        {
            // Only turns rename mode on; CancelRename finishes the edit.
            IsInRenameMode = true;
        }

        /// <summary>
        /// Ends rename mode; a group that was never stored is stored now under its parent (the
        /// service gives it its id), or dropped when it has no name.
        /// </summary>
        public void CancelRename()
        {
            IsInRenameMode = false;
            // Rename mode ends for every group, but only a group with Id 0 is stored or dropped.
            // EndRenameAsync is not awaited, so CancelRename returns before the service answers.
            if (Model.Id == 0)
                EndRenameAsync().FireAndForget();
        }

        private async Task EndRenameAsync()
        {
            // A blank or whitespace name, for example after the user clears NEW_GROUP, means the
            // new group is discarded instead of stored.
            if (string.IsNullOrWhiteSpace(Model.Name))
            {
                // A group with no parent is not removed from any list.
                Parent?.Children.Remove(this);
                return;
            }
            // The parent's id is read again now, overwriting the id NewModel set, and is 0 when
            // there is no parent.
            Model.ParentId = Parent?.Id ?? 0;
            await MainViewModel.Instance.UpdateModel(Model);
        }

        /// <summary>
        /// The NEW_GROUP name keeps a new group non-blank, so it is stored unless the user clears
        /// the name.
        /// </summary>
        protected static GroupModel NewModel(ExplorerObjectTypes type, TreeNodeViewModel parent)
        {
            return new GroupModel(type, Resources.NEW_GROUP, parent?.Id ?? 0);
        }
    }

    /// <summary>
    /// Each subclass pairs a parent-only constructor, which makes a new unsaved group of its type,
    /// with one that wraps an existing GroupModel.
    /// </summary>
    public class HostGroupViewModel : GroupViewModel
    {
        public HostGroupViewModel(TreeNodeViewModel parent) : base(parent, NewModel(ExplorerObjectTypes.HostGroup, parent)) { }
        public HostGroupViewModel(TreeNodeViewModel parent, GroupModel model) : base(parent, model) { }
    }

    public class TemplateGroupViewModel : GroupViewModel
    {
        public TemplateGroupViewModel(TreeNodeViewModel parent) : base(parent, NewModel(ExplorerObjectTypes.TemplateGroup, parent)) { }
        public TemplateGroupViewModel(TreeNodeViewModel parent, GroupModel model) : base(parent, model) { }
    }

    public class ReportGroupViewModel : GroupViewModel
    {
        public ReportGroupViewModel(TreeNodeViewModel parent) : base(parent, NewModel(ExplorerObjectTypes.ReportGroup, parent)) { }
        public ReportGroupViewModel(TreeNodeViewModel parent, GroupModel model) : base(parent, model) { }
    }

    public class FilterGroupViewModel : GroupViewModel
    {
        public FilterGroupViewModel(TreeNodeViewModel parent) : base(parent, NewModel(ExplorerObjectTypes.FilterGroup, parent)) { }
        public FilterGroupViewModel(TreeNodeViewModel parent, GroupModel model) : base(parent, model) { }
    }

    public class ActionGroupViewModel : GroupViewModel
    {
        public ActionGroupViewModel(TreeNodeViewModel parent) : base(parent, NewModel(ExplorerObjectTypes.ActionGroup, parent)) { }
        public ActionGroupViewModel(TreeNodeViewModel parent, GroupModel model) : base(parent, model) { }
    }

    public class ScheduleGroupViewModel : GroupViewModel
    {
        public ScheduleGroupViewModel(TreeNodeViewModel parent) : base(parent, NewModel(ExplorerObjectTypes.ScheduleGroup, parent)) { }
        public ScheduleGroupViewModel(TreeNodeViewModel parent, GroupModel model) : base(parent, model) { }
    }

    public class AutoConfigGroupViewModel : GroupViewModel
    {
        public AutoConfigGroupViewModel(TreeNodeViewModel parent) : base(parent, NewModel(ExplorerObjectTypes.AutoConfigGroup, parent)) { }
        public AutoConfigGroupViewModel(TreeNodeViewModel parent, GroupModel model) : base(parent, model) { }
    }

    public class MonitorHierarchyGroupViewModel : GroupViewModel
    {
        public MonitorHierarchyGroupViewModel(TreeNodeViewModel parent) : base(parent, NewModel(ExplorerObjectTypes.MonitorHierarchyGroup, parent)) { }
        public MonitorHierarchyGroupViewModel(TreeNodeViewModel parent, GroupModel model) : base(parent, model) { }
    }

    public class DataProviderGroupViewModel : GroupViewModel
    {
        public DataProviderGroupViewModel(TreeNodeViewModel parent) : base(parent, NewModel(ExplorerObjectTypes.DataProviderGroup, parent)) { }
        public DataProviderGroupViewModel(TreeNodeViewModel parent, GroupModel model) : base(parent, model) { }
    }

    public class DirectoryServiceGroupViewModel : GroupViewModel
    {
        public DirectoryServiceGroupViewModel(TreeNodeViewModel parent) : base(parent, NewModel(ExplorerObjectTypes.DirectoryServiceGroup, parent)) { }
        public DirectoryServiceGroupViewModel(TreeNodeViewModel parent, GroupModel model) : base(parent, model) { }
    }

    public class KeyValueGroupViewModel : GroupViewModel
    {
        public KeyValueGroupViewModel(TreeNodeViewModel parent) : base(parent, NewModel(ExplorerObjectTypes.KeyValueGroup, parent)) { }
        public KeyValueGroupViewModel(TreeNodeViewModel parent, GroupModel model) : base(parent, model) { }
    }
}
