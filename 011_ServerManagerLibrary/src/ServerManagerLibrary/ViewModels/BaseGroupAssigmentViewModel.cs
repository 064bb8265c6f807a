using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace ServerManagerLibrary
{
    /// <summary>
    /// An object node of the explorer (host, template, report, ...): a model the service stores, in
    /// the group it sits under. A double click opens its document.
    /// </summary>
    public abstract class BaseGroupAssigmentViewModel<M> : TreeNodeViewModel, IObjectViewModel where M : BaseGroupAssignmentModel
    {
        private M model;

        protected BaseGroupAssigmentViewModel(TreeNodeViewModel parent, M model, bool lazyLoadChildren) : base(parent)
        {
            this.model = model;
            LazyLoadChildren = lazyLoadChildren;
        }

        /// <summary>Whether the node's children are read when it is first expanded.</summary>
        public bool LazyLoadChildren { get; }

        public M Model
        {
            get => model;
            set
            {
                model = value;
                NotifyPropertyChanged();
                NotifyPropertyChanged(nameof(Name));
            }
        }

        public override string Name
        {
            get => Model.Name;
            set
            {
                Model.Name = value;
                NotifyPropertyChanged();
            }
        }

        public override uint Id => Model.Id;

        public override bool IsLastNode => true;

        public bool IsDirty => Model.IsDirty;

        /// <summary>
        /// Stores the object through the service object of its root: a new one (no id yet) is
        /// created and takes the id the service gives it, an existing one is updated. Reload reads
        /// the explorer again.
        /// </summary>
        public async Task Save(bool reload)
        {
            var objectId = ((IObjectViewModels)Root).ObjectId;
            if (Model.IsNew)
                Model = (M)await MainViewModel.Instance.InvokeAsync(objectId, "Create", Model);
            else
                await MainViewModel.Instance.InvokeAsync(objectId, "Update", Model);
            Model.IsDirty = false;
            if (reload)
                await MainViewModel.Instance.LoadExplorerAsync();
        }

        /// <summary>The object's commands: its properties (a document, or a dialog for the kinds edited in one) and delete (the service's Delete).</summary>
        public override IEnumerable<MenuItemViewModel> MenuItemVMs
        {
            get
            {
                yield return new MenuItemViewModel(Resources.PROPERTIES, () => Run(s => Commands.DisplayObjectModelProperties(s)));
                yield return new MenuItemViewModel(Resources.DELETE, () => MainViewModel.Instance.DeletePrompt(this));
            }
        }
    }

    public class HostViewModel : BaseGroupAssigmentViewModel<HostModel>
    {
        public HostViewModel(TreeNodeViewModel parent, HostModel model, bool lazyLoadChildren) : base(parent, model, lazyLoadChildren) { }

        /// <summary>Set when the node stands for a monitor: this host under one template.</summary>
        public TemplateModel Template { get; set; }

        public bool IsMonitor => Template != null;
    }

    /// <summary>
    /// A template node. Its commands enable and disable the template through the service's templates
    /// object (Enable, by name, with an ExecutionEnabledModel), as the command line does.
    /// </summary>
    public class TemplateViewModel : BaseGroupAssigmentViewModel<TemplateModel>
    {
        public TemplateViewModel(TreeNodeViewModel parent, TemplateModel model, bool lazyLoadChildren) : base(parent, model, lazyLoadChildren) { }

        /// <summary>Set when the node stands for a monitor: this template on one host.</summary>
        public HostModel Host { get; set; }

        public bool IsMonitor => Host != null;

        public bool Enabled => Model.ExecutionEnabledModel.Enabled;

        public override IEnumerable<MenuItemViewModel> MenuItemVMs
        {
            get
            {
                yield return Enabled
                    ? new MenuItemViewModel(Resources.DISABLE, () => MainViewModel.Instance.EnableTemplate(this, false))
                    : new MenuItemViewModel(Resources.ENABLE, () => MainViewModel.Instance.EnableTemplate(this, true));
                foreach (var item in base.MenuItemVMs)
                    yield return item;
            }
        }
    }

    public class ReportViewModel : BaseGroupAssigmentViewModel<ReportModel>
    {
        public ReportViewModel(TreeNodeViewModel parent, ReportModel model, bool lazyLoadChildren) : base(parent, model, lazyLoadChildren) { }

        public override IEnumerable<MenuItemViewModel> MenuItemVMs
        {
            get
            {
                yield return new MenuItemViewModel(Resources.RUN, () => MainViewModel.Instance.ExecuteReport(this));
                foreach (var item in base.MenuItemVMs)
                    yield return item;
            }
        }
    }

    public class FilterViewModel : BaseGroupAssigmentViewModel<FilterModel>
    {
        public FilterViewModel(TreeNodeViewModel parent, FilterModel model, bool lazyLoadChildren) : base(parent, model, lazyLoadChildren) { }
    }

    public class ActionViewModel : BaseGroupAssigmentViewModel<ActionModel>
    {
        public ActionViewModel(TreeNodeViewModel parent, ActionModel model, bool lazyLoadChildren) : base(parent, model, lazyLoadChildren) { }
    }

    public class ScheduleViewModel : BaseGroupAssigmentViewModel<ScheduleModel>
    {
        public ScheduleViewModel(TreeNodeViewModel parent, ScheduleModel model, bool lazyLoadChildren) : base(parent, model, lazyLoadChildren) { }
    }

    /// <summary>A data provider node: its children are the logs it holds, read when it is first expanded.</summary>
    public class DataProviderViewModel : BaseGroupAssigmentViewModel<DataProviderModel>
    {
        /// <summary>The kinds of the log repository's indexes, in the order GetLogIndex returns them.</summary>
        private static readonly LogTypes[] INDEX_LOG_TYPES = { LogTypes.EventLog, LogTypes.Syslog, LogTypes.TextLog, LogTypes.GraphAuditLog, LogTypes.SnmpTrap, LogTypes.Monitor };

        private bool logsLoaded;

        public DataProviderViewModel(TreeNodeViewModel parent, DataProviderModel model, bool lazyLoadChildren) : base(parent, model, lazyLoadChildren)
        {
            PropertyChanged += (s, e) =>
            {
                if (e.PropertyName == nameof(IsExpanded) && IsExpanded && LazyLoadChildren && !logsLoaded)
                    LoadLogsAsync().FireAndForget();
            };
        }

        /// <summary>Reads the logs the data provider holds (the log repository's GetLogIndex) and shows a node for each.</summary>
        public async Task LoadLogsAsync()
        {
            logsLoaded = true;
            var indexes = (LogIndexModel[])await MainViewModel.Instance.InvokeAsync(MainViewModel.LOG_REPOSITORY_OBJECT_ID, "GetLogIndex", Id);
            Children.Clear();
            for (var i = 0; i < indexes.Length && i < INDEX_LOG_TYPES.Length; i++)
            {
                foreach (var host in indexes[i].Index.OrderBy(h => h.Key))
                    foreach (var log in host.Value)
                        Children.Add(new LogRepositoryLogViewModel(this, new LogRepositoryLogModel(Id, INDEX_LOG_TYPES[i], host.Key, log)));
                foreach (var host in indexes[i].Hosts.OrderBy(h => h))
                    Children.Add(new LogRepositoryLogViewModel(this, new LogRepositoryLogModel(Id, INDEX_LOG_TYPES[i], host, indexes[i].Log)));
            }
        }
    }

    public class DirectoryServiceViewModel : BaseGroupAssigmentViewModel<DirectoryServiceModel>
    {
        public DirectoryServiceViewModel(TreeNodeViewModel parent, DirectoryServiceModel model, bool lazyLoadChildren) : base(parent, model, lazyLoadChildren) { }

        /// <summary>The LDAP path the service connects to.</summary>
        public string ConnectionString => Model.Path;
    }

    public class KeyValueTreeViewModel : BaseGroupAssigmentViewModel<KeyValueModel>
    {
        public KeyValueTreeViewModel(TreeNodeViewModel parent, KeyValueModel model, bool lazyLoadChildren) : base(parent, model, lazyLoadChildren) { }
    }

    public class AutoConfigViewModel : BaseGroupAssigmentViewModel<AutoConfigModel>
    {
        public AutoConfigViewModel(TreeNodeViewModel parent, AutoConfigModel model, bool lazyLoadChildren) : base(parent, model, lazyLoadChildren) { }
    }
}
