/*
 * Runs the main window and serves as the UI end of shared library code. At construction it points
 * the static Commands and CryptographyCommands delegates at its own methods, so toasts, yes/no
 * prompts, encryption and re-login requested elsewhere arrive here. It then prepares backup
 * folders, reads the password display flag from the registry, creates the file logger, applies
 * stored proxy and culture settings, builds the main view model and loads the XAML. Last, it
 * checks for updates and shows the login view. StartService starts the service on a host under
 * impersonation on a worker thread and reports the outcome as a toast.
 */
using System;
using System.CodeDom;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Management;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media.Animation;
using XPlatformShared;
using ServerManager;
using ServerManager.Properties;
using ServerManagerLibrary;
using ServerManagerLibrary.Config;
using ServerManagerWindowsLibrary;
using XPlatformWindowsShared.Net;
using Resources = ServerManagerLibrary.Resources;

namespace ServerManager
{
    public partial class MainWindow : WindowBase, System.Windows.Forms.IWin32Window
    {
        /// <summary>
        /// Set first thing in the constructor, so it refers to the most recently constructed
        /// window.
        /// </summary>
        public  static    MainWindow                            Instance;
        public            ToastViewModel                        toastVM;
        /// <summary>
        /// Created on the first Login call and reused afterwards, so repeated logins work on the
        /// same server list.
        /// </summary>
        public            IpcServersDat                         IpcServerDat;
        private           Logger                                logger; 

        /// <summary>
        /// Lets this WPF window act as owner of WinForms dialogs; a new interop helper is made on
        /// each read, and the handle is zero until the window's native handle exists.
        /// </summary>
        public nint Handle => new WindowInteropHelper(this).Handle;

        public MainWindow()
        {
            MainWindow.Instance = this;

            // Order matters here: WireCommands must run before Update, whose failure path calls
            // Commands.DisplayException, and toastVM must exist before any Display method runs.
            InitializeUserPreferences();
            WireCommands();
            InitializeDisplayPswd();

            toastVM                = new ToastViewModel();

            // Writes to the console log file under the assembly title.
            logger                 = FileLogger.CreateInstance(AboutViewModel.AssemblyTitle, CBPath.ConsoleLogFile, 1);

            // This instance applies the stored proxy settings with a null sender; a fresh instance
            // is then read for the language and culture.
            OptionsDat optionsDat  = new OptionsDat();
            optionsDat.Model.WebProxyModel.Set(null, Logger.Instance, false);

            optionsDat = new OptionsDat();
            logger.Log(Level.Debug, "".AppendKvp(ServerManagerLibrary.Resources.LOCALE, optionsDat.Model.Language));
            optionsDat.SetCultureInfo();

            // Must come before Update, which reads MainViewModel.Instance.Logger.
            MainViewModel.CreateInstance(App.Args, logger);

            this.InitializeComponent();
            // toast is a named XAML element, so its DataContext can only be set after
            // InitializeComponent.
            toast.DataContext = toastVM;
            this.LoadWindowState();

            this.Update();
            this.Login(this);
        }

        private void Update()
        {
            try
            {
                // The updater gets OnNewVersionAvailable as its callback; an exception from
                // construction becomes an error toast instead of stopping startup.
                var updater = new VersionUpdater(ProductComponents.ServerManager, isUI:true, calledByUser:true,
                    this.OnNewVersionAvailable, MainViewModel.Instance.Logger, false);
            }
            catch (Exception e)
            {
                Commands.DisplayException(e);
            }
        }

        public void OnNewVersionAvailable(VersionUpdater versionUpdater)
        {
            // Only a Yes answer opens the download window, modal and owned by the application's
            // main window; any other answer does nothing.
            var buttonClicked = MessageBoxUtil.AskQuestion(ServerManagerLibrary.Resources.UPDATE_PROMPT);
            if (buttonClicked == MessageBoxResult.Yes)
            {
                new DownloadLatestVersionWindow(versionUpdater)
                {
                    Owner = Application.Current.MainWindow
                }.ShowDialog();
            }
        }
        
        /// <summary>
        /// Also reachable through Commands.Login; the sender is not used.
        /// </summary>
        public void Login(object sender)
        {
            if (IpcServerDat == null)
            {
                IpcServerDat = new IpcServersDat();
            }

            // With no saved servers, an entry for this machine with the current user and domain is
            // stored, so the login list starts with the local host.
            if (IpcServerDat.Items.Length == 0)
            {
                var item = new IpcServerModel
                {
                    Name   = NetworkUtil.LocalHostName,
                    Host   = NetworkUtil.LocalHostName,
                    User   = NetworkUtilEx.GetUserName(),
                    Domain = NetworkUtil.GetDomainName()
                };
                IpcServerDat.SetItem(item, true);
            }
            // Replacing the DataContext swaps the window to the login view; the delete callback
            // removes a server from the stored list by its Id.
            this.DataContext = new LoginViewModel(IpcServerDat.Items, i => { IpcServerDat.DeleteItem(i.Id, true); });
        }

        /// <summary>
        /// Fills empty event and config backup paths with defaults, saves them, and creates the
        /// folders if missing; any failure is swallowed so startup continues with whatever was set.
        /// </summary>
        private void InitializeUserPreferences()
        {
            try
            {
                if (string.IsNullOrEmpty(Settings.Default.EvtPath))
                {
                    Settings.Default.EvtPath = CBPath.DefaultEvtFileBackup;
                    Settings.Default.Save();
                }

                var evt = new DirectoryInfo(Settings.Default.EvtPath);
                if (!evt.Exists)
                {
                    evt.Create();
                }

                if (string.IsNullOrEmpty(Settings.Default.ConfigBakPath))
                {
                    Settings.Default.ConfigBakPath = CBPath.DefaultConfigBackup;
                    Settings.Default.Save();
                }

                var backup = new DirectoryInfo(Settings.Default.ConfigBakPath);
                if (!backup.Exists)
                {
                    backup.Create();
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Library code calls these static hooks instead of this window, so they must be set before
        /// any such call; each assignment overwrites the previous one, so the latest window wins.
        /// </summary>
        private void WireCommands()
        {
            CryptographyCommands.LegacyDecrypt = LegacyDecrypt;
            CryptographyCommands.Encrypt = Encrypt;
            CryptographyCommands.Decrypt = Decrypt;

            Commands.OnLocalSettingsUpdated = this.OnLocalSettingsUpdated;
            Commands.AskQuestion = this.AskQuestion;
            Commands.AskQuestionWithKvps = this.AskQuestionWithKvps;
            Commands.DisplayException = this.DisplayException;
            Commands.DisplayInformation = this.DisplayInformation;
            Commands.DisplayWarning = this.DisplayWarning;
            Commands.DisplaySuccess = this.DisplaySuccess;
            Commands.DisplaySuccessWithKvp = this.DisplaySuccessWithKvp;
            Commands.DisplaySuccessWithKvps = this.DisplaySuccessWithKvps;
            Commands.CreateExplorerViewModel = this.CreateExplorerViewModel;
            Commands.Login = this.Login;
        }

        /// <summary>
        /// Each crypto wrapper passes the value on as a string; a non-string value reaches the
        /// helper as null.
        /// </summary>
        public static string LegacyDecrypt(object value)
        {
            return CryptographyHelper.LegacyDecrypt(value as string);
        }

        public static string Encrypt(object value)
        {
            return CryptographyHelper.Encrypt(value as string);
        }

        public static string Decrypt(object value)
        {
            return CryptographyHelper.Decrypt(value as string);
        }

        /// <summary>
        /// Only WebProxyModel senders are handled. The proxy is copied into freshly loaded options,
        /// and the options are saved and the proxy applied only when that copy leaves the model
        /// dirty.
        /// </summary>
        private void OnLocalSettingsUpdated(object sender)
        {
            if (sender is WebProxyModel webProxy)
            {
                var localSettings = new OptionsDat();
                localSettings.Model.WebProxyModel.Copy(webProxy);

                if (localSettings.Model.WebProxyModel.IsDirty)
                {
                    localSettings.Save();
                    localSettings.Model.WebProxyModel.Set(sender, Logger.Instance, false);
                }
            }
        }

        public void DisplaySuccess(object sender)
        {
            if (sender is string text)
            {
                toastVM.ShowSuccess(text);
            }
        }

        /// <summary>
        /// Shows the message followed by two spaces and the single key/value pair rendered as one
        /// line.
        /// </summary>
        public void DisplaySuccessWithKvp(string message, string key, object value)
        {
           var line = new Dictionary<string, object>()
           {
               [key] = value,
           }.ToLine();
           toastVM.ShowSuccess(message + "  " + line);
        }

        public void DisplaySuccessWithKvps(string message, Dictionary<string, object> kvps)
        {
            // The pairs are appended to the message on a new line.
            toastVM.ShowSuccess(message.AppendKvpsOnNewLine(kvps));
        }

        public void DisplayInformation(object sender)
        {
            if (sender is string text)
            {
                toastVM.ShowInformation(text);
            }
        }

        public void DisplayWarning(object sender)
        {
            if (sender is string text)
            {
                toastVM.ShowWarning(text);
            }
        }

        /// <summary>
        /// Exceptions show only their Message and strings are shown as given; any other sender is
        /// ignored without a toast.
        /// </summary>
        public void DisplayException(object sender)
        {
            if (sender is Exception ex)
            {
                toastVM.ShowError(ex.Message);
            }
            else if (sender is string text)
            {
                toastVM.ShowError(text);
            }
        }
        
        /// <summary>
        /// Returns true only for a string question answered Yes; any other sender returns false
        /// without showing a box.
        /// </summary>
        public bool AskQuestion(object sender)
        {
            if (sender is string text)
            {
                var buttonClicked = MessageBoxUtil.AskQuestion(this, text);
                if (buttonClicked == MessageBoxResult.Yes)
                {
                    return true;
                }
            }

            return false;
        }

        public bool AskQuestionWithKvps(string message, Dictionary<string, object> kvps)
        {
            // The pairs follow the message after one blank line, rendered by ToMultiLine.
            var text         = message + "\r\n\r\n" + kvps.ToMultiLine();
            var buttonClicked = MessageBoxUtil.AskQuestion(this, text);
            if (buttonClicked == MessageBoxResult.Yes)
            {
                return true;
            }

            return false;
        }

        private ExplorerViewModel CreateExplorerViewModel()
        {
            return new ExplorerViewModelEx();
        }

        public async Task StartService(IpcServerViewModel vm)
        {
            try
            {
                // Credentials come from the view model, the host name from its model.
                var hostModel = new HostModel(vm.Model.Host) {UserName =vm.User, Pswd= vm.Pswd, Domain = vm.Domain};
                Exception exception = null;
                // The async lambda is awaited to the end of its inner work, so the impersonated
                // service start stays off the UI thread.
                await Task.Run(async () =>
                {
                    try
                    {
                        // Impersonation lasts only for the using block, so the service start runs
                        // as the entered user.
                        using (new Impersonation(hostModel, logger: null))
                        {
                            try
                            {
                                var success = await ServiceUtil.StartService(hostModel.Name, CBSServiceModel.SERVICE_NAME);
                                if (!success)
                                {
                                    // A false result from ServiceUtil becomes an error naming the
                                    // service and host.
                                    throw ServerManagerLibrary.Resources.SERVICE_START_ERROR.Create(new Dictionary<string, object>()
                                    {
                                        [ServerManagerLibrary.Resources.SERVICE] = CBSServiceModel.SERVICE_NAME,
                                        [ServerManagerLibrary.Resources.HOST] = hostModel.Name
                                    });
                                }
                            }
                            catch (Exception e)
                            {
                                // Native error code 5 (ERROR_ACCESS_DENIED) wrapped in
                                // the inner exception is reported as a UAC message; any other
                                // failure is rethrown unchanged.
                                if (e.InnerException is System.ComponentModel.Win32Exception win
                                    && win.NativeErrorCode == 5)
                                {
                                    throw new Exception(ServerManagerLibrary.Resources.ERROR_UAC);
                                }
                                else
                                {
                                    throw;
                                }
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        // Failures are captured here and rethrown after the await on the caller's
                        // context, where the outer catch shows them as a toast.
                        exception = e;
                    }
                });
                if (exception != null)
                {
                    throw exception;
                }

                // Reached only when no exception was captured.
                Commands.DisplaySuccessWithKvps(ServerManagerLibrary.Resources.SERVICE_RESTART_SUCCESS, new Dictionary<string, object>()
                {
                    [ServerManagerLibrary.Resources.SERVICE] = CBSServiceModel.SERVICE_NAME,
                    [ServerManagerLibrary.Resources.HOST] = hostModel.Name
                });
            }
            catch (Exception e)
            {
                Commands.DisplayException(e);
            }
        }

        /// <summary>
        /// Reads the integer value id under the given CLSID key in the 64-bit classes root view. A
        /// positive value enables password display, and zero or less disables it. A missing key
        /// keeps the default true. A missing or non-integer value throws on the cast and is
        /// ignored, also keeping the default.
        /// </summary>
        private void InitializeDisplayPswd()
        {
            try
            {
                string clsid  = "{1B79CB68-243B-4884-AA6D-755D5C233796}";
                string stdout = $"clsid\\{clsid}";
                string key    = "id";

                using (var        hklm = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.ClassesRoot, Microsoft.Win32.RegistryView.Registry64))
                using (var subkey = hklm.OpenSubKey(stdout))
                {
                    if (subkey != null)
                    {
                        var value = (int) subkey.GetValue(key);
                        StaticPreferences.DisplayPswd = value > 0;
                    }
                }
            }
            catch (Exception)
            {
                //ignore
            }
        }
    }
}
