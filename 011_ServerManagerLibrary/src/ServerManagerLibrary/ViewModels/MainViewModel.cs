using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Security;
using System.Threading.Tasks;
using XPlatform.Client;
using XPlatformShared;
using XPlatformShared.Protocols;
using XPlatformShared.Protocols.KeepAlive;
using XPlatformShared.Protocols.WinAuth;

namespace ServerManagerLibrary
{
    /// <summary>
    /// The console's session with one service: signs in (Connect), reaches the service's objects
    /// through the remote object access protocol, fills the explorer from them and runs the
    /// explorer's commands against them. One instance per console (Instance).
    /// </summary>
    public partial class MainViewModel : BaseViewModel
    {
        /// <summary>The service's groups object: the explorer's groups of every kind.</summary>
        public const string GROUPS_OBJECT_ID = "3A8C2CA2F4DE49F2B0EBDB9557C939CA";

        public static MainViewModel Instance { get; private set; }

        private BaseClient client;
        private RemoteObjectAccessProtocolClient roap;
        private Dictionary<string, ObjectInterfaceDefinition> objects = new Dictionary<string, ObjectInterfaceDefinition>();

        private MainViewModel(string[] args, Logger logger)
        {
            Args = args ?? new string[0];
            Logger = logger;
        }

        public static MainViewModel CreateInstance(string[] args, Logger logger)
        {
            Instance = new MainViewModel(args, logger);
            return Instance;
        }

        /// <summary>The console's command line.</summary>
        public string[] Args { get; }

        public Logger Logger { get; }

        /// <summary>The server signed in to.</summary>
        public IpcServerModel IpcServerModel { get; private set; }

        public string IpcHost => IpcServerModel?.Host;

        public string IpcHostName => string.IsNullOrEmpty(IpcServerModel?.Name) ? IpcHost : IpcServerModel.Name;

        public bool IsConnected => roap != null;

        public ObservableCollection<ToolItemViewModel> ToolViewModels { get; } = new ObservableCollection<ToolItemViewModel>();

        public ObservableCollection<DocumentViewModel> DocumentVMs { get; } = new ObservableCollection<DocumentViewModel>();

        public ExplorerViewModel ExplorerViewModel { get; private set; }

        public HostsViewModel HostVMs { get; } = new HostsViewModel();

        public TemplatesViewModel TemplateVMs { get; } = new TemplatesViewModel();

        public ReportsViewModel ReportVMs { get; } = new ReportsViewModel();

        public FiltersViewModel FilterVMs { get; } = new FiltersViewModel();

        public ActionsViewModel ActionVMs { get; } = new ActionsViewModel();

        public SchedulesViewModel ScheduleVMs { get; } = new SchedulesViewModel();

        public DataProvidersViewModel DataProviderVMs { get; } = new DataProvidersViewModel();

        public DirectoryServicesViewModel DirectoryServiceVMs { get; } = new DirectoryServicesViewModel();

        public KeyValuesViewModel KeyValueVMs { get; } = new KeyValuesViewModel();

        public AutoConfigsViewModel AutoConfigVMs { get; } = new AutoConfigsViewModel();

        public MonitorHierarchysViewModel MonitorHierarchyVMs { get; } = new MonitorHierarchysViewModel();

        private IEnumerable<IObjectViewModels> Roots => new IObjectViewModels[] { HostVMs, TemplateVMs, ReportVMs, FilterVMs, ActionVMs, ScheduleVMs, KeyValueVMs, DataProviderVMs, DirectoryServiceVMs, AutoConfigVMs, MonitorHierarchyVMs };

        #region Connection

        /// <summary>
        /// Signs in to the service of the server (Windows sign-in with its user, password and
        /// domain), starts keep-alive and object access, reads the objects the user may reach, and
        /// fills the explorer. A refused sign-in throws a SecurityException with ERROR_ACCESS_DENIED.
        /// </summary>
        public async Task Connect(IpcServerModel model)
        {
            await CloseAsync();
            await Task.Run(() =>
            {
                BaseClient newClient = null;
                try
                {
                    var protocols = new Dictionary<ushort, ProtocolConfiguration>
                    {
                        { 1, new ProtocolConfiguration(1, typeof(KeepAliveProtocol)) },
                        { 2, new ProtocolConfiguration(2, typeof(WinAuthProtocolClient)) },
                        { 16, new ProtocolConfiguration(16, typeof(RemoteObjectAccessProtocolClient)) }
                    };
                    newClient = new Client(model.InternalModel, protocols, Logger, true);
                    newClient.Connect();
                    var winAuth = (WinAuthProtocolClient)newClient.Initialize(2);
                    winAuth.Authenticate(model.User, model.Pswd, model.Domain);
                    if (!winAuth.IsAuthenticated)
                        throw new SecurityException(Resources.ERROR_ACCESS_DENIED);
                    newClient.Initialize(1);
                    var newRoap = (RemoteObjectAccessProtocolClient)newClient.Initialize(16);
                    var defs = newRoap.GetInterfaceDefinitions() ?? throw new KeyNotFoundException(Resources.ERROR_OBJECT_NOT_FOUND);
                    objects = defs.ToDictionary(d => d.ObjectInterface.Id);
                    client = newClient;
                    roap = newRoap;
                    IpcServerModel = model;
                }
                catch (Exception)
                {
                    newClient?.Close();
                    throw;
                }
            });
            Log(Level.Success, Resources.AUTHENTICATED.AppendKvp(Resources.USER, model.User).AppendKvp(Resources.HOST, model.Host));
            ExplorerViewModel = Commands.CreateExplorerViewModel();
            ToolViewModels.Clear();
            ToolViewModels.Add(ExplorerViewModel);
            ToolViewModels.Add(new HistoryToolItemViewModel(ExplorerViewModel));
            var output = new ServerOutputViewModel();
            ToolViewModels.Add(output);
            await output.StartAsync();
            await LoadExplorerAsync();
            NotifyPropertyChanged(nameof(IpcHostName));
        }

        /// <summary>Closes the documents and the connection (logout).</summary>
        public Task CloseAsync()
        {
            DocumentVMs.Clear();
            var closing = client;
            client = null;
            roap = null;
            objects = new Dictionary<string, ObjectInterfaceDefinition>();
            if (closing == null)
                return Task.CompletedTask;
            return Task.Run(() =>
            {
                closing.Close();
                Log(Level.Info, Resources.DISCONNECTED.AppendKvp(Resources.HOST, IpcHost));
            });
        }

        /// <summary>
        /// Calls a method of one of the service's objects; the console passes itself as the sender,
        /// which the server replaces with the signed-in session. An object the user may not reach
        /// throws KeyNotFoundException.
        /// </summary>
        public Task<object> InvokeAsync(string objectId, string method, params object[] args)
        {
            if (roap == null)
                throw new InvalidOperationException(Resources.DISCONNECTED);
            if (!objects.TryGetValue(objectId, out var oid))
                throw new KeyNotFoundException(Resources.ERROR_OBJECT_NOT_FOUND.AppendKvp(Resources.OBJECT, objectId));
            return roap.InvokeMethodAsync(oid, method, new object[] { this }.Concat(args).ToArray());
        }

        public bool HasObject(string objectId) => objects.ContainsKey(objectId);

        /// <summary>Subscribes to an event of one of the service's objects; the handler gets the event's arguments. Returns the subscription's id.</summary>
        public Task<uint> SubscribeAsync(string objectId, string eventName, Action<object[]> handler)
        {
            if (roap == null)
                throw new InvalidOperationException(Resources.DISCONNECTED);
            if (!objects.TryGetValue(objectId, out var oid))
                throw new KeyNotFoundException(Resources.ERROR_OBJECT_NOT_FOUND.AppendKvp(Resources.OBJECT, objectId));
            return roap.SubscribeAsync(oid, eventName, (o, e, args) => handler(args));
        }

        /// <summary>Ends a subscription made with SubscribeAsync; nothing to do once disconnected.</summary>
        public Task UnSubscribeAsync(string objectId, uint subscriptionId)
        {
            if (roap == null || !objects.TryGetValue(objectId, out var oid))
                return Task.CompletedTask;
            return roap.UnSubscribeFromEventAsync(oid, subscriptionId);
        }

        #endregion

        #region Explorer

        /// <summary>
        /// Reads the groups, then the items of each root the user may reach, and shows those roots in
        /// the explorer.
        /// </summary>
        public async Task LoadExplorerAsync()
        {
            var groups = HasObject(GROUPS_OBJECT_ID) ? (GroupModel[])await InvokeAsync(GROUPS_OBJECT_ID, "Read") ?? new GroupModel[0] : new GroupModel[0];
            ExplorerViewModel.Children.Clear();
            foreach (var root in Roots.Where(r => HasObject(r.ObjectId)))
            {
                await root.LoadAsync(groups);
                ExplorerViewModel.Children.Add((TreeNodeViewModel)root);
            }
            if (HasObject(HostsViewModel.OBJECT_ID) && HasObject(TemplatesViewModel.OBJECT_ID))
                await LoadMonitorsAsync();
        }

        /// <summary>Shows each template's monitors under it: a node for every host the template is assigned to.</summary>
        private async Task LoadMonitorsAsync()
        {
            var links = (AssignmentsModel)await InvokeAsync(HostsViewModel.OBJECT_ID, "ReadHostTemplateLinks");
            IEnumerable<TreeNodeViewModel> Nodes(TreeNodeViewModel node) => new[] { node }.Concat(node.Children.SelectMany(Nodes));
            foreach (var template in Nodes(TemplateVMs).OfType<TemplateViewModel>().ToList())
            {
                foreach (var link in links.Links.Where(l => l.Value.Contains(template.Id)))
                {
                    var host = HostVMs.GetObjectModel(link.Key);
                    if (host != null)
                        template.Children.Add(new HostViewModel(template, host, false) { Template = template.Model });
                }
            }
        }

        /// <summary>
        /// Enables or disables the template through the templates object's Enable (by name, with an
        /// ExecutionEnabledModel, as the command line does), then reads the templates again so the
        /// node shows the service's state.
        /// </summary>
        public async Task EnableTemplate(TemplateViewModel vm, bool enabled)
        {
            try
            {
                var executionEnabledModel = new ExecutionEnabledModel { Enabled = enabled };
                await InvokeAsync(TemplatesViewModel.OBJECT_ID, "Enable", vm.Model.Name, executionEnabledModel);
                var models = (TemplateModel[])await InvokeAsync(TemplatesViewModel.OBJECT_ID, "Read");
                vm.Model = models.First(m => m.Id == vm.Model.Id);
                vm.NotifyPropertyChanged(nameof(vm.Enabled));
                Commands.DisplaySuccess((enabled ? Resources.ENABLED : Resources.DISABLED).AppendKvp(Resources.TEMPLATE, vm.Name));
            }
            catch (Exception ex)
            {
                Commands.DisplayException(ex);
            }
        }

        /// <summary>Stores a group (a new one gets its id from the service) and shows the tree again.</summary>
        public async Task UpdateModel(GroupModel model)
        {
            model.Id = model.Id == 0 ? ((GroupModel)await InvokeAsync(GROUPS_OBJECT_ID, "Create", model)).Id : (uint)await InvokeAsync(GROUPS_OBJECT_ID, "Update", model);
            await LoadExplorerAsync();
        }

        /// <summary>
        /// Assigns the object to the group (the root stands for "no group": id 0) through the
        /// object's service object; link keeps its other groups, otherwise it is moved.
        /// </summary>
        public async Task AssignObjectToGroup<OM>(OM model, TreeNodeViewModel group, bool link) where OM : BaseGroupAssignmentModel
        {
            var root = Roots.First(r => r.GetType().BaseType.GetGenericArguments()[0] == typeof(OM));
            await InvokeAsync(root.ObjectId, "AssignToGroup", model.Id, group?.Id ?? 0u, link);
            await LoadExplorerAsync();
        }

        /// <summary>Asks, then deletes the object through its service object (a monitor: its host's link to the template) and shows the tree again.</summary>
        public async Task DeletePrompt(TreeNodeViewModel vm)
        {
            try
            {
                if (!Commands.AskQuestion(Resources.DELETE_PROMPT.AppendKvp(Resources.NAME, vm.Name)))
                    return;
                var objectId = vm is GroupViewModel ? GROUPS_OBJECT_ID : ((IObjectViewModels)vm.Root).ObjectId;
                if (vm is HostViewModel monitor && monitor.IsMonitor)
                    await InvokeAsync(HostsViewModel.OBJECT_ID, "UnassignTemplateFromHost", monitor.Id, monitor.Template.Id);
                else
                    await InvokeAsync(objectId, "Delete", vm.Id);
                await LoadExplorerAsync();
            }
            catch (Exception ex)
            {
                Commands.DisplayException(ex);
            }
        }

        /// <summary>
        /// Shows the node's document, opening it once: a monitor's history and results, an object's
        /// properties (a copy of its model, stored when saved).
        /// </summary>
        public void ViewDoc(TreeNodeViewModel vm)
        {
            var doc = DocumentVMs.FirstOrDefault(d => d.Node == vm);
            if (doc == null)
            {
                doc = CreateDoc(vm);
                DocumentVMs.Add(doc);
            }
            Commands.SetFocusToDocumentView(doc);
        }

        private static DocumentViewModel CreateDoc(TreeNodeViewModel vm)
        {
            switch (vm)
            {
                case HostViewModel host: return host.IsMonitor ? (DocumentViewModel)new MonitorDocViewModel(host) : new HostPropertiesDocViewModel(host);
                case TemplateViewModel template: return new TemplatePropertiesDocViewModel(template);
                case ReportViewModel report: return new ReportPropertiesDocViewModel(report);
                case FilterViewModel filter: return new FilterPropertiesDocViewModel(filter);
                case ActionViewModel action: return new ActionPropertiesDocViewModel(action);
                case ScheduleViewModel schedule: return new SchedulePropertiesDocViewModel(schedule);
                case DataProviderViewModel dataProvider: return new DataProviderPropertiesDocViewModel(dataProvider);
                case DirectoryServiceViewModel directoryService: return new DirectoryServicePropertiesDocViewModel(directoryService);
                case KeyValueTreeViewModel keyValue: return new KeyValuePropertiesDocViewModel(keyValue);
                case GroupViewModel group: return new PropertiesTabsDocViewModel(group);
                default: return new DocumentViewModel(vm);
            }
        }

        #endregion

        public void Log(Level level, string message)
        {
            Logger?.Log(level, message);
        }
    }
}
