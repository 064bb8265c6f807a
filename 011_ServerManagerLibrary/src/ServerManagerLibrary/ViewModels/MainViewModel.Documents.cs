using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Win32;
using XPlatformShared;

namespace ServerManagerLibrary
{
    /// <summary>
    /// What the console's shell asks of the session besides the explorer: the documents it opens,
    /// the start-up steps (evaluation, Server Manager 2018, start-up windows), the service menu and
    /// the configuration commands. The documents that are not built yet (the merge of a node that
    /// is not a log, the errors document, ...) give NotSupportedException when asked for, which the
    /// shell shows.
    /// </summary>
    public partial class MainViewModel
    {
        /// <summary>The uninstall key Server Manager 2018 leaves in the registry.</summary>
        public const string SERVER_MANAGER_2018_REGISTRY_KEY = "Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\{40A88711-0937-41B3-B215-E752D14E79FF}";

        /// <summary>The object server's licensing object.</summary>
        public const string LICENSE_OBJECT_ID = "6C8320BB9179463CBACD51764101CF61";

        /// <summary>The service's log repository object (imports of .evt files).</summary>
        public const string LOG_REPOSITORY_OBJECT_ID = "7A738BDEB9B54565AD2607F7F38BC1D6";

        private bool isServiceRunning;

        private DashboardDocViewModel dashboardVM;

        /// <summary>The dashboard, made once.</summary>
        public DocumentViewModel DashboardVM => dashboardVM ?? (dashboardVM = new DashboardDocViewModel());

        /// <summary>Whether the service of the signed-in host runs (read when the Service menu opens).</summary>
        public bool IsServiceRunning
        {
            get => isServiceRunning;
            private set
            {
                isServiceRunning = value;
                NotifyPropertyChanged();
            }
        }

        #region Documents

        /// <summary>
        /// Shows a document: a node's document (ViewDoc) or a document view model, which is added
        /// once. Activate brings it to the front. Nothing (null) shows nothing.
        /// </summary>
        public void ViewDetail(object vm, bool activate)
        {
            if (vm is TreeNodeViewModel node)
            {
                ViewDoc(node);
                return;
            }
            if (vm is DocumentViewModel doc)
            {
                if (!DocumentVMs.Contains(doc))
                    DocumentVMs.Add(doc);
                if (activate)
                    Commands.SetFocusToDocumentView(doc);
            }
        }

        /// <summary>
        /// Shows the objects picked (Edit Hosts, Edit Monitors): one in its own document, several in one
        /// document that edits them together (templates of several types: only whether they run).
        /// </summary>
        public void ViewDocs<T>(IEnumerable<T> vms) where T : TreeNodeViewModel
        {
            var list = vms.ToList();
            if (list.Count == 1)
                ViewDoc(list[0]);
            else if (list.Count > 1 && list.All(v => v is HostViewModel))
                ViewDetail(new BatchHostPropertiesDocViewModel(list.Cast<HostViewModel>()), true);
            else if (list.Count > 1 && list.All(v => v is TemplateViewModel))
            {
                var templates = list.Cast<TemplateViewModel>().ToList();
                ViewDetail(templates.Select(t => t.Model.Type).Distinct().Count() == 1 ? new BatchTemplateDocViewModel(templates) : (DocumentViewModel)new BatchEnabledPropertiesDocViewModel(templates), true);
            }
        }

        /// <summary>The prompt to save a document's unsaved changes before it closes; null when there are none.</summary>
        public string WindowClosing(object content)
        {
            var vm = content as IObjectViewModel ?? (content as DocumentViewModel)?.Node as IObjectViewModel;
            return vm != null && vm.IsDirty
                ? Resources.SAVE_CHANGES_PROMPT.AppendKvp(Resources.NAME, content.ToString())
                : null;
        }

        /// <summary>Stores the objects a closing document shows.</summary>
        public Task Save(object content)
        {
            var vm = content as IObjectViewModel ?? (content as DocumentViewModel)?.Node as IObjectViewModel;
            return vm != null ? vm.Save(true) : Task.CompletedTask;
        }

        /// <summary>Opens the document of a new template of the type under the templates root.</summary>
        public void CreateTemplate(object sender, TemplateTypes type, TemplateSubTypes? subType)
        {
            var parent = (TreeNodeViewModel)(sender as TemplateGroupViewModel) ?? TemplateVMs;
            ViewDoc(new TemplateViewModel(parent, new TemplateModel { Name = Resources.NEW_TEMPLATE, Type = type, SubType = subType.GetValueOrDefault() }, false));
        }

        public void CreateReport(object sender)
        {
            var parent = (TreeNodeViewModel)(sender as ReportGroupViewModel) ?? ReportVMs;
            ViewDoc(new ReportViewModel(parent, new ReportModel { Name = Resources.NEW_REPORT }, false));
        }

        public void CreateAction(object sender)
        {
            Commands.ConfigureAction(sender);
        }

        public void CreateFilter(object sender)
        {
            Commands.ConfigureFilter(sender);
        }

        /// <summary>The data providers to pick logs from.</summary>
        public DataProvidersViewModel GetDataProviderViewModels(object sender) => DataProviderVMs;

        /// <summary>
        /// The merge document of an explorer node (Ctrl+M): for a log of a data provider, the viewer options of its kind,
        /// which OK takes to open the log's table document; opened once. Another node carries no log: that is reported.
        /// </summary>
        public void ViewMergeDoc(TreeNodeViewModel vm)
        {
            if (!(vm is LogRepositoryLogViewModel log))
            {
                Commands.DisplayException(NotBuilt(nameof(ViewMergeDoc)));
                return;
            }
            ViewDetail(DocumentVMs.OfType<MergeDocViewModel>().FirstOrDefault(d => d.Node == vm) ?? new MergeDocViewModel(vm, log.CreateOptionsVM()), true);
        }

        /// <summary>
        /// Runs the report in the service now (the reports object's ExecuteAndWait) and shows what it produced in a
        /// report document: a table report's tables (a log report's entries come as one), a summary report's groups, a
        /// host inventory report's hosts.
        /// </summary>
        public async Task ExecuteReport(ReportViewModel vm)
        {
            var content = await InvokeAsync(ReportsViewModel.OBJECT_ID, "ExecuteAndWait", new[] { vm.Id });
            switch (content)
            {
                case TableReportContentModel tableContent:
                    ViewDetail(new TableReportContentViewModel(vm.Model, tableContent), true);
                    break;
                case SummaryReportContentModel summaryContent:
                    ViewDetail(new SummaryReportContentViewModel(vm.Model, summaryContent), true);
                    break;
                case HostInventoryReportContentModel inventoryContent:
                    ViewDetail(new HostInventoryReportContentViewModel(vm.Model, inventoryContent), true);
                    break;
                default:
                    throw NotBuilt(content?.GetType().Name ?? nameof(ExecuteReport));
            }
        }

        /// <summary>Watches a text log of this machine through the service (its file system object reads it).</summary>
        public void WatchTextLog(FileInfo fi, EntryPatternModel model, bool tail) => ViewDetail(new RealTimeTextLogDocViewModel(Environment.MachineName, fi.FullName, model, tail), true);

        /// <summary>Shows the service log-on document, opening it once.</summary>
        public void ViewServiceLogonAsDocument() => ViewDetail(DocumentVMs.OfType<ServiceLogonAsDocViewModel>().FirstOrDefault() ?? new ServiceLogonAsDocViewModel(), true);

        /// <summary>Shows the options document, opening it once with the service's options read into it.</summary>
        public async Task ViewOptionsDocument()
        {
            var doc = DocumentVMs.OfType<OptionsDocViewModel>().FirstOrDefault();
            if (doc == null)
            {
                doc = new OptionsDocViewModel();
                await doc.LoadAsync();
            }
            ViewDetail(doc, true);
        }

        /// <summary>Opens the email document that mails the page of a table a viewer shows.</summary>
        public void ViewEmailDocument(XPlatformShared.Data.DataTableEx dataTable, PageCollectionModel pageCollectionModel) => ViewDetail(new EmailDocViewModel(dataTable, pageCollectionModel), true);

        /// <summary>Closes a document.</summary>
        public void CloseDocumentView(DocumentViewModel doc) => DocumentVMs.Remove(doc);

        /// <summary>Closes the documents of a kind.</summary>
        public void CloseDocumentView<T>() where T : DocumentViewModel
        {
            foreach (var doc in DocumentVMs.OfType<T>().ToList())
                DocumentVMs.Remove(doc);
        }

        /// <summary>The Server Manager 2018 document (at start-up when 2018 is installed, and Tools): its Import opens the import document; opened once.</summary>
        public void DisplayServerManager2018Doc() => ViewDetail(DocumentVMs.OfType<Legacy.ServerManager2018DocViewModel>().FirstOrDefault() ?? new Legacy.ServerManager2018DocViewModel(), true);

        public void DisplayServerManagerImport2018Doc() => ViewDetail(new ServerManager2018ImportDocViewModel(), true);

        /// <summary>Shows the SNMP traps of every host as the service receives them, opening the document once.</summary>
        public void OpenSnmp() => ViewDetail(DocumentVMs.OfType<RealTimeSnmpTrapServerDocViewModel>().FirstOrDefault(d => d.Host == "") ?? new RealTimeSnmpTrapServerDocViewModel(""), true);

        /// <summary>Shows the syslog messages of every host as the service receives them, opening the document once.</summary>
        public void OpenSyslog() => ViewDetail(DocumentVMs.OfType<RealTimeSyslogDocViewModel>().FirstOrDefault(d => d.Host == "") ?? new RealTimeSyslogDocViewModel(""), true);

        /// <summary>The errors document (ErrorReportDocViewModel): no view of it and no service method that serves it; not built.</summary>
        public void OpenErrors(bool activate) => throw NotBuilt(nameof(OpenErrors));

        /// <summary>Shows the reports running now, opening the document once.</summary>
        public void OpenReports() => ViewDetail(DocumentVMs.OfType<RunningReportsDocViewModel>().FirstOrDefault() ?? new RunningReportsDocViewModel(), true);

        /// <summary>Shows the monitors running now, opening the document once.</summary>
        public void OpenMonitors() => ViewDetail(DocumentVMs.OfType<RunningMonitorsDocViewModel>().FirstOrDefault() ?? new RunningMonitorsDocViewModel(), true);

        private static NotSupportedException NotBuilt(string what) => new NotSupportedException(Resources.NOT_BUILT_YET.AppendKvp(Resources.NAME, what));

        #endregion

        #region Start-up

        /// <summary>Logs the command line; the console takes no arguments of its own.</summary>
        public void ProcessCommandLineArgs()
        {
            if (Args.Length > 0)
                Log(Level.Debug, Resources.ARGUMENTS.AppendKvp(Resources.VALUE, string.Join(" ", Args)));
        }

        /// <summary>
        /// The start-up wizard of a new install (welcome, service, e-mail, data provider, download)
        /// is not built yet: the console says so and goes on.
        /// </summary>
        public void StartupWizard(object owner)
        {
            Commands.DisplayInformation(Resources.NOT_BUILT_YET.AppendKvp(Resources.NAME, nameof(StartupWizard)));
        }

        /// <summary>
        /// Reads the service's licences; while it runs on the evaluation licence, the evaluation
        /// document shows the days left, or that the evaluation has expired.
        /// </summary>
        public void DisplayEvaluationDocView()
        {
            DisplayEvaluationDocViewAsync().FireAndForget();
        }

        private async Task DisplayEvaluationDocViewAsync()
        {
            if (!HasObject(LICENSE_OBJECT_ID))
                return;
            var licenses = (License[])await InvokeAsync(LICENSE_OBJECT_ID, "Read") ?? new License[0];
            var demo = licenses.FirstOrDefault(l => l.IsDemo);
            if (demo != null && licenses.All(l => l.IsDemo))
                ViewDetail(new EvaluationDocViewModel(demo), true);
        }

        /// <summary>Whether Server Manager 2018 is installed on this computer.</summary>
        public Task<bool> IsServerManager2018Installed()
        {
            return Task.Run(() =>
            {
                using (var key = Registry.LocalMachine.OpenSubKey(SERVER_MANAGER_2018_REGISTRY_KEY))
                    return key != null;
            });
        }

        /// <summary>Offers the upgrade from Server Manager 2018 when it is installed here.</summary>
        public async Task QueryAndDisplayUpgradeDoc()
        {
            if (await IsServerManager2018Installed())
                DisplayServerManager2018Doc();
        }

        #endregion

        #region Service and configuration

        /// <summary>Reads whether the service runs, for the Service menu.</summary>
        public void ServiceMenuItemOpened()
        {
            IsServiceRunning = Commands.IsServiceRunning?.Invoke(this) ?? false;
        }

        /// <summary>Deletes the objects of every kind the user may reach, through each kind's Clear.</summary>
        public async Task ClearConfigurationAsync()
        {
            foreach (var root in Roots.Where(r => HasObject(r.ObjectId)))
                await InvokeAsync(root.ObjectId, "Clear");
            await LoadExplorerAsync();
        }

        /// <summary>The service has no configuration backup or restore yet (no object method reads or replaces its configuration); asking for one throws.</summary>
        public Task<byte[]> BackupConfigurationAsync(string outputDirectory) => throw NotBuilt(nameof(BackupConfigurationAsync));

        public Task RestoreBackupConfigurationAsync(string fileName) => throw NotBuilt(nameof(RestoreBackupConfigurationAsync));

        /// <summary>
        /// Sends an export package (or a zip of a 2018 data folder) to the service's templates object, which imports it, then shows
        /// the explorer again.
        /// </summary>
        public async Task ImportAsync(string fileName)
        {
            if (roap == null)
                throw new InvalidOperationException(Resources.DISCONNECTED);
            await roap.SendFileAsync(objects[TemplatesViewModel.OBJECT_ID], new FileInfo(fileName), 0);
            await LoadExplorerAsync();
        }

        /// <summary>
        /// Has the service's log repository import .evt files the user picks (their host read from
        /// the first file).
        /// </summary>
        public void ImportEvtFiles()
        {
            var fileNames = Commands.GetEvtFilenames(this);
            if (fileNames == null || fileNames.Length == 0)
                return;
            var host = Commands.GetEvtHost(fileNames[0]);
            InvokeAsync(LOG_REPOSITORY_OBJECT_ID, "ImportEvtFile", fileNames, false, !string.IsNullOrEmpty(host), host ?? "", "", 0u).FireAndForget();
        }

        /// <summary>
        /// Tests an entry pattern on a log file of the host (a path or a mask): the service's file system object reads the
        /// first entries of the file as the pattern splits them and reports the file found, each entry and the count or the
        /// error as its progress, which it writes to its log with the caller. The lines of that object for this user that the
        /// log object sends go to onProgress; the test ends with its last line (the count or the error). A mask that finds
        /// no file throws the service's error. The service's test has no verbose mode: every line is passed.
        /// </summary>
        public async Task Test(HostModel hostModel, string fileName, bool verbose, EntryPatternModel model, Action<int, Level, string, int> onProgress)
        {
            var prefix = objects.TryGetValue(SelectFileViewModel.FILE_SYSTEM_OBJECT_ID, out var fileSystem) ? fileSystem.ObjectInterface.Name + " - " : null;
            var done = new TaskCompletionSource<bool>();
            void OnLine(Level level, string line)
            {
                var user = line.LastIndexOf("  User: ", StringComparison.Ordinal);
                if (prefix == null || !line.StartsWith(prefix, StringComparison.Ordinal) || user < 0 || !line.Substring(user).Contains(IpcServerModel.User + "  IP: "))
                    return;
                onProgress?.Invoke(0, level, line.Substring(prefix.Length, user - prefix.Length), 0);
                if (level == Level.Success || level == Level.Warning)
                    done.TrySetResult(true);
            }

            var hasLog = HasObject(ServerOutputViewModel.LOG_OBJECT_ID);
            uint logEventId = 0, logEventsId = 0;
            if (hasLog)
            {
                logEventId = await SubscribeAsync(ServerOutputViewModel.LOG_OBJECT_ID, "LogEvent", args => OnLine((Level)(byte)args[0], (string)args[1]));
                logEventsId = await SubscribeAsync(ServerOutputViewModel.LOG_OBJECT_ID, "LogEvents", args =>
                {
                    var levels = (byte[])args[0];
                    var messages = (string[])args[1];
                    for (var i = 0; i < messages.Length; i++)
                        OnLine((Level)levels[i], messages[i]);
                });
            }
            try
            {
                await InvokeAsync(SelectFileViewModel.FILE_SYSTEM_OBJECT_ID, "Test", hostModel.Id, fileName, model);
                // The log object sends its lines in batches after the call has returned.
                if (hasLog)
                    await Task.WhenAny(done.Task, Task.Delay(TimeSpan.FromSeconds(10)));
            }
            finally
            {
                if (hasLog)
                {
                    await UnSubscribeAsync(ServerOutputViewModel.LOG_OBJECT_ID, logEventId);
                    await UnSubscribeAsync(ServerOutputViewModel.LOG_OBJECT_ID, logEventsId);
                }
            }
        }

        #endregion

        #region Hosts from a browse

        public void BrowseActiveDirectory(object parentVM) => Commands.BrowseActiveDirectory(parentVM);

        public void BrowseNetwork(object parentVM) => Commands.BrowseNetwork(parentVM);

        /// <summary>
        /// Fills a network browse: this computer under its domain or workgroup (the only computer
        /// a browse reaches without Windows networking).
        /// </summary>
        public Task BrowseNetwork(NetworkResourceViewModel rootVM)
        {
            return Task.Run(() => (NetworkUtil.GetDomainName(), NetworkUtil.LocalHostName)).ContinueWith(t =>
            {
                rootVM.Children.Clear();
                var domain = new NetworkResourceViewModel(rootVM, string.IsNullOrEmpty(t.Result.Item1) ? Resources.NETWORK : t.Result.Item1, false);
                domain.Children.Add(new NetworkResourceViewModel(domain, t.Result.Item2, true));
                rootVM.Children.Add(domain);
            }, TaskScheduler.FromCurrentSynchronizationContext());
        }

        /// <summary>Stores a host for each picked directory entry, in the group.</summary>
        public Task AddDirectoryEntryModels(uint groupId, List<DirectoryEntryViewModel> vms)
        {
            return AddHosts(groupId, vms.Select(v => v.Model.Name));
        }

        /// <summary>Stores a host for each picked computer, in the group.</summary>
        public Task AddNetworkResourceModels(uint groupId, List<NetworkResourceViewModel> vms)
        {
            return AddHosts(groupId, vms.Select(v => v.Name));
        }

        private async Task AddHosts(uint groupId, IEnumerable<string> names)
        {
            foreach (var name in names)
            {
                var model = new HostModel(name);
                if (groupId != 0)
                    model.GroupAssignmentsModel.AddId(groupId);
                await InvokeAsync(HostsViewModel.OBJECT_ID, "Create", model);
            }
            await LoadExplorerAsync();
        }

        #endregion

        /// <summary>Makes a folder on the host through the service's file system object.</summary>
        public async Task<FileSystemItemModel> CreateDirectory(HostModel hostModel, string path, string name)
        {
            return (FileSystemItemModel)await InvokeAsync(SelectFileViewModel.FILE_SYSTEM_OBJECT_ID, "CreateDirectory", hostModel?.Id ?? 0u, path, name);
        }

        public void Log(Exception ex)
        {
            Log(Level.Exception, ex.Message);
        }
    }
}
