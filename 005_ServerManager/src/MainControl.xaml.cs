using ActiproSoftware.Windows.Controls.Docking;
using ActiproSoftware.Windows.Controls.Docking.Serialization;
using Microsoft.Win32;
using ServerManagerLibrary;
using ServerManagerWindowsLibrary;
using ServerManagerWindowsLibrary.Logs.Evt;
using ServerManagerWindowsLibrary.Tray;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using XPlatformShared;
using XPlatformShared.IO;
namespace ServerManager {
    public partial class MainControl : UserControl {
        /// <summary>
        /// Copied from MainWindow.Instance in the constructor. Every toast method below goes
        /// through this field, so the main window must be built before this control.
        /// </summary>
        public ToastViewModel toastVM;
        /// <summary>
        /// Set by each constructor call, so it refers to the most recently created control.
        /// </summary>
        public static MainControl Instance;

        #region Constructor
        /// <summary>
        /// Instance is assigned and the theme is applied before InitializeComponent, so both happen
        /// before the XAML content is built. The dock-site close handlers are attached here, once
        /// per control, while command wiring waits for Loaded.
        /// </summary>
        public MainControl() {
            Instance = this;
            App.ApplyTheme();
            InitializeComponent();
            dockSite.WindowsClosing += new EventHandler<DockingWindowsEventArgs>(DockSite_WindowsClosing);
            dockSite.WindowsClosed += new EventHandler<DockingWindowsEventArgs>(DockSite_WindowsClosed);
            // Throws a NullReferenceException if MainWindow.Instance has not been set yet.
            toastVM = MainWindow.Instance.toastVM;
            Loaded += MainControl_Loaded;
            Unloaded += MainControl_Unloaded;
        }

        /// <summary>
        /// Commands are wired synchronously so they exist before any startup step runs. The rest of
        /// the loading is async and is not awaited, so this handler returns at once. A later Loaded
        /// event, after an Unloaded event, repeats both the wiring and the whole startup sequence.
        /// </summary>
        private void MainControl_Loaded(object sender, RoutedEventArgs e) {
            WireCommands();
            MainControl_LoadedAsync(sender, e).FireAndForget();
        }

        /// <summary>
        /// The order matters. The layout is read in the background and then applied, and the
        /// embedded default is used only if that leaves no tool open. The startup steps follow. Any
        /// exception in the chain stops every later step, including OpenStartupWindows, and is only
        /// logged, with no toast.
        /// </summary>
        private async Task MainControl_LoadedAsync(object sender, RoutedEventArgs e) {
            try {
                // The await resumes on the UI thread's synchronization context, so ApplyTo below
                // touches dockSite on the thread that owns it.
                await LoadDockState();

                // s stays null only if constructing the serializer failed inside LoadDockState,
                // because that method swallows every exception.
                if (s != null) {
                    s.ApplyTo(dockSite);
                }

                bool toolsAreOpen = false;
                // Any tool view model still marked open after the layout is applied means the
                // restored layout is usable, and the scan stops at the first one.
                foreach (ToolItemViewModel vm in MainViewModel.Instance.ToolViewModels) {
                    if (vm.IsOpen) {
                        toolsAreOpen = true;
                        break;
                    }
                }

                // With no tool open, for example when the saved file held no tools or failed to
                // load, a new serializer reads the embedded layout and replaces the static s, so
                // later loads start from that serializer.
                if (toolsAreOpen == false) {
                    s = new DockSiteLayoutSerializer();
                    string fileContents = Properties.Resources.MainDockManager;
                    s.LoadFromString(fileContents);
                    s.ApplyTo(dockSite);
                }

                // Command-line arguments are handled after the layout exists, so any windows they
                // open have a dock site to go into.
                MainViewModel.Instance.ProcessCommandLineArgs();
                // The flag is cleared and saved only after StartupWizard returns, so the wizard
                // shows again on the next start if an exception escapes it.
                if (Properties.Settings.Default.IsNewInstall2022 == true) {
                    MainViewModel.Instance.StartupWizard(this);
                    Properties.Settings.Default.IsNewInstall2022 = false;
                    Properties.Settings.Default.Save();
                }
                MainViewModel.Instance.DisplayEvaluationDocView();

                // When the upgrade prompt setting is on, the upgrade document query runs.
                // Otherwise the installed-check runs and the import menu item is made visible
                // after it completes.
                if (Properties.Settings.Default.PromptServerManager2018Upgrade == true) {
                    await MainViewModel.Instance.QueryAndDisplayUpgradeDoc();
                } else {
                    await MainViewModel.Instance.IsServerManager2018Installed();
                    menuImportServerManager2018.Visibility = Visibility.Visible;
                }

                OpenStartupWindows();
            } catch (Exception exc) {
                MainViewModel.Instance.Log(Level.Exception, exc.Message);
            }
        }

        /// <summary>
        /// Each setting is checked on its own, so any mix of tool windows can open at startup.
        /// Errors open with false and the dashboard opens through ViewDetail, also with false.
        /// </summary>
        private void OpenStartupWindows() {
            if (ServerManager.Properties.Settings.Default.OpenSnmp == true) {
                MainViewModel.Instance.OpenSnmp();
            }

            if (ServerManager.Properties.Settings.Default.OpenSyslog) {
                MainViewModel.Instance.OpenSyslog();
            }

            if (ServerManager.Properties.Settings.Default.OpenErrors) {
                MainViewModel.Instance.OpenErrors(false);
            }

            if (ServerManager.Properties.Settings.Default.OpenReports) {
                MainViewModel.Instance.OpenReports();
            }

            if (ServerManager.Properties.Settings.Default.OpenMonitors) {
                MainViewModel.Instance.OpenMonitors();
            }

            if (ServerManager.Properties.Settings.Default.OpenDashboard) {
                MainViewModel.Instance.ViewDetail(MainViewModel.Instance.DashboardVM, false);
            }
        }
        /// <summary>
        /// Clears every Commands slot and all bindings on this control, so calls made through
        /// Commands while the control is out of the tree do not reach it. Loaded wires them again.
        /// </summary>
        private void MainControl_Unloaded(object sender, RoutedEventArgs e) {
            Commands.Clear();
            BindingOperations.ClearAllBindings(this);
        }

        /// <summary>
        /// Commands is a static set of delegate slots that other components call without a
        /// reference to this control. Each assignment replaces whatever handler the slot held, and
        /// each method group must match the delegate type declared for its slot.
        /// </summary>
        private void WireCommands() {
            Commands.CloseDetail = CloseDocument;
            Commands.SetFocusToDocumentView = SetFocusToDocumentView;
            Commands.GetApplicationPath = GetApplicationPath;
            Commands.GetEvtFilenames = GetEvtFilenames;
            Commands.GetEvtHost = GetEvtHost;
            Commands.ShowInExplorer = ShowInExplorer;
            Commands.GetEvtxBackupPath = GetEvtxBackupPath;
            Commands.IsServiceRunning = IsServiceRunning;
            Commands.BrowseActiveDirectory = BrowseActiveDirectory;
            Commands.BrowseNetwork = BrowseNetwork;
            Commands.CreateHostEx = CreateHostEx;
            Commands.ConfigureFilterAction = ConfigureFilterAction;
            Commands.ConfigureExclusion = ConfigureExclusion;
            Commands.DisplayObjectModelProperties = DisplayObjectModelProperties;
            Commands.DisplayObjectModelDocProperties = DisplayObjectModelDocProperties;
            Commands.ConfigureHost = ConfigureHost;
            Commands.ConfigureTemplate = ConfigureTemplate;
            Commands.ConfigureReport = ConfigureReport;
            Commands.ConfigureFilter = ConfigureFilter;
            Commands.ConfigureAction = ConfigureAction;
            Commands.ConfigureSchedule = ConfigureSchedule;
            Commands.ConfigureKeyValue = ConfigureKeyValue;
            Commands.ConfigureDataProvider = ConfigureDataProvider;
            Commands.ConfigureDirectoryService = ConfigureDirectoryService;
            Commands.ConfigureAutoConfig = ConfigureAutoConfig;
            Commands.NewObject = NewObject;
            Commands.NewGroup = NewGroup;
            Commands.Open = Open;
            Commands.Copy = Copy;
            Commands.AssignObjectsToGroup = AssignObjectsToGroup;
            Commands.AssignRetentionToConsolidation = AssignRetentionToConsolidation;
            Commands.SelectConsolidatedLogs = SelectConsolidatedLogs;
            Commands.SelectEvtxFiles = SelectEvtxFiles;
            Commands.FilterSelectedEntries = FilterSelectedEntries;
            Commands.AssignHostsToTemplate = AssignHostsToTemplate;
            Commands.AssignTemplatesToHost = AssignTemplatesToHost;
            Commands.AssignHostsToReport = AssignHostsToReport;
            Commands.AssignReportsToHost = AssignReportsToHost;
            Commands.CopyAssignmentsToHost = CopyAssignmentsToHost;
            Commands.ConfigureEventLogFilterCriteria = ConfigureEventLogFilterCriteria;
            // The syslog and text-log criteria slots are bound to the methods named with Simple.
            // Their behaviour matches the event-log version.
            Commands.ConfigureSyslogFilterCriteria = ConfigureSimpleSyslogFilterCriteria;
            Commands.ConfigureTextLogFilterCriteria = ConfigureSimpleTextLogFilterCriteria;
            Commands.GetEventLogViewerOptionsViewModel = GetEventLogViewerOptionsViewModel;
            Commands.GetSyslogViewerOptionsViewModel = GetSyslogViewerOptionsViewModel;
            Commands.GetTextLogViewerOptionsViewModel = GetTextLogViewerOptionsViewModel;
            Commands.GetGraphAuditLogViewerOptionsViewModel = GetGraphAuditLogViewerOptionsViewModel;
            Commands.GetSnmpTrapViewerOptionsViewModel = GetSnmpTrapViewerOptionsViewModel;
            Commands.GetMonitorViewerOptionsViewModel = GetMonitorViewerOptionsViewModel;
            Commands.SaveAs = SaveAs;
            Commands.Export = Export;
        }
        #endregion

        #region DockManager
        /// <summary>
        /// Only a file name. DockFilePath joins it to the per-user application data folder.
        /// </summary>
        const string DOCK_FILENAME = "MainDockManager.xml";

        /// <summary>
        /// Gets the dock file path.
        /// </summary>
        public static string DockFilePath {
            get {
                // Joined with a literal backslash, giving UserApplicationDataPath followed by a
                // backslash and MainDockManager.xml.
                return string.Format("{0}\\{1}", ServerManagerLibrary.CBPath.UserApplicationDataPath, DOCK_FILENAME);
            }
        }

        /// <summary>
        /// Static, so all instances share it. LoadDockState creates it lazily on a worker thread,
        /// the startup code replaces it when it falls back to the embedded layout, and it is
        /// applied on the UI thread only after the loading task has been awaited.
        /// </summary>
        static DockSiteLayoutSerializer s;

        /// <summary>
        /// File reading runs on the thread pool. Every exception is swallowed, so the returned task
        /// always completes without error, and the open-tools check in the caller decides whether
        /// the embedded layout is needed.
        /// </summary>
        private Task LoadDockState() {
            return Task.Run(() => {
                try {
                    if (s == null) {
                        s = new DockSiteLayoutSerializer();
                    }

                    // A saved file is preferred. The embedded resource string is used when no file
                    // exists yet, for example on first run.
                    if (File.Exists(DockFilePath)) {
                        s.LoadFromFile(DockFilePath);
                    } else {
                        string fileContents = Properties.Resources.MainDockManager;
                        s.LoadFromString(fileContents);
                    }
                } catch (Exception) {
                }
            });
        }
        /// <summary>
        /// DocumentVMs is emptied before the layout is written. A new serializer writes the file,
        /// so the static s keeps what it loaded. SaveToFile writes to DockFilePath, which the next
        /// LoadDockState reads first.
        /// </summary>
        public void SaveDockState() {
            MainViewModel.Instance.DocumentVMs.Clear();
            var layoutSerializer = new DockSiteLayoutSerializer();
            layoutSerializer.SaveToFile(DockFilePath, dockSite);
        }
        #endregion

        #region DockSite
        /// <summary>
        /// For each window being closed, MainViewModel returns a prompt, and a null or empty prompt
        /// means nothing needs asking. Yes cancels the close and starts an async save, but the loop
        /// goes on, so grid and dock state are still saved for this window and later windows. No
        /// lets the close continue. Cancel aborts at once and skips state saving for this window
        /// and every later one.
        /// </summary>
        private void DockSite_WindowsClosing(object sender, DockingWindowsEventArgs e) {
            try {
                foreach (DockingWindow dockingWindow in e.Windows) {
                    object content = dockingWindow.DataContext;
                    string message = MainViewModel.Instance.WindowClosing(content);
                    if (!string.IsNullOrEmpty(message)) {
                        switch (MessageBoxUtil.AskQuestion(message)) {
                            case MessageBoxResult.No:
                                break;
                            case MessageBoxResult.Yes:
                                e.Cancel = true;
                                MainViewModel.Instance.Save(content).FireAndForget();
                                break;
                            case MessageBoxResult.Cancel:
                                e.Cancel = true;
                                return;
                        }
                    }

                    // Grid layout and dockable-control state are saved for each window that gets
                    // past the prompt, even when a Yes answer has already cancelled the close.
                    GroupByDataGrid g = dockingWindow.FindFirstChild<GroupByDataGrid>();
                    g?.SaveState();

                    BaseDockableControl b = dockingWindow.FindFirstChild<BaseDockableControl>();
                    b?.SaveDockState();
                }
            } catch (Exception ex) {
                // Any exception cancels the whole close batch and shows a toast, so an exception
                // while saving state keeps the windows open rather than losing the state.
                e.Cancel = true;
                Commands.DisplayException(ex);
            }
        }

        /// <summary>
        /// Runs after the close has gone ahead. Each DataContext that is IDisposable is disposed,
        /// except tool view models, which stay in MainViewModel's ToolViewModels collection so the
        /// same tool can be opened again.
        /// </summary>
        private void DockSite_WindowsClosed(object sender, DockingWindowsEventArgs e) {
            try {
                foreach (DockingWindow dockingWindow in e.Windows) {
                    IDisposable disposable = dockingWindow.DataContext as IDisposable;
                    if (disposable != null && !(disposable is ToolItemViewModel)) {
                        disposable.Dispose();
                    }
                }

                // Forces a full garbage collection once per closed batch, after all disposals in
                // it.
                GC.Collect();
            } catch (Exception ex) {
                e.Cancel = true;
                Commands.DisplayException(ex);
            }
        }

        /// <summary>
        /// Matches documents by reference equality between the window's DataContext and sender.
        /// Every match is closed, which raises the closing handlers above with their save prompts.
        /// Senders that are not a DocumentViewModel are ignored, and the cursor is reset to the
        /// arrow in every case.
        /// </summary>
        private void CloseDocument(object sender) {
            try {
                if (sender is DocumentViewModel) {
                    foreach (DockingWindow window in dockSite.Documents) {
                        if (window.DataContext == sender) {
                            window.Close();
                        }
                    }
                }
            } catch (Exception ex) {
                Commands.DisplayException(ex);
            } finally {
                Cursor = Cursors.Arrow;
            }
        }
        #endregion

        #region Toast
        /// <summary>
        /// The toast methods take object so they can sit behind generic command slots. A sender
        /// that is not a string is ignored without any message.
        /// </summary>
        public void DisplaySuccess(object sender) {
            string success = sender as string;
            if (success!=null) {
                toastVM.ShowSuccess(success);
            }
        }
        public void DisplayInformation(object sender) {
            string information = sender as string;
            if (information != null) {
                toastVM.ShowInformation(information);
            }
        }
        public void DisplayWarning(object sender) {
            string warning = sender as string;
            if (warning != null) {
                toastVM.ShowWarning(warning);
            }
        }
        /// <summary>
        /// An Exception shows only its Message and returns. A plain string is shown as the error
        /// text. Anything else, including null, shows nothing.
        /// </summary>
        public void DisplayException(object sender) {
            Exception e = sender as Exception;
            if (e != null) {
                toastVM.ShowError(e.Message);               
                return;
            }

            string message = sender as string;
            if (message != null) {
                toastVM.ShowError(message);
            }
        }
        /// <summary>
        /// True only for a string question answered Yes. A non-string sender, No and Cancel all
        /// give false.
        /// </summary>
        public bool AskQuestion(object sender) {
            string question = sender as string;
            if (question != null && MessageBoxUtil.AskQuestion(question) == MessageBoxResult.Yes) {
                return true;
            }
            return false;
        }
        #endregion

        #region Login/Logout
        /// <summary>
        /// The arguments are ignored, which lets the restore and clear methods call this with
        /// nulls. It returns at the first await in LogoutAsync rather than after the logout ends.
        /// </summary>
        private void Logout(object sender, RoutedEventArgs e) {
            LogoutAsync(sender, e).FireAndForget();
        }

        /// <summary>
        /// The view model is closed before the login screen is shown, so the login runs against a
        /// closed session. A failure in either step shows a toast and leaves the control in place.
        /// </summary>
        private async Task LogoutAsync(object sender, RoutedEventArgs e) {
            try {
                await MainViewModel.Instance.CloseAsync();
                MainWindow.Instance.Login(this);
            } catch (Exception ex) {
                Commands.DisplayException(ex);
            }
        }
        #endregion

        #region DataGrid
        /// <summary>
        /// Each check is a separate if on the root collection or one of its groups, and the
        /// matching Configure method opens a new-object document. Auto-config and monitor-hierarchy
        /// nodes match none of these checks, so nothing happens for them.
        /// </summary>
        private void NewObject(object sender) {
            if (sender is HostsViewModel || sender is HostGroupViewModel) {
                ConfigureHost(sender);
            }
            if (sender is TemplatesViewModel || sender is TemplateGroupViewModel) {
                ConfigureTemplate(sender);
            }
            if (sender is ReportsViewModel || sender is ReportGroupViewModel) {
                ConfigureReport(sender);
            }
            if (sender is ActionsViewModel || sender is ActionGroupViewModel) {
                ConfigureAction(sender);
            }
            if (sender is FiltersViewModel || sender is FilterGroupViewModel) {
                ConfigureFilter(sender);
            }
            if (sender is SchedulesViewModel || sender is ScheduleGroupViewModel) {
                ConfigureSchedule(sender);
            }
            if (sender is KeyValuesViewModel || sender is KeyValueGroupViewModel) {
                ConfigureKeyValue(sender);
            }
            if (sender is DataProvidersViewModel || sender is DataProviderGroupViewModel) {
                ConfigureDataProvider(sender);
            }
            if (sender is DirectoryServicesViewModel || sender is DirectoryServiceGroupViewModel) {
                ConfigureDirectoryService(sender);
            }
        }

        /// <summary>
        /// The cast throws InvalidCastException for a sender that is not a tree node, and the catch
        /// shows it as a toast. The new group is created under the clicked node, whether that is
        /// the root collection or an existing group, so groups can nest.
        /// </summary>
        private void NewGroup(object sender) {
            try {
                GroupViewModel group = null;
                TreeNodeViewModel treeNode = (TreeNodeViewModel)sender;
                if (treeNode is HostsViewModel || treeNode is HostGroupViewModel) {
                    group = new HostGroupViewModel(treeNode);
                }
                if (treeNode is TemplatesViewModel || treeNode is TemplateGroupViewModel) {
                    group = new TemplateGroupViewModel(treeNode);
                }
                if (treeNode is ReportsViewModel || treeNode is ReportGroupViewModel) {
                    group = new ReportGroupViewModel(treeNode);
                }
                if (treeNode is FiltersViewModel || treeNode is FilterGroupViewModel) {
                    group = new FilterGroupViewModel(treeNode);
                }
                if (treeNode is ActionsViewModel || treeNode is ActionGroupViewModel) {
                    group = new ActionGroupViewModel(treeNode);
                }
                if (treeNode is SchedulesViewModel || treeNode is ScheduleGroupViewModel) {
                    group = new ScheduleGroupViewModel(treeNode);
                }
                if (treeNode is KeyValuesViewModel || treeNode is KeyValueGroupViewModel) {
                    group = new KeyValueGroupViewModel(treeNode);
                }
                if (treeNode is DataProvidersViewModel || treeNode is DataProviderGroupViewModel) {
                    group = new DataProviderGroupViewModel(treeNode);
                }
                if (treeNode is DirectoryServicesViewModel || treeNode is DirectoryServiceGroupViewModel) {
                    group = new DirectoryServiceGroupViewModel(treeNode);
                }
                if (treeNode is AutoConfigsViewModel || treeNode is AutoConfigGroupViewModel) {
                    group = new AutoConfigGroupViewModel(treeNode);
                }
                if (treeNode is MonitorHierarchysViewModel || treeNode is MonitorHierarchyGroupViewModel) {
                    group = new MonitorHierarchyGroupViewModel(treeNode);
                }

                // A node of a kind with no group type leaves the tree unchanged.
                if (group==null) {
                    return;
                }

                // The order matters. The group is added, the parent is expanded so the child is
                // visible, the group is selected, and then rename starts so the user can type the
                // name straight away.
                treeNode.Children.Add(group);
                treeNode.IsExpanded = true;
                group.IsSelected = true;
                group.BeginRename(sender);
            } catch (Exception ex) {
                Commands.DisplayException(ex);
            }
        }
        #endregion

        #region MenuItems
        /// <summary>
        /// ContainerFromItem maps a document view model to its docking window and returns null when
        /// the document is not open, in which case nothing happens. Activate brings the window
        /// forward, and the two focus calls give it both logical and keyboard focus.
        /// </summary>
        private void SetFocusToDocumentView(object sender) {
            try {
                DockingWindow window = dockSite.ContainerFromItem(sender);
                if (window != null) {
                    window.Activate();
                    window.Focus();
                    Keyboard.Focus(window);
                }
            } catch (Exception ex) {
                Commands.DisplayException(ex);
            }
        }

        #region File
        /// <summary>
        /// The dialog starts in the remembered OpenPath, and a null name means the user cancelled.
        /// The chosen folder is saved before the file is opened, so it is kept even if opening
        /// fails. An unsupported extension throws from the inner Open and ends up as a toast.
        /// </summary>
        private void Open(object sender) {
            try {
                string fileName = CommonDialogUtil.Open(null, ServerManagerLibrary.Resources.SELECT_FILENAME_TITLE, I18NResources.SELECT_FILENAME_FILTER_ALL, ServerManager.Properties.Settings.Default.OpenPath, null);
                if (fileName == null) {
                    return;
                }

                FileInfo fileInfo = new FileInfo(fileName);

                ServerManager.Properties.Settings.Default.OpenPath = fileInfo.DirectoryName;
                ServerManager.Properties.Settings.Default.Save();

                Open(fileInfo.FullName, true);
            } catch (Exception ex) {
                Commands.DisplayException(ex);
            }
        }

        /// <summary>
        /// Menu event handler. It forwards to the command version, which ignores sender.
        /// </summary>
        private void Open(object sender, RoutedEventArgs e) {
            Open(sender);
        }

        /// <summary>
        /// Routed-command handler, same as the menu overload.
        /// </summary>
        private void Open(object sender, ExecutedRoutedEventArgs e) {
            Open(sender);
        }

        /// <summary>
        /// Dispatches on the extension, compared case-insensitively, so .EVTX matches .evtx.
        /// Container formats unwrap to a new file and recurse with true, so an unsupported inner
        /// file throws. For example, a .zip that decompresses to an .evtx file goes on to
        /// DisplayEvtXLog. The result is true once a viewer method is reached, even if the user
        /// then cancels its options dialog, and false when a container step is cancelled or yields
        /// no file.
        /// </summary>
        private bool Open(string fileName, bool throwOnUnsupportedExtension) {
            FileInfo fi = new FileInfo(fileName);
            if (string.Compare(fi.Extension, ".cbx", true) == 0 || string.Compare(fi.Extension, ".cbx2", true) == 0) {
                // The decryption dialog is modal and owned by the main window. Only an OK result
                // continues, with the decrypted OutputFileName.
                OpenEncryptedFileWindow w = new OpenEncryptedFileWindow(fi) { Owner = MainWindow.Instance };
                bool? result = w.ShowDialog();
                if (result.HasValue && result.Value == true) {
                    return Open(w.VM.OutputFileName, true);
                }
            } else if (string.Compare(fi.Extension, ".signed", true) == 0) {
                // Extraction goes to a temporary file. A blank result skips to the final return
                // false.
                string tempFileName = SignFileUtil.Extract(fileName);
                if (!string.IsNullOrWhiteSpace(tempFileName)) {
                    return Open(tempFileName, true);
                }
            }  else if (string.Compare(fi.Extension, ".zip", true) == 0) {
                try {
                    string tempFileName = XFile.Decompress(fileName);
                    if (!string.IsNullOrWhiteSpace(tempFileName)) {
                        return Open(tempFileName, true);
                    }
                } catch (InvalidDataException) {
                    OpenEncryptedFileWindow w = new OpenEncryptedFileWindow(fi) { Owner = MainWindow.Instance };
                    bool? result = w.ShowDialog();
                    if (result.HasValue && result.Value == true) {
                        return Open(w.VM.OutputFileName, true);
                    }
                }
            } else if (string.Compare(fi.Extension, ".evtx", true) == 0) {
                // Event-log and text-log files end the recursion. These branches return true
                // whatever the user does in the following options dialog.
                DisplayEvtXLog(fi);
                return true;
            } else if (string.Compare(fi.Extension, ".evt", true) == 0) {
                DisplayEvtLog(fi);
                return true;
            } else if (string.Compare(fi.Extension, ".csv", true) == 0 || string.Compare(fi.Extension, ".log", true) == 0 || string.Compare(fi.Extension, ".txt", true) == 0) {
                DisplayTextLog(fi);
                return true;
            } else if (throwOnUnsupportedExtension) {
                throw new Exception(ServerManagerLibrary.Resources.SELECT_FILENAME_FORMAT_NOT_SUPPORTED + "  " + ServerManagerLibrary.Resources.EXTENTION + ": " + fi.Extension);
            }

            return false;
        }

        /// <summary>
        /// A text log needs an entry pattern before it can be read. The dialog's Model and tail
        /// setting go to WatchTextLog, and cancelling opens nothing.
        /// </summary>
        private void DisplayTextLog(FileInfo fi) {
            SelectEntryPatternWindow w = new SelectEntryPatternWindow(fi) { Owner = MainWindow.Instance };
            bool? result = w.ShowDialog();
            if (result.HasValue && result.Value == true) {
                MainViewModel.Instance.WatchTextLog(fi, w.Model, w.VM.IsTailEnabled);
            }
        }

        /// <summary>
        /// The sender's type picks the action. Existing hosts, templates, reports, data providers
        /// and key values open as documents and return null. Actions, filters, schedules and directory services open a
        /// modal editor and return the edited clone. Selector view models create a new object. Any
        /// unmatched type returns null.
        /// </summary>
        private TreeNodeViewModel DisplayObjectModelProperties(object sender) {
            {
                // Each inner block scopes its own pattern variable, so the name vm can be reused
                // in the next block. Because every branch returns, the first matching type wins.
                if (sender is HostViewModel vm) {
                    MainViewModel.Instance.ViewDoc(vm);
                    return null;
                }
            }

            {
                if (sender is TemplateViewModel vm) {
                    MainViewModel.Instance.ViewDoc(vm);
                    return null;
                }
            }

            {
                if (sender is ReportViewModel vm) {
                    MainViewModel.Instance.ViewDoc(vm);
                    return null;
                }
            }

            // Data providers and key-value nodes share one branch, because ViewDoc takes the
            // common TreeNodeViewModel base.
            if (sender is DataProviderViewModel || sender is KeyValueTreeViewModel) {
                MainViewModel.Instance.ViewDoc((TreeNodeViewModel)sender);
                return null;
            }

            // A log-retention selector creates a retention template for all subtypes instead of
            // opening an existing object.
            if (sender is SelectLogRetentionsViewModel) {
                MainViewModel.Instance.CreateTemplate(sender, TemplateTypes.Retention, TemplateSubTypes.All);
                return null;
            }

            // An existing action and an action selector both go to DisplayActionProperties, which
            // tells them apart when it builds the editable copy.
            if (sender is ActionViewModel) {
                return DisplayActionProperties(sender);
            }
            if (sender is SelectActionsViewModel) {
                return DisplayActionProperties(sender);
            }

            if (sender is FilterViewModel) {
                return DisplayFilterProperties(sender);
            }
            if (sender is SelectFilterViewModel || sender is SelectProximityFilterViewModel) {
                return DisplayFilterProperties(sender);
            }
            if (sender is SelectFiltersViewModel) {
                return DisplayFilterProperties(sender);
            }

            if (sender is ScheduleViewModel) {
                return DisplayScheduleProperties(sender);
            }
            if (sender is SelectScheduleViewModel || sender is SelectErrorScheduleViewModel) {
                return DisplayScheduleProperties(sender);
            }

            if (sender is DirectoryServiceViewModel) {
                return DisplayDirectoryServiceProperties(sender);
            }
            if (sender is SelectDirectoryServiceViewModel) {
                return DisplayDirectoryServiceProperties(sender);
            }

            {
                // Host creation returns the new HostViewModel, which is a TreeNodeViewModel, so
                // the selector receives the created host.
                if (sender is SelectHostsViewModel) {
                    return CreateHostEx(sender);
                }
            }

            {
                // Host, template and report group selectors all share CreateGroup, which passes
                // sender to the group dialog.
                if (sender is SelectHostGroupsViewModel) {
                    return CreateGroup(sender);
                }
            }

            {
                // A template selector creates a monitor template with the scan subtype. The
                // created template is not returned here.
                if (sender is SelectTemplatesViewModel) {
                    MainViewModel.Instance.CreateTemplate(sender, TemplateTypes.Monitor, TemplateSubTypes.Scan);
                    return null;
                }
            }

            {
                if (sender is SelectTemplateGroupsViewModel) {
                    return CreateGroup(sender);
                }
            }

            if (sender is SelectReportGroupsViewModel) {
                return CreateGroup(sender);
            }

            return null;
        }

        /// <summary>
        /// Unlike DisplayObjectModelProperties, this always opens a document and never a modal
        /// properties window. Existing objects are viewed, and selectors start creating a new
        /// object. The else-if chain stops at the first match, and other types are ignored.
        /// </summary>
        private void DisplayObjectModelDocProperties(object sender) {
            if (sender is HostViewModel) {
                MainViewModel.Instance.ViewDoc((HostViewModel)sender);
            } else if (sender is TemplateViewModel) {
                MainViewModel.Instance.ViewDoc((TemplateViewModel)sender);
            } else if (sender is SelectTemplatesViewModel) {
                // A template selector here passes TemplateTypes.All with a null subtype, rather
                // than the monitor scan subtype used in DisplayObjectModelProperties.
                MainViewModel.Instance.CreateTemplate(sender, TemplateTypes.All, null);
            } else if (sender is ReportViewModel) {
                MainViewModel.Instance.ViewDoc((ReportViewModel)sender);
            } else if (sender is SelectReportsViewModel) {
                MainViewModel.Instance.CreateReport(sender);
            } else if (sender is ActionViewModel) {
                MainViewModel.Instance.ViewDoc((ActionViewModel)sender);
            } else if (sender is SelectActionsViewModel) {
                MainViewModel.Instance.CreateAction(sender as SelectActionsViewModel);
            } else if (sender is FilterViewModel) {
                MainViewModel.Instance.ViewDoc((FilterViewModel)sender);
            } else if (sender is SelectFiltersViewModel) {
                MainViewModel.Instance.CreateFilter(sender as SelectFiltersViewModel);
            }
        }

        /// <summary>
        /// Both event overloads ignore their arguments and act on the explorer's current selection.
        /// </summary>
        private void Delete(object sender, ExecutedRoutedEventArgs e) {
            Delete().FireAndForget();
        }

        private void Delete(object sender, RoutedEventArgs e) {
            Delete().FireAndForget();
        }

        /// <summary>
        /// Uses the explorer's selected item, not the sender. With no selection nothing happens,
        /// otherwise the item goes to DeletePrompt and that call is awaited.
        /// </summary>
        private async Task Delete() {
            var selectedItem = MainViewModel.Instance.ExplorerViewModel.SelectedItem;
            if (selectedItem != null) {
                await MainViewModel.Instance.DeletePrompt(selectedItem);
            }
        }
        #endregion

        #region Help
        /// <summary>
        /// The About dialog is modal, owned by the main window, and any error is shown as a toast.
        /// </summary>
        private void About(object sender, RoutedEventArgs e) {
            try {
                AboutWindow w = new AboutWindow { Owner = MainWindow.Instance };
                w.ShowDialog();
            } catch (Exception ex) {
                Commands.DisplayException(ex);
            }
        }

        /// <summary>
        /// The menu path passes true so the update check knows the user started it.
        /// </summary>
        private void CheckForUpdate(object sender, RoutedEventArgs e) {
            CheckForUpdate(true);
        }

        /// <summary>
        /// The VersionUpdater is created and not stored. It reports a newer version through the
        /// OnNewVersionAvailable callback, and the debug line marks the start of the check in the
        /// log.
        /// </summary>
        void CheckForUpdate(bool calledByUser) {
            try {
                Logger.Instance.Log(Level.Debug, "--------------------Update 2---------------------");
                new VersionUpdater(ProductComponents.ServerManager, true, calledByUser, OnNewVersionAvailable, MainViewModel.Instance.Logger, true);
            } catch (Exception ex) {
                Commands.DisplayException(ex);
            }
        }

        DownloadLatestVersionWindow downloadLatestVersionWindow;
        /// <summary>
        /// Only a Yes answer opens the modal download dialog. The window is kept in a field, and
        /// its owner is the application's main window rather than MainWindow.Instance.
        /// </summary>
        public void OnNewVersionAvailable(VersionUpdater versionUpdater) {
            if (MessageBoxResult.Yes==MessageBoxUtil.AskQuestion(ServerManagerLibrary.Resources.UPDATE_PROMPT)) {
                downloadLatestVersionWindow = new DownloadLatestVersionWindow(versionUpdater) { Owner = Application.Current.MainWindow };
                downloadLatestVersionWindow.ShowDialog();
            }
        }

        /// <summary>
        /// Opens the help topic named "Introduction", and a failure shows a toast.
        /// </summary>
        private void Contents(object sender, RoutedEventArgs e) {
            try {
                HelpProvider.ShowHelpTopic("Introduction");
            } catch (Exception ex) {
                Commands.DisplayException(ex);
            }
        }

        /// <summary>
        /// Shuts down the whole application, not just this control. Any exception from the shutdown
        /// call is shown as a toast.
        /// </summary>
        private void Exit(object sender, RoutedEventArgs e) {
            try {
                Application.Current.Shutdown();
            } catch (Exception ex) {
                Commands.DisplayException(ex);
            }
        }

        /// <summary>
        /// Opens the document for importing from the earlier product version. The menu item is made
        /// visible during startup.
        /// </summary>
        private void ImportServerManager2018(object sender, RoutedEventArgs e) {
            try {
                MainViewModel.Instance.DisplayServerManager2018Doc();
            } catch (Exception ex) {
                Commands.DisplayException(ex);
            }
        }
        #endregion

        #region Hosts
        /// <summary>
        /// An existing host opens as a document. Any other sender, a group or a menu item, goes to
        /// the add-host dialog, which uses the group as parent when there is one.
        /// </summary>
        private void ConfigureHost(object sender) {
            try {
                HostViewModel hostVM = sender as HostViewModel;
                if (hostVM != null) {
                    MainViewModel.Instance.ViewDoc(hostVM);
                } else {
                    CreateHostEx(sender);
                }
            } catch (Exception ex) {
                Commands.DisplayException(ex);
            }
        }

        /// <summary>
        /// A menu-item sender is neither a host nor a group, so the new host goes under the root
        /// host collection.
        /// </summary>
        private void AddHost(object sender, RoutedEventArgs e) {
            ConfigureHost(sender);
        }

        private void AddHost(object sender, ExecutedRoutedEventArgs e) {
            ConfigureHost(sender);
        }

        /// <summary>
        /// The parent is the sender group, or the root host collection for any other sender. The
        /// dialog's VM is returned only on OK, and null is returned on cancel or after an error has
        /// been shown as a toast.
        /// </summary>
        private HostViewModel CreateHostEx(object sender) {
            try {
                TreeNodeViewModel parent;
                GroupViewModel group = sender as GroupViewModel;
                if (group != null) {
                    parent = group;
                } else {
                    parent = MainViewModel.Instance.HostVMs;
                }

                Views.AddHostWindow w = new Views.AddHostWindow(parent) { Owner = MainWindow.Instance };
                bool? result = w.ShowDialog();
                if (result!=null && result.HasValue && result.Value == true) {
                    return w.VM;
                }
            } catch (Exception ex) {
                Commands.DisplayException(ex);
            }

            return null;
        }

        /// <summary>
        /// The Active Directory browser gets the sender, while the network browser below is always
        /// given null.
        /// </summary>
        private void BrowseActiveDirectory(object sender) {
            Views.BrowseADWindow w = new Views.BrowseADWindow(sender) { Owner = MainWindow.Instance };
            w.ShowDialog();
        }

        private void BrowseNetwork(object sender) {
            Views.BrowseNetworkWindow w = new Views.BrowseNetworkWindow(null) { Owner = MainWindow.Instance };
            w.ShowDialog();
        }
        #endregion

        #region Templates
        /// <summary>
        /// An existing template opens directly. Otherwise a new template with an empty model is
        /// placed under the sender group, or under the root collection for any other sender, and
        /// opened as a document.
        /// </summary>
        private void ConfigureTemplate(object sender) {
            try {
                TemplateViewModel vm = sender as TemplateViewModel;
                if (vm == null) {
                    // A group of another kind, such as a host group, gives null here, so the new
                    // template goes to the root collection.
                    TreeNodeViewModel parent = sender as TemplateGroupViewModel;
                    if (parent == null) {
                        parent = MainViewModel.Instance.TemplateVMs;
                    }
                    vm = new TemplateViewModel(parent, new TemplateModel(), false);
                }
                MainViewModel.Instance.ViewDoc(vm);
            } catch (Exception ex) {
                Commands.DisplayException(ex);
            }
        }
        #endregion

        #region Reports
        /// <summary>
        /// Same pattern as templates: an existing report opens as is, otherwise a new empty report
        /// is made under the report group or the root collection.
        /// </summary>
        private void ConfigureReport(object sender) {
            try {
                ReportViewModel vm = sender as ReportViewModel;
                if (vm == null) {
                    TreeNodeViewModel parent = sender as ReportGroupViewModel;
                    if (parent == null) {
                        parent = MainViewModel.Instance.ReportVMs;
                    }
                    vm = new ReportViewModel(parent, new ReportModel(), false);
                }
                MainViewModel.Instance.ViewDoc(vm);
            } catch (Exception ex) {
                Commands.DisplayException(ex);
            }
        }
        #endregion

        #region Filters
        /// <summary>
        /// Same pattern for filters. A new filter gets an empty model and is created with true as
        /// its last argument, as actions and schedules are.
        /// </summary>
        private void ConfigureFilter(object sender) {
            try {
                FilterViewModel vm = sender as FilterViewModel;
                if (vm == null) {
                    TreeNodeViewModel parent = sender as FilterGroupViewModel;
                    if (parent == null) {
                        parent = MainViewModel.Instance.FilterVMs;
                    }
                    vm = new FilterViewModel(parent, new FilterModel(), true);
                }
                MainViewModel.Instance.ViewDoc(vm);
            } catch (Exception ex) {
                Commands.DisplayException(ex);
            }
        }

        /// <summary>
        /// Edits an independent copy, so cancelling leaves the tree untouched. On OK an existing
        /// filter's model receives the edited values, and the copy then takes the original model
        /// instance, so the returned view model shares its model with the tree. A new filter is
        /// returned with its fresh model. A group sender is expanded so the new item can be seen.
        /// Cancel or an error returns null.
        /// </summary>
        private FilterViewModel DisplayFilterProperties(object sender) {
            try {
                FilterViewModel clone = GetEditableFilterViewModel(sender, MainViewModel.Instance.FilterVMs);
                FilterPropertiesDocViewModel vm = new FilterPropertiesDocViewModel(clone.Model);
                bool? result = new Views.ObjectPropertiesWindowEx(vm) { Owner = MainWindow.Instance }.ShowDialog();
                if (result!=null && result.HasValue && result.Value == true) {
                    FilterViewModel vm2 = sender as FilterViewModel;
                    if (vm2 != null) {
                        vm2.Model.Copy(vm.Model);
                        clone.Model = vm2.Model;
                    }

                    GroupViewModel vm3 = sender as GroupViewModel;
                    if (vm3 != null) {
                        vm3.IsExpanded = true;
                    }
                    return clone;
                }
            } catch (Exception ex) {
                Commands.DisplayException(ex);
            }

            return null;
        }

        /// <summary>
        /// An existing filter is deep-copied with the copy constructor. Otherwise the type defaults
        /// to Eventlog unless a filter selector or proximity selector supplies one. A group sender
        /// pre-assigns the new model to that group, so a group with Id 7 gives a new event-log
        /// filter already listed in group 7.
        /// </summary>
        private FilterViewModel GetEditableFilterViewModel(object sender, TreeNodeViewModel parent) {
            FilterModel clonedModel;
            FilterViewModel viewModel = sender as FilterViewModel;
            if (viewModel != null) {
                clonedModel = new FilterModel(viewModel.Model);
            } else {
                FilterTypes type = FilterTypes.Eventlog;
                SelectFilterViewModel selectVM = sender as SelectFilterViewModel;
                if (selectVM != null) {
                    type = selectVM.FilterType;
                } else {
                    SelectProximityFilterViewModel selectProxVm = sender as SelectProximityFilterViewModel;
                    if (selectProxVm != null) {
                        type = selectProxVm.FilterType;
                    }
                }
                clonedModel = new FilterModel(type);

                GroupViewModel groupVm = sender as GroupViewModel;
                if (groupVm != null) {
                    clonedModel.GroupAssignmentsModel.AddId(groupVm.Id);
                }
            }
            return new FilterViewModel(parent, clonedModel, true);
        }

        private void CreateFilter(object sender, RoutedEventArgs e) {
            ConfigureFilter(sender);
        }

        /// <summary>
        /// No dialog is shown. An existing criteria view model is returned unchanged, and otherwise
        /// a new one wraps an empty criteria model. The cursor is reset in the finally block on
        /// every path.
        /// </summary>
        private EventLogFilterCriteriaViewModel ConfigureEventLogFilterCriteria(object sender) {
            try {
                EventLogFilterCriteriaViewModel vm = sender as EventLogFilterCriteriaViewModel;
                if (vm == null) {
                    vm = new EventLogFilterCriteriaViewModel(new EventLogFilterCriteriaModel());
                }
                return vm;
            } catch (Exception ex) {
                Commands.DisplayException(ex);
            } finally {
                Cursor = Cursors.Arrow;
            }
            return null;
        }

        /// <summary>
        /// Same as the event-log version, for syslog criteria.
        /// </summary>
        private SyslogFilterCriteriaViewModel ConfigureSimpleSyslogFilterCriteria(object sender) {
            try {
                SyslogFilterCriteriaViewModel vm = sender as SyslogFilterCriteriaViewModel;
                if (vm == null) {
                    vm = new SyslogFilterCriteriaViewModel(new SyslogFilterCriteriaModel());
                }
                return vm;
            } catch (Exception ex) {
                Commands.DisplayException(ex);
            } finally {
                Cursor = Cursors.Arrow;
            }
            return null;
        }

        /// <summary>
        /// Same as the event-log version, for text-log criteria.
        /// </summary>
        private TextLogFilterCriteriaViewModel ConfigureSimpleTextLogFilterCriteria(object sender) {
            try {
                TextLogFilterCriteriaViewModel vm = sender as TextLogFilterCriteriaViewModel;
                if (vm == null) {
                    vm = new TextLogFilterCriteriaViewModel(new TextLogFilterCriteriaModel());
                }
                return vm;
            } catch (Exception ex) {
                Commands.DisplayException(ex);
            } finally {
                Cursor = Cursors.Arrow;
            }
            return null;
        }

        /// <summary>
        /// The dialog is built from the sender, which holds the selected entries. It returns the
        /// filter made from them on OK, and null on cancel or error.
        /// </summary>
        private FilterViewModel FilterSelectedEntries(object sender) {
            try {
                FilterSelectedEntriesWindow w = new FilterSelectedEntriesWindow(sender) { Owner = MainWindow.Instance };
                bool? result = w.ShowDialog();
                if (result!=null && result.HasValue && result.Value == true) {
                    return w.FilterVM;
                }
            } catch (Exception ex) {
                Commands.DisplayException(ex);
            }

            return null;
        }
        #endregion

        #region Actions
        /// <summary>
        /// Same pattern as filters. An existing action opens, otherwise a new empty action goes
        /// under the action group or the root collection.
        /// </summary>
        private void ConfigureAction(object sender) {
            try {
                ActionViewModel vm = sender as ActionViewModel;
                if (vm == null) {
                    TreeNodeViewModel parent = sender as ActionGroupViewModel;
                    if (parent == null) {
                        parent = MainViewModel.Instance.ActionVMs;
                    }
                    vm = new ActionViewModel(parent, new ActionModel(), true);
                }
                MainViewModel.Instance.ViewDoc(vm);
            } catch (Exception ex) {
                Commands.DisplayException(ex);
            }
        }

        /// <summary>
        /// Same copy, edit and copy-back steps as DisplayFilterProperties, using the action
        /// properties document view model.
        /// </summary>
        private ActionViewModel DisplayActionProperties(object sender) {
            try {
                ActionViewModel clone = GetEditableActionViewModel(sender, MainViewModel.Instance.ActionVMs);
                ActionPropertiesDocViewModel vm = new ActionPropertiesDocViewModel(clone.Model);

                bool? result = new Views.ObjectPropertiesWindowEx(vm) { Owner = MainWindow.Instance }.ShowDialog();
                if (result!=null && result.HasValue && result.Value == true) {
                    ActionViewModel vm2 = sender as ActionViewModel;
                    if (vm2 != null) {
                        vm2.Model.Copy(vm.Model);
                        clone.Model = vm2.Model;
                    }

                    GroupViewModel vm3 = sender as GroupViewModel;
                    if (vm3 != null) {
                        vm3.IsExpanded = true;
                    }
                    return clone;
                }
            } catch (Exception ex) {
                Commands.DisplayException(ex);
            }

            return null;
        }

        /// <summary>
        /// New actions always start as ActionTypes.Snmp, because no selector supplies a type here.
        /// A group sender pre-assigns the new action to that group's Id.
        /// </summary>
        private ActionViewModel GetEditableActionViewModel(object sender, TreeNodeViewModel parent) {
            ActionModel model;
            ActionViewModel viewModel = sender as ActionViewModel;
            if (viewModel != null) {
                model = new ActionModel(viewModel.Model);
            } else {
                model = new ActionModel(ActionTypes.Snmp);
                GroupViewModel vm = sender as GroupViewModel;
                if (vm != null) {
                    model.GroupAssignmentsModel.AddId(vm.Id);
                }
            }
            return new ActionViewModel(parent, model, true);
        }

        private void CreateAction(object sender, RoutedEventArgs e) {
            ConfigureAction(sender);
        }
        #endregion

        #region Schedules
        /// <summary>
        /// Same pattern for schedules, with the new schedule under the schedule group or the root
        /// collection.
        /// </summary>
        private void ConfigureSchedule(object sender) {
            try {
                ScheduleViewModel vm = sender as ScheduleViewModel;
                if (vm == null) {
                    TreeNodeViewModel parent = sender as ScheduleGroupViewModel;
                    if (parent == null) {
                        parent = MainViewModel.Instance.ScheduleVMs;
                    }
                    vm = new ScheduleViewModel(parent, new ScheduleModel(), true);
                }
                MainViewModel.Instance.ViewDoc(vm);
            } catch (Exception ex) {
                Commands.DisplayException(ex);
            }
        }

        /// <summary>
        /// The properties window edits the copy directly, so the copy-back reads clone.Model, not a
        /// separate document model. After that, clone takes the original model instance, as the
        /// filter and action versions do.
        /// </summary>
        private ScheduleViewModel DisplayScheduleProperties(object sender) {
            try {
                ScheduleViewModel clone = GetEditableScheduleViewModel(sender, MainViewModel.Instance.ScheduleVMs);
                bool? result = new Views.ObjectPropertiesWindow(clone, clone.Model) { Owner = MainWindow.Instance }.ShowDialog();
                if (result!=null && result.HasValue && result.Value == true) {
                    ScheduleViewModel vm = sender as ScheduleViewModel;
                    if (vm != null) {
                        vm.Model.Copy(clone.Model);
                        clone.Model = vm.Model;
                    }

                    GroupViewModel vm3 = sender as GroupViewModel;
                    if (vm3 != null) {
                        vm3.IsExpanded = true;
                    }

                    return clone;
                }
            } catch (Exception ex) {
                Commands.DisplayException(ex);
            }

            return null;
        }

        /// <summary>
        /// For a schedule selector inside a general tab, the first template in that tab's Models
        /// that does not support scanning switches the new schedule to OnStatusMonitoring, and the
        /// loop stops there. For example, Models holding a scan-capable template and then one that
        /// cannot scan gives OnStatusMonitoring. Models that are not templates are skipped.
        /// </summary>
        private ScheduleViewModel GetEditableScheduleViewModel(object sender, TreeNodeViewModel parent) {
            ScheduleModel clonedModel;
            ScheduleViewModel viewModel = sender as ScheduleViewModel;
            if (viewModel != null) {
                clonedModel = new ScheduleModel(viewModel.Model);
            } else {
                clonedModel = new ScheduleModel();
                SelectScheduleViewModel selectVM = sender as SelectScheduleViewModel;
                if (selectVM != null) {
                    GeneralTabViewModel vm = selectVM.ParentVM as GeneralTabViewModel;
                    if (vm != null) {
                        foreach (BaseExecutableModel param in vm.Models) {
                            TemplateModel templateModel = param as TemplateModel;
                            if (templateModel != null && !templateModel.SupportsScan) {
                                clonedModel.Type = ScheduleTypes.OnStatusMonitoring;
                                break;
                            }
                        }
                    }
                }

                // A group sender pre-assigns the new schedule to that group's Id, as with filters
                // and actions.
                GroupViewModel groupVm = sender as GroupViewModel;
                if (groupVm != null) {
                    clonedModel.GroupAssignmentsModel.AddId(groupVm.Id);
                }
            }
            return new ScheduleViewModel(parent, clonedModel, true);
        }

        private void CreateSchedule(object sender, RoutedEventArgs e) {
            ConfigureSchedule(sender);
        }

        /// <summary>
        /// The exclusion dialog is given the sender. Only an OK result returns its view model, and
        /// otherwise the result is null.
        /// </summary>
        private DayTimeExclusionsViewModel ConfigureExclusion(object sender) {
            try {
                Views.AddScheduleExclusionWindow w = new Views.AddScheduleExclusionWindow(sender) { Owner = MainWindow.Instance };
                bool? result = w.ShowDialog();
                if (result.HasValue && result.Value) {
                    return w.VM;
                }
            } catch (Exception ex) {
                Commands.DisplayException(ex);
            }

            return null;
        }
        #endregion

        #region KeyValues
        /// <summary>
        /// Same pattern for key values, with the new entry under the key-value group or the root
        /// collection.
        /// </summary>
        private void ConfigureKeyValue(object sender) {
            try {
                KeyValueTreeViewModel vm = sender as KeyValueTreeViewModel;
                if (vm == null) {
                    TreeNodeViewModel parent = sender as KeyValueGroupViewModel;
                    if (parent == null) {
                        parent = MainViewModel.Instance.KeyValueVMs;
                    }
                    vm = new KeyValueTreeViewModel(parent, new KeyValueModel(), true);
                }
                MainViewModel.Instance.ViewDoc(vm);
            } catch (Exception ex) {
                Commands.DisplayException(ex);
            }
        }

        private void CreateKeyValue(object sender, RoutedEventArgs e) {
            ConfigureKeyValue(sender);
        }
        #endregion

        #region DataProviders
        /// <summary>
        /// Data providers have no group parent here. A new provider always goes under the root
        /// collection.
        /// </summary>
        private void ConfigureDataProvider(object sender) {
            try {
                DataProviderViewModel vm = sender as DataProviderViewModel;
                if (vm == null) {
                    vm = new DataProviderViewModel(MainViewModel.Instance.DataProviderVMs, new DataProviderModel(), true);
                }
                MainViewModel.Instance.ViewDoc(vm);
            } catch (Exception ex) {
                Commands.DisplayException(ex);
            }
        }

        private void CreateDataProvider(object sender, RoutedEventArgs e) {
            ConfigureDataProvider(sender);
        }
        #endregion

        #region DirectoryServices
        /// <summary>
        /// Directory services also always go under the root collection when created.
        /// </summary>
        private void ConfigureDirectoryService(object sender) {
            try {
                DirectoryServiceViewModel vm = sender as DirectoryServiceViewModel;
                if (vm == null) {
                    vm = new DirectoryServiceViewModel(MainViewModel.Instance.DirectoryServiceVMs, new DirectoryServiceModel(), true);
                }
                MainViewModel.Instance.ViewDoc(vm);
            } catch (Exception ex) {
                Commands.DisplayException(ex);
            }
        }

        /// <summary>
        /// Same copy, edit and copy-back steps as schedules, with the properties window editing
        /// clone.Model directly.
        /// </summary>
        private DirectoryServiceViewModel DisplayDirectoryServiceProperties(object sender) {
            try {
                DirectoryServiceViewModel clone = GetEditableDirectoryServiceViewModel(sender, MainViewModel.Instance.DirectoryServiceVMs);
                bool? result = new Views.ObjectPropertiesWindow(clone, clone.Model) { Owner = MainWindow.Instance }.ShowDialog();
                if (result!=null && result.HasValue && result.Value == true) {
                    DirectoryServiceViewModel vm = sender as DirectoryServiceViewModel;
                    if (vm != null) {
                        vm.Model.Copy(clone.Model);
                        clone.Model = vm.Model;
                    }

                    GroupViewModel vm3 = sender as GroupViewModel;
                    if (vm3 != null) {
                        vm3.IsExpanded = true;
                    }

                    return clone;
                }
            } catch (Exception ex) {
                Commands.DisplayException(ex);
            }

            return null;
        }

        /// <summary>
        /// A new directory service gets a default model with no group assignment. Group senders are
        /// not checked here, unlike filters, actions and schedules.
        /// </summary>
        private DirectoryServiceViewModel GetEditableDirectoryServiceViewModel(object sender, TreeNodeViewModel parent) {
            DirectoryServiceModel clonedModel;
            DirectoryServiceViewModel viewModel = sender as DirectoryServiceViewModel;
            if (viewModel != null) {
                clonedModel = new DirectoryServiceModel(viewModel.Model);
            } else {
                clonedModel = new DirectoryServiceModel();
            }
            return new DirectoryServiceViewModel(parent, clonedModel, true);
        }

        private void CreateDirectoryService(object sender, RoutedEventArgs e) {
            ConfigureDirectoryService(sender);
        }
        #endregion

        #region AutoConfigs
        /// <summary>
        /// New auto-configs always go under the root auto-config collection.
        /// </summary>
        private void ConfigureAutoConfig(object sender) {
            try {
                AutoConfigViewModel vm = sender as AutoConfigViewModel;
                if (vm == null) {
                    vm = new AutoConfigViewModel(MainViewModel.Instance.AutoConfigVMs, new AutoConfigModel(), true);
                }
                MainViewModel.Instance.ViewDoc(vm);
            } catch (Exception ex) {
                Commands.DisplayException(ex);
            }
        }
        #endregion

        #region Templates
        /// <summary>
        /// The log type comes from an existing assignment, or from a one-element object array whose
        /// item must be a LogTypes, and otherwise stays None. For example, an array holding
        /// LogTypes.Syslog opens an empty syslog assignment dialog. An array item of another type
        /// throws on the cast and is shown as a toast.
        /// </summary>
        private FilterActionViewModel ConfigureFilterAction(object sender) {
            try {
                FilterActionViewModel vm = sender as FilterActionViewModel;
                LogTypes logType = vm != null ? vm.LogType : LogTypes.None;

                if (vm == null) {
                    object[] parameters = sender as object[];
                    if (parameters != null && parameters.Length==1) {
                        logType = (LogTypes)parameters[0];
                    }
                }

                FilterActionAssignmentWindow w = new FilterActionAssignmentWindow(vm, logType) { Owner = MainWindow.Instance };
                bool? result = w.ShowDialog();
                if (result!=null && result.HasValue && result.Value == true) {
                    return w.VM;
                }
            } catch (Exception ex) {
                Commands.DisplayException(ex);
            } finally {
                Cursor = Cursors.Arrow;
            }

            return null;
        }

        /// <summary>
        /// Lets the user pick consolidation templates. The list of picked templates is returned on
        /// OK, and null on cancel or error.
        /// </summary>
        private List<TemplateViewModel> AssignRetentionToConsolidation(object sender) {
            try {
                SelectObjectsViewModel<TemplateViewModel> vm = new SelectObjectsViewModel<TemplateViewModel>(TemplateSubTypes.Consolidation);
                bool? result = new Views.SelectObjectsWindow(vm) { Owner = MainWindow.Instance }.ShowDialog();

                // The null check comes first, so the cast of result to bool cannot throw.
                if (result != null && (bool)result) {
                    return vm.SelectedObjectVMs;
                }
            } catch (Exception ex) {
                Commands.DisplayException(ex);
            } finally {
                Cursor = Cursors.Arrow;
            }

            return null;
        }

        /// <summary>
        /// Runs only for a template sender. The chosen hosts are assigned through MainViewModel
        /// only when the dialog returns OK, and the cursor is reset in every case.
        /// </summary>
        private async Task AssignHostsToTemplate(object sender) {
            try {
                TemplateViewModel vm = sender as TemplateViewModel;
                if (vm != null) {
                    SelectObjectsViewModel<HostViewModel> selectHostVMs = new SelectObjectsViewModel<HostViewModel>(ExplorerObjectTypes.Host, true);
                    bool? result = new Views.SelectObjectsWindow(selectHostVMs) { Owner = MainWindow.Instance }.ShowDialog();
                    if (result != null && (bool)result) {
                        await MainViewModel.Instance.AssignHostsToTemplate(vm, selectHostVMs.SelectedObjectVMs, true);
                    }
                }
            } catch (Exception ex) {
                Commands.DisplayException(ex);
            } finally {
                Cursor = Cursors.Arrow;
            }
        }

        /// <summary>
        /// The reverse of AssignHostsToTemplate: a host sender picks templates to assign to itself.
        /// </summary>
        private async Task AssignTemplatesToHost(object sender) {
            try {
                HostViewModel vm = sender as HostViewModel;
                if (vm != null) {
                    SelectObjectsViewModel<TemplateViewModel> selectVM = new SelectObjectsViewModel<TemplateViewModel>(ExplorerObjectTypes.Template, true);
                    bool? result = new Views.SelectObjectsWindow(selectVM) { Owner = MainWindow.Instance }.ShowDialog();
                    if (result != null && (bool)result) {
                        await MainViewModel.Instance.AssignTemplatesToHost(vm, selectVM.SelectedObjectVMs, true);
                    }
                }
            } catch (Exception ex) {
                Commands.DisplayException(ex);
            }
        }

        /// <summary>
        /// The sender host is the source, and the hosts picked in the dialog are the targets handed
        /// to AssignObjectsToHosts.
        /// </summary>
        private async Task CopyAssignmentsToHost(object sender) {
            try {
                HostViewModel vm = sender as HostViewModel;
                if (vm != null) {
                    SelectObjectsViewModel<HostViewModel> vm2 = new SelectObjectsViewModel<HostViewModel>(ExplorerObjectTypes.Host, true);
                    bool? result = new Views.SelectObjectsWindow(vm2) { Owner = MainWindow.Instance }.ShowDialog();
                    if (result != null && (bool)result) {
                        await MainViewModel.Instance.AssignObjectsToHosts(vm, vm2.SelectedObjectVMs);
                    }
                }
            } catch (Exception ex) {
                Commands.DisplayException(ex);
            }
        }
        #endregion

        #region Reports
        /// <summary>
        /// Runs only for a report sender, and picked hosts are assigned on OK.
        /// </summary>
        private async Task AssignHostsToReport(object sender) {
            try {
                ReportViewModel vm = sender as ReportViewModel;
                if (vm != null) {
                    SelectObjectsViewModel<HostViewModel> selectHostVMs = new SelectObjectsViewModel<HostViewModel>(ExplorerObjectTypes.Host, true);
                    bool? result = new Views.SelectObjectsWindow(selectHostVMs) { Owner = MainWindow.Instance }.ShowDialog();
                    if (result != null && (bool)result) {
                        await MainViewModel.Instance.AssignHostsToReport(vm, selectHostVMs.SelectedObjectVMs);
                    }
                }
            } catch (Exception ex) {
                Commands.DisplayException(ex);
            } finally {
                Cursor = Cursors.Arrow;
            }
        }

        /// <summary>
        /// Exceptions are not caught here. They surface through the returned task, while the
        /// finally block still resets the cursor.
        /// </summary>
        private async Task AssignReportsToHost(object sender) {
            try {
                HostViewModel vm = sender as HostViewModel;
                if (vm != null) {
                    SelectObjectsViewModel<ReportViewModel> selectVM = new SelectObjectsViewModel<ReportViewModel>(ExplorerObjectTypes.Report, true);
                    bool? result = new Views.SelectObjectsWindow(selectVM) { Owner = MainWindow.Instance }.ShowDialog();
                    if (result != null && (bool)result) {
                        await MainViewModel.Instance.AssignReportsToHost(vm, selectVM.SelectedObjectVMs, true);
                    }
                }
            } finally {
                Cursor = Cursors.Arrow;
            }
        }
        #endregion

        #region EVT to EVTX
        /// <summary>
        /// Hands the import of old-format event log files to MainViewModel, and errors are shown as
        /// toasts.
        /// </summary>
        private void ImportEVTs(object sender, RoutedEventArgs e) {
            try {
                MainViewModel.Instance.ImportEvtFiles();
            } catch (Exception ex) {
                Commands.DisplayException(ex);
            }
        }

        /// <summary>
        /// Shows the dialog again until a selection no longer mixes .evt and .evtx files. For
        /// example, picking a.evt and b.evtx shows an information toast and reopens the dialog,
        /// while a.evt and c.evt is returned. Files with other extensions set neither flag.
        /// Cancelling returns null.
        /// </summary>
        public string[] GetEvtFilenames(object sender) {
            try {
                string[] filenames = null;
                while (true) {
                    OpenFileDialog dlg = new OpenFileDialog {
                        CheckFileExists = true,
                        CheckPathExists = true,
                        Filter = I18NResources.SELECT_FILENAME_FILTER_EVTX,
                        FilterIndex = 0,
                        Multiselect = true,
                        Title = ServerManagerLibrary.Resources.SELECT_FILENAME_EVTX_TITLE,
                        InitialDirectory = ServerManager.Properties.Settings.Default.EvtPath,
                    };

                    bool? result = dlg.ShowDialog();

                    if (result != true) {
                        return null;
                    }

                    // The loop breaks after its first pass, so only the folder of the first
                    // selected file is remembered.
                    foreach (string filename in dlg.FileNames) {
                        FileInfo fi = new FileInfo(filename);
                        ServerManager.Properties.Settings.Default.EvtPath = fi.Directory.FullName;
                        ServerManager.Properties.Settings.Default.Save();
                        break;
                    }

                    bool containsEvt = false;
                    bool containsEvtx = false;
                    foreach (string filename in dlg.FileNames) {
                        FileInfo fi = new FileInfo(filename);
                        if (string.Compare(fi.Extension, ".evt", true) == 0) {
                            containsEvt = true;
                        } else if (string.Compare(fi.Extension, ".evtx", true) == 0) {
                            containsEvtx = true;
                        }
                    }

                    if (containsEvt && containsEvtx) {
                        // The null-coalescing guard keeps a missing resource string from passing
                        // null to the toast.
                        Commands.DisplayInformation(ServerManagerLibrary.Resources.SELECT_FILENAME_FORMAT_NOT_SUPPORTED ?? "");
                    } else {
                        filenames = dlg.FileNames;
                        break;
                    }
                }

                return filenames;
            } catch (Exception ex) {
                Commands.DisplayException(ex);
            }

            return null;
        }

        /// <summary>
        /// A null or empty name, or an extension other than .evt or .evtx, returns null. Each
        /// parser is disposed by its using block once the first host has been read. A parse error
        /// shows a toast and returns null.
        /// </summary>
        public string GetEvtHost(object sender) {
            string result = null;
            try {
                string filename = sender as string;
                if (string.IsNullOrEmpty(filename)) {
                    return null;
                }

                FileInfo fi = new FileInfo(filename);
                if (string.Compare(fi.Extension, ".evt", true) == 0) {
                    using (EvtParser evtParser = new EvtParser(null, filename)) {
                        result = evtParser.GetFirstHost();
                    }
                } else if (string.Compare(fi.Extension, ".evtx", true) == 0) {
                    using(EvtXParser evtParser = new EvtXParser(filename)) {
                        result = evtParser.GetFirstHost();
                    }
                }
            } catch (Exception ex) {
                Commands.DisplayException(ex);
            }

            return result;
        }

        #endregion

        #region Monitors
        /// <summary>
        /// Opens a folder picker that starts at the remembered EvtPath. The chosen folder is not
        /// written back to settings. Null is returned on error.
        /// </summary>
        public string GetEvtxBackupPath() {
            try {
                return CommonDialogUtil.SelectFolder(Window.GetWindow(this), Properties.Settings.Default.EvtPath);
            } catch (Exception ex) {
                Commands.DisplayException(ex);
            }

            return null;
        }

        /// <summary>
        /// A bool sender sets whether paging can be chosen, and any other sender leaves it enabled.
        /// The dialog's VM is returned on OK and null otherwise. There is no catch, so dialog
        /// errors reach the caller.
        /// </summary>
        public EventLogViewerOptionsViewModel GetEventLogViewerOptionsViewModel(object sender) {
            bool isPagingOptionEnabled = true;
            if (sender is bool) {
                isPagingOptionEnabled = (bool)sender;
            }

            EventLogViewerOptionsViewModel vm = new EventLogViewerOptionsViewModel {
                IsPagingOptionEnabled = isPagingOptionEnabled
            };

            SelectEventLogFilterWindow w = new SelectEventLogFilterWindow(vm) { Owner = MainWindow.Instance };
            bool? result = w.ShowDialog();
            if (result!=null && result.Value == true) {
                return w.VM;
            }
            return null;
        }

        /// <summary>
        /// Same pattern for syslog, using LogTypes.Syslog with the general log filter dialog.
        /// </summary>
        public LogViewerOptionsViewModel GetSyslogViewerOptionsViewModel(object sender) {
            bool isPagingOptionEnabled = true;
            if (sender is bool) {
                isPagingOptionEnabled = (bool)sender;
            }

            LogViewerOptionsViewModel vm = new LogViewerOptionsViewModel(LogTypes.Syslog) {
                IsPagingOptionEnabled = isPagingOptionEnabled
            };

            SelectLogFilterWindow w = new SelectLogFilterWindow(vm) { Owner = MainWindow.Instance };
            bool? result = w.ShowDialog();
            if (result!=null && result.Value == true) {
                return w.VM;
            }
            return null;
        }

        /// <summary>
        /// Same pattern for text logs, with the text-log options view model and dialog.
        /// </summary>
        public TextLogViewerOptionsViewModel GetTextLogViewerOptionsViewModel(object sender) {
            bool isPagingOptionEnabled = true;
            if (sender is bool) {
                isPagingOptionEnabled = (bool)sender;
            }

            TextLogViewerOptionsViewModel vm = new TextLogViewerOptionsViewModel {
                IsPagingOptionEnabled = isPagingOptionEnabled
            };

            SelectTextLogFilterWindow w = new SelectTextLogFilterWindow(vm) { Owner = MainWindow.Instance };
            bool? result = w.ShowDialog();
            if (result!=null && result.Value == true) {
                return w.VM;
            }
            return null;
        }

        /// <summary>
        /// Same pattern for graph audit logs, with their own filter dialog.
        /// </summary>
        public LogViewerOptionsViewModel GetGraphAuditLogViewerOptionsViewModel(object sender) {
            bool isPagingOptionEnabled = true;
            if (sender is bool) {
                isPagingOptionEnabled = (bool)sender;
            }

            LogViewerOptionsViewModel vm = new LogViewerOptionsViewModel(LogTypes.GraphAudit) {
                IsPagingOptionEnabled = isPagingOptionEnabled
            };

            SelectGraphAuditLogFilterWindow w = new SelectGraphAuditLogFilterWindow(vm) { Owner = MainWindow.Instance };
            bool? result = w.ShowDialog();
            if (result!=null && result.Value == true) {
                return w.VM;
            }
            return null;
        }

        /// <summary>
        /// Same pattern for SNMP traps, with the trap options view model and dialog.
        /// </summary>
        public SnmpTrapViewerOptionsViewModel GetSnmpTrapViewerOptionsViewModel(object sender) {
            bool isPagingOptionEnabled = true;
            if (sender is bool) {
                isPagingOptionEnabled = (bool)sender;
            }

            SnmpTrapViewerOptionsViewModel vm = new SnmpTrapViewerOptionsViewModel {
                IsPagingOptionEnabled = isPagingOptionEnabled
            };

            SelectSnmpTrapFilterWindow w = new SelectSnmpTrapFilterWindow(vm) { Owner = MainWindow.Instance };
            bool? result = w.ShowDialog();
            if (result!=null && result.Value == true) {
                return w.VM;
            }
            return null;
        }
        /// <summary>
        /// Monitor results reuse the general log filter dialog, with LogTypes.MonitorResult.
        /// </summary>
        public LogViewerOptionsViewModel GetMonitorViewerOptionsViewModel(object sender) {
            bool isPagingOptionEnabled = true;
            if (sender is bool) {
                isPagingOptionEnabled = (bool)sender;
            }

            LogViewerOptionsViewModel vm = new LogViewerOptionsViewModel(LogTypes.MonitorResult) {
                IsPagingOptionEnabled = isPagingOptionEnabled
            };

            SelectLogFilterWindow w = new SelectLogFilterWindow(vm) { Owner = MainWindow.Instance };
            bool? result = w.ShowDialog();
            if (result != null && result.Value == true) {
                return w.VM;
            }
            return null;
        }
        /// <summary>
        /// Local files are opened with paging turned off by passing false. The parser goes to the
        /// detail view model, and cancelling the options dialog opens nothing.
        /// </summary>
        private void DisplayEvtXLog(FileInfo fi) {
            try {
                EventLogViewerOptionsViewModel optionsVM = GetEventLogViewerOptionsViewModel(false);
                if (optionsVM != null) {
                    LocalEventLogEntryDayCollectionDetailViewModel vm = new LocalEventLogEntryDayCollectionDetailViewModel(new EvtXParser(fi), optionsVM);
                    MainViewModel.Instance.ViewLocalEventLogFile(vm);
                }
            } catch (Exception ex) {
                Commands.DisplayException(ex);
            }
        }

        /// <summary>
        /// The same steps for old-format .evt files, which use EvtParser with an empty first
        /// argument.
        /// </summary>
        private void DisplayEvtLog(FileInfo fi) {
            try {
                EventLogViewerOptionsViewModel optionsVM = GetEventLogViewerOptionsViewModel(false);
                if (optionsVM != null) {
                    using (EvtParser evtParser = new EvtParser("", fi)) {
                        LocalEventLogEntryDayCollectionDetailViewModel vm = new LocalEventLogEntryDayCollectionDetailViewModel(evtParser, optionsVM);
                        MainViewModel.Instance.ViewLocalEventLogFile(vm);
                    }
                }
            } catch (Exception ex) {
                Commands.DisplayException(ex);
            }
        }
        #endregion

        #region Logs
        /// <summary>
        /// The logs to choose from come from the data providers MainViewModel finds for the sender.
        /// The picked logs are returned on OK, and null otherwise.
        /// </summary>
        private List<LogRepositoryLogViewModel> SelectConsolidatedLogs(object sender) {
            try {
                Views.SelectLogsWindow wnd = new Views.SelectLogsWindow(MainViewModel.Instance.GetDataProviderViewModels(sender)) { Owner = MainWindow.Instance };
                bool? result = wnd.ShowDialog();

                if (result != null && (bool)result) {
                    return wnd.SelectedLogs;
                }
            } catch (Exception ex) {
                Commands.DisplayException(ex);
            }
            return null;
        }

        /// <summary>
        /// The sender is ignored. On OK the single chosen path is returned in a list. Cancel and
        /// errors return an empty list rather than null, so callers can always iterate the result.
        /// </summary>
        private List<string> SelectEvtxFiles(object sender) {
            try {
                SelectFileViewModel vm = new SelectFileViewModel(null);
                bool? result = new SelectFileWindow(vm) { Owner = MainWindow.Instance }.ShowDialog();
                if (result != null && result.Value == true) {
                    return new List<string> { vm.Path };
                }
            } catch (Exception ex) {
                Commands.DisplayException(ex);
            }
            return new List<string>();
        }
        #endregion

        #region Configuration
        private void BackupConfiguration(object sender, RoutedEventArgs e) {
            BackupConfiguration().FireAndForget();
        }

        /// <summary>
        /// The folder is remembered before the backup runs. The file name ends in fourteen digits
        /// of local time (yyyyMMddHHmmss), so backups sort by creation time, and an existing file
        /// with the same name is deleted before the bytes are written. There is no catch here.
        /// </summary>
        private async Task BackupConfiguration() {
            string outputDirectory = CommonDialogUtil.SelectFolder(Window.GetWindow(this), Properties.Settings.Default.ConfigBakPath);
            if (!string.IsNullOrEmpty(outputDirectory)) {
                Properties.Settings.Default.ConfigBakPath = outputDirectory;
                Properties.Settings.Default.Save();

                byte[] bytes = await MainViewModel.Instance.BackupConfigurationAsync(outputDirectory);
                string fileName = string.Format("{0}\\ConfigurationBackup_{1:yyyyMMddHHmmss}.zip", outputDirectory, DateTime.Now);
                XFile.Delete(fileName);
                File.WriteAllBytes(fileName, bytes);
                string display = new Dictionary<string, object> { { ServerManagerLibrary.Resources.DIRECTORY, outputDirectory } }.ToLine();
                DisplaySuccess(ServerManagerLibrary.Resources.BACKUP_SUCCESS_MESSAGE + "  " + display);
            }
        }

        private void RestoreConfiguration(object sender, RoutedEventArgs e) {
            RestoreConfigurationAsync().FireAndForget();
        }

        /// <summary>
        /// The host model is built from IpcHost before Logout runs, so the restart targets the host
        /// that was in use. Logout returns at its first await, so the service restart starts
        /// without waiting for the logout to finish.
        /// </summary>
        private async Task RestoreConfigurationAsync() {
            try {
                if (MessageBoxResult.Yes != MessageBoxUtil.AskQuestion(ServerManagerLibrary.Resources.RESTORE_CONFIGURATIONS_PROMPT)) {
                    return;
                }
                string filename = CommonDialogUtil.Open(MainWindow.Instance, ServerManagerLibrary.Resources.SELECT_FILENAME_TITLE_ZIP, I18NResources.SELECT_FILENAME_FILTER_ZIP, Properties.Settings.Default.ConfigBakPath, null);
                if (!string.IsNullOrEmpty(filename)) {
                    await MainViewModel.Instance.RestoreBackupConfigurationAsync(filename);
                    DisplaySuccess(ServerManagerLibrary.Resources.RESTORE_CONFIGURATIONS_SUCCESS);
                    HostModel hostModel = new HostModel(MainViewModel.Instance.IpcHost);
                    Logout(null, null);
                    await RestartServiceAsync(hostModel);
                }
            } catch (Exception ex) {
                Commands.DisplayException(ex);
            }
        }

        private void ClearConfiguration(object sender, RoutedEventArgs e) {
            ClearConfigurationAsync().FireAndForget();
        }

        /// <summary>
        /// Same order as restore: confirm, clear, show success, capture the host, log out, and
        /// restart the service.
        /// </summary>
        private async Task ClearConfigurationAsync() {
            try {
                if (MessageBoxResult.Yes != MessageBoxUtil.AskQuestion(ServerManagerLibrary.Resources.CLEAR_CONFIGURATIONS_PROMPT)) {
                    return;
                }
                await MainViewModel.Instance.ClearConfigurationAsync();
                DisplaySuccess(ServerManagerLibrary.Resources.CLEAR_CONFIGURATIONS_SUCCESS);
                HostModel hostModel = new HostModel(MainViewModel.Instance.IpcHost);
                Logout(null, null);
                await RestartServiceAsync(hostModel);
            } catch (Exception ex) {
                Commands.DisplayException(ex);
            }
        }

        /// <summary>
        /// Only opens the import document. The import itself runs elsewhere.
        /// </summary>
        private void RestoreConfiguration2018(object sender, RoutedEventArgs e) {
            MainViewModel.Instance.DisplayServerManagerImport2018Doc();
        }
        #endregion

        #region Import/Export
        /// <summary>
        /// The default name is the model name plus ".datx", passed through ToFileName. The chosen
        /// folder is remembered and an existing file is deleted first. Each model type goes into
        /// its matching collection. Templates and reports also pull in the objects they reference
        /// by Id, and host models are exported alone. A cancelled dialog writes nothing.
        /// </summary>
        public void Export(BasePkNameModel model) {
            var filename = (model.Name + ".datx").ToFileName();
            var vm = new SaveAsOptionsViewModel() {
                Path = CBFile.GetFileName(this, ServerManagerLibrary.Resources.EXPORT_TITLE, Properties.Settings.Default.SaveAsPath, filename, I18NResources.SELECT_FILENAME_FILTER_DATX, false)
            };
            if (!string.IsNullOrEmpty(vm.Path)) {
                FileInfo fi = new FileInfo(vm.Path);
                Properties.Settings.Default.SaveAsPath = fi.DirectoryName;
                Properties.Settings.Default.Save();

                if (fi.Exists) {
                    fi.Delete();
                }

                var export = new ExportDat(fi);
                ScheduleModel scheduleModel = model as ScheduleModel;
                if (scheduleModel != null) {
                    export.ScheduleModels.Add(scheduleModel);
                }
                FilterModel filterModel = model as FilterModel;
                if (filterModel != null) {
                    export.FilterModels.Add(filterModel);
                }
                ActionModel actionModel = model as ActionModel;
                if (actionModel != null) {
                    export.ActionModels.Add(actionModel);
                }
                DataProviderModel dataProviderModel = model as DataProviderModel;
                if (dataProviderModel != null) {
                    export.DataProviderModels.Add(dataProviderModel);
                }
                DirectoryServiceModel directoryServiceModel = model as DirectoryServiceModel;
                if (directoryServiceModel != null) {
                    export.DirectoryServiceModels.Add(directoryServiceModel);
                }
                TemplateModel t = model as TemplateModel;
                if (t != null) {
                    // Id 0 is skipped, and Ids with no matching model are dropped. For referenced
                    // Ids 0, 4, 4, the 0 is skipped, 4 is added, and the second 4 is skipped once
                    // Contains finds that model already listed.
                    foreach (var id in t.GetReferencedScheduleIds()) {
                        if (id != 0) {
                            ScheduleModel ss = MainViewModel.Instance.ScheduleVMs.GetObjectModel(id);
                            if(ss!=null && !export.ScheduleModels.Contains(ss)) {
                                export.ScheduleModels.Add(ss);
                            }
                        }
                    }
                    foreach (var f in t.GetReferencedFilterIds()) {
                        if (f != 0) {
                            FilterModel fs = MainViewModel.Instance.FilterVMs.GetObjectModel(f);
                            if (fs != null && !export.FilterModels.Contains(fs)) {
                                export.FilterModels.Add(fs);
                            }
                        }
                    }
                    foreach (var a in t.GetReferencedActionIds()) {
                        if (a != 0) {
                            ActionModel am = MainViewModel.Instance.ActionVMs.GetObjectModel(a);
                            if (am != null && !export.ActionModels.Contains(am)) {
                                export.ActionModels.Add(am);
                            }
                        }
                    }
                    // Only templates pull in data providers and directory services. Reports export
                    // schedules, filters and actions only.
                    foreach (var d in t.GetReferencedDataProviderIds()) {
                        if (d != 0) {
                            DataProviderModel dm = MainViewModel.Instance.DataProviderVMs.GetObjectModel(d);
                            if (dm != null && !export.DataProviderModels.Contains(dm)) {
                                export.DataProviderModels.Add(dm);
                            }
                        }
                    }
                    foreach (var d in t.GetReferencedDirectoryServiceIds()) {
                        if (d != 0) {
                            DirectoryServiceModel dsm = MainViewModel.Instance.DirectoryServiceVMs.GetObjectModel(d);
                            if (dsm != null && !export.DirectoryServiceModels.Contains(dsm)) {
                                export.DirectoryServiceModels.Add(dsm);
                            }
                        }
                    }
                    // The template is added after its referenced objects have been collected.
                    export.TemplateModels.Add(t);
                }
                ReportModel r = model as ReportModel;
                if (r != null) {
                    foreach (var id in r.GetReferencedScheduleIds()) {
                        if (id != 0) {
                            ScheduleModel ss = MainViewModel.Instance.ScheduleVMs.GetObjectModel(id);
                            if (ss != null && !export.ScheduleModels.Contains(ss)) {
                                export.ScheduleModels.Add(ss);
                            }
                        }
                    }
                    foreach (var f in r.GetReferencedFilterIds()) {
                        if (f != 0) {
                            FilterModel fs = MainViewModel.Instance.FilterVMs.GetObjectModel(f);
                            if (fs != null && !export.FilterModels.Contains(fs)) {
                                export.FilterModels.Add(fs);
                            }
                        }
                    }
                    foreach (var a in r.GetReferencedActionIds()) {
                        if (a != 0) {
                            ActionModel am = MainViewModel.Instance.ActionVMs.GetObjectModel(a);
                            if (am != null && !export.ActionModels.Contains(am)) {
                                export.ActionModels.Add(am);
                            }
                        }
                    }
                    export.ReportModels.Add(r);
                }
                HostModel h = model as HostModel;
                if (h != null) {
                    export.HostModels.Add(h);
                }

                // Writes everything collected into the file chosen above.
                export.Save();
            }
        }

        private void Import(object sender, RoutedEventArgs e) {
            ImportAsync().FireAndForget();
        }

        /// <summary>
        /// Starts in the same remembered folder that export and save-as use, and an empty name
        /// means the user cancelled. Errors from the import are shown as toasts.
        /// </summary>
        private async Task ImportAsync() {
            try {
                string filename = CBFile.GetFileName(this, ServerManagerLibrary.Resources.SELECT_FILENAME_TITLE, Properties.Settings.Default.SaveAsPath, null, I18NResources.SELECT_FILENAME_FILTER_DATX, true);
                if (string.IsNullOrEmpty(filename)) {
                    return;
                }

                await MainViewModel.Instance.ImportAsync(filename);
            } catch (Exception ex) {
                Commands.DisplayException(ex);
            }
        }
        #endregion

        #region Edit
        /// <summary>
        /// Every host picked in the dialog opens as its own document.
        /// </summary>
        private void EditHosts(object sender, RoutedEventArgs e) {
            try {
                SelectObjectsViewModel<HostViewModel> selectVM = new SelectObjectsViewModel<HostViewModel>(ExplorerObjectTypes.Host, false);
                bool? result =new Views.SelectObjectsWindow(selectVM) { Owner = MainWindow.Instance }.ShowDialog();
                if (result!=null && result.Value == true) {
                    MainViewModel.Instance.ViewDocs(selectVM.SelectedObjectVMs);
                }
            } catch (Exception ex) {
                Commands.DisplayException(ex);
            }
        }

        /// <summary>
        /// Lists templates of all subtypes and opens each one picked as a document.
        /// </summary>
        private void EditMonitors(object sender, RoutedEventArgs e) {
            try {
                SelectObjectsViewModel<TemplateViewModel> selectVM = new SelectObjectsViewModel<TemplateViewModel>(TemplateSubTypes.All);
                bool? result = new Views.SelectObjectsWindow(selectVM) { Owner = MainWindow.Instance }.ShowDialog();
                if (result != null && result.Value == true) {
                    MainViewModel.Instance.ViewDocs(selectVM.SelectedObjectVMs);
                }
            } catch (Exception ex) {
                Commands.DisplayException(ex);
            }
        }

        private void AssignObjectsToGroup(object sender, RoutedEventArgs e) {
            AssignObjectsToGroup(sender);
        }

        /// <summary>
        /// The sender is ignored. The dialog always starts with an empty assignment view model.
        /// </summary>
        private void AssignObjectsToGroup(object sender) {
            try {
                new Views.AssignmentWindow(new AssignmentViewModel() { }) { Owner = MainWindow.Instance }.ShowDialog();
            } catch (Exception ex) {
                Commands.DisplayException(ex);
            }
        }
        #endregion

        #region Tray
        /// <summary>
        /// Starts the tray icon, and errors are shown as toasts.
        /// </summary>
        private void StartTrayIcon(object sender, RoutedEventArgs e) {
            try {
                TrayIconHelper.Start();
            } catch (Exception ex) {
                Commands.DisplayException(ex);
            }
        }

        private void CloseTrayIcon(object sender, RoutedEventArgs e) {
            try {
                TrayIconHelper.Close();
            } catch (Exception ex) {
                Commands.DisplayException(ex);
            }
        }
        #endregion

        #region Services
        /// <summary>
        /// Lets MainViewModel refresh the service menu each time the submenu opens.
        /// </summary>
        private void ServiceMenuItem_SubmenuOpened(object sender, RoutedEventArgs e) {
            MainViewModel.Instance.ServiceMenuItemOpened();
        }

        /// <summary>
        /// The check runs inside the using scope of an Impersonation for the IPC host. It queries
        /// the service by IpcHostName, and any exception goes to the caller.
        /// </summary>
        private bool IsServiceRunning(object sender) {
            using (Impersonation imp = new Impersonation(MainViewModel.Instance.IpcHost, null)) {
                return ServiceUtil.IsServiceRunning(MainViewModel.Instance.IpcHostName, CBSServiceModel.SERVICE_NAME);
            }
        }

        private void StartService(object sender, RoutedEventArgs e) {
            StartServiceAsync(null).FireAndForget();
        }

        /// <summary>
        /// Verbose start passes "-logdebug" as the service's start argument.
        /// </summary>
        private void StartServiceVerbose(object sender, RoutedEventArgs e) {
            StartServiceAsync(new string[]{ "-logdebug" }).FireAndForget();
        }

        /// <summary>
        /// The host defaults to the IPC host. The work runs on the thread pool, and any exception
        /// is caught inside and kept in a local. After the await it is rethrown on the caller's
        /// context, so the outer catch shows the toast. The result is true after a success toast
        /// and false after an error toast.
        /// </summary>
        private async Task<bool> StartServiceAsync(string[] args, HostModel hostModel = null) {
            try {
                if (hostModel == null) {
                    hostModel = new HostModel(MainViewModel.Instance.IpcHost);
                }

                Exception exception = null;
                await Task.Run(async () => {
                    try {
                        using (Impersonation impersonation = new Impersonation(hostModel, null)) {
                            try {
                                // A false result from StartService becomes an exception whose
                                // key-value pairs name the service and the host.
                                if(!await ServiceUtil.StartService(hostModel.Name, CBSServiceModel.SERVICE_NAME, args)) {
                                    throw ExceptionExtensions.Create(ServerManagerLibrary.Resources.SERVICE_START_ERROR, new Dictionary<string, object> { { ServerManagerLibrary.Resources.SERVICE, CBSServiceModel.SERVICE_NAME }, { ServerManagerLibrary.Resources.HOST, hostModel.Name } });
                                }
                            } catch (Exception ex) {
                                // The error code is read from the inner exception, so a Win32
                                // access-denied failure (5) wrapped by ServiceUtil is reported as the
                                // access-control message, and every other failure is rethrown unchanged.
                                if(ex.InnerException is System.ComponentModel.Win32Exception win32Exception &&  win32Exception.NativeErrorCode == 5) { 
                                    throw new Exception(ServerManagerLibrary.Resources.ERROR_UAC);
                                }
                                throw;
                            }
                        }
                    } catch (Exception ex) {
                        exception = ex;
                    }
                });

                if (exception != null) {
                    throw exception;
                }
                Commands.DisplaySuccessWithKvps(ServerManagerLibrary.Resources.SERVICE_RESTART_SUCCESS, new Dictionary<string, object> { { ServerManagerLibrary.Resources.SERVICE, CBSServiceModel.SERVICE_NAME }, { ServerManagerLibrary.Resources.HOST, hostModel.Name } });
                return true;
            } catch (Exception ex) {
                Commands.DisplayException(ex);
            }

            return false;
        }

        private void StopService(object sender, RoutedEventArgs e) {
            StopServiceAsync().FireAndForget();
        }

        /// <summary>
        /// Same thread-pool pattern as StartServiceAsync, without the access-denied translation. A
        /// false result from StopService becomes an error naming the service and the host.
        /// </summary>
        private async Task<bool> StopServiceAsync(HostModel hostModel = null) {
            try {
                if (hostModel == null) {
                    hostModel = new HostModel(MainViewModel.Instance.IpcHost);
                }

                Exception exception = null;
                await Task.Run(async () => {
                    try {
                        using (Impersonation impersonation = new Impersonation(hostModel, null)) {
                            if (!await ServiceUtil.StopService(hostModel.Name, CBSServiceModel.SERVICE_NAME)) {
                                throw ExceptionExtensions.Create(ServerManagerLibrary.Resources.SERVICE_STOP_ERROR, new Dictionary<string, object> { { ServerManagerLibrary.Resources.SERVICE, CBSServiceModel.SERVICE_NAME }, { ServerManagerLibrary.Resources.HOST, hostModel.Name } });
                            }
                        }
                    } catch (Exception ex) {
                        exception = ex;
                    }
                });

                if (exception != null) {
                    throw exception;
                }

                Commands.DisplaySuccess(ServerManagerLibrary.Resources.SERVICE_STOP_SUCCESS.AppendKvps(new Dictionary<string, object> { { ServerManagerLibrary.Resources.SERVICE, CBSServiceModel.SERVICE_NAME }, { ServerManagerLibrary.Resources.HOST, hostModel.Name } }));
                return true;
            } catch (Exception ex) {
                Commands.DisplayException(ex);
            }
            return false;
        }

        private void RestartService(object sender, RoutedEventArgs e) {
            RestartServiceAsync().FireAndForget();
        }

        /// <summary>
        /// The restarting toast shows first. The start runs after the stop completes, whether the
        /// stop returned true or false, and both use the same host model, or the IPC host when it
        /// is null.
        /// </summary>
        private async Task RestartServiceAsync(HostModel hostModel = null) {
            Commands.DisplaySuccess(ServerManagerLibrary.Resources.RESTARTING_SERVICE);
            await StopServiceAsync(hostModel);
            await StartServiceAsync(null, hostModel);
        }

        /// <summary>
        /// Opens the document for changing the service logon account, and errors are shown as
        /// toasts.
        /// </summary>
        private void ChangeServiceAccount(object sender, RoutedEventArgs e) {
            try {
                MainViewModel.Instance.ViewServiceLogonAsDocument();
            } catch (Exception ex) {
                Commands.DisplayException(ex);
            }
        }

        /// <summary>
        /// The options document is opened without awaiting it.
        /// </summary>
        private void Options(object sender, RoutedEventArgs e) {
            MainViewModel.Instance.ViewOptionsDocument().FireAndForget();
        }
        #endregion
        #endregion
        /// <summary>
        /// The assembly's CodeBase is a file URI. The builder's Path keeps percent escapes, so they
        /// are unescaped before the folder is taken. For example, a file URI ending in
        /// Program%20Files/App/app.exe gives the folder Program Files\App.
        /// </summary>
        private string GetApplicationPath() {
            return Path.GetDirectoryName(Uri.UnescapeDataString(new UriBuilder(Assembly.GetExecutingAssembly().CodeBase).Path));
        }

        /// <summary>
        /// Hands the path to CBPath.Explore.
        /// </summary>
        private void ShowInExplorer(string path) {
            CBPath.Explore(path);
        }

        #region Commands
        /// <summary>
        /// Shared by the host, template and report group selectors. The group dialog gets the
        /// sender, and its VM is returned on OK and null otherwise.
        /// </summary>
        private GroupViewModel CreateGroup(object sender) {
            try {
                AddGroupWindow w = new AddGroupWindow(sender) { Owner = MainWindow.Instance };
                bool? result = w.ShowDialog();
                if (result != null && result.HasValue && result.Value == true) {
                    return w.VM;
                }
            } catch (Exception ex) {
                Commands.DisplayException(ex);
            }

            return null;
        }

        /// <summary>
        /// Copies the sender's ToString text to the clipboard. The sender must not be null, because
        /// there is no check or catch.
        /// </summary>
        public void Copy(object sender) {
            System.Windows.Clipboard.SetDataObject(sender.ToString());
        }

        /// <summary>
        /// Acts on the explorer's selected item, not the sender, and does nothing when nothing is
        /// selected.
        /// </summary>
        public void ViewDetail(object sender, RoutedEventArgs args) {
            var selectedItem = MainViewModel.Instance.ExplorerViewModel.SelectedItem;
            if (selectedItem != null) {
                selectedItem.ViewDetail();
            }
        }

        /// <summary>
        /// The file dialog uses the title, default name and filter from vm. The folder is
        /// remembered as soon as a path is chosen, even if the options dialog is then cancelled.
        /// The save options are read from settings, cast from their stored byte to SaveOptions, and
        /// written back only when the options window returns OK.
        /// </summary>
        public void SaveAs(ISaveAs vm) {
            var saveAsVM = new SaveAsOptionsViewModel() {
                Path = CBFile.GetFileName(this, vm.SaveAsTitle, ServerManager.Properties.Settings.Default.SaveAsPath, vm.SaveAsFileName, vm.SaveAsFilter, false)
            };
            if (!string.IsNullOrEmpty(saveAsVM.Path)) {
                FileInfo fi = new FileInfo(saveAsVM.Path);
                ServerManager.Properties.Settings.Default.SaveAsPath = fi.DirectoryName;
                ServerManager.Properties.Settings.Default.Save();
                saveAsVM.SaveOptions = (SaveOptions)ServerManager.Properties.Settings.Default.SaveOptions;
                saveAsVM.Open = ServerManager.Properties.Settings.Default.SaveOptionsOpen;

                bool? result = new SaveAsOptionsWindow(vm, saveAsVM) { Owner = Application.Current.MainWindow }.ShowDialog();
                if (result != null && result.HasValue && result.Value == true) {
                    ServerManager.Properties.Settings.Default.SaveOptions = (byte)saveAsVM.SaveOptions;
                    ServerManager.Properties.Settings.Default.SaveOptionsOpen = saveAsVM.Open;
                    ServerManager.Properties.Settings.Default.Save();
                }
            }
        }
        #endregion
    }
}
