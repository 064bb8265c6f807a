/*
 * Drives the login screen: the user picks or types a saved server entry, and LoginAsync validates
 * it, connects through MainViewModel, saves the entry list and swaps the main window's DataContext
 * to the main view model. Only the first LoginDocView built in the process hooks Loaded, so
 * auto-login with a remembered password is tried once. Login failures are sorted by exception
 * type. A version mismatch offers an update via VersionUpdater. Most other errors offer to start
 * the service on the entry's host.
 */
using ServerManagerLibrary;
using ServerManagerWindowsLibrary;
using System;
using System.Collections.Generic;
using System.Security;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using XPlatformShared;
using VersionException = XPlatformShared.VersionException;

namespace ServerManager
{
    public partial class LoginDocView : BaseDocumentView
    {
        #region Member Variables And Properties

        /// <summary>
        /// Static, so it is shared by every instance; once the first constructor sets it, later
        /// views skip the Loaded hook and never auto-login.
        /// </summary>
        private static bool IsFirstInitialization;

        /// <summary>
        /// Re-read from MainWindow.Instance on each access rather than cached, so it always
        /// reflects the window's current IpcServersDat.
        /// </summary>
        private IpcServersDat Dat { get { return MainWindow.Instance.IpcServerDat; } }

        #endregion // Member Variables And Properties

        #region Constructor

        public LoginDocView()
        {
            InitializeComponent();

            // Gives the item view a login callback, so its login control runs the same
            // fire-and-forget path as the button.
            itemView.LoginAction = Login;

            if (!IsFirstInitialization)
            {
                IsFirstInitialization = true;
                Loaded += LoginDocView_Loaded;
            }
        }

        #endregion // Constructor

        #region Event Handlers

        private void LoginDocView_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                if (DataContext is LoginViewModel viewModel)
                {
                    // Picks the first entry, in list order, that has a remembered non-empty
                    // password and AutoLogin set; it selects it, starts one login and stops
                    // scanning.
                    foreach (var vm in viewModel.ItemVMs)
                    {
                        if (vm.RememberPswd && !string.IsNullOrEmpty(vm.Pswd) && vm.AutoLogin)
                        {
                            viewModel.SelectedVM = vm;
                            LoginAsync().FireAndForget();
                            return;
                        }
                    }
                }
            }
            catch (Exception ex) { Commands.DisplayException(ex); }
        }

        private void Cbx_KeyDown(object sender, System.Windows.Forms.KeyEventArgs e)
        {
            try
            {
                // Copies the combo box's text into Name on every key down, so typed names reach
                // the view model before any selection exists.
                if (DataContext is LoginViewModel viewModel)
                    viewModel.Name = cbxNames.Text;
            }
            catch (Exception ex) { Commands.DisplayException(ex); }
        }

        private void cbxNames_SelectionChanged(
            object sender,
            SelectionChangedEventArgs e)
        {
            try
            {
                if (DataContext is LoginViewModel viewModel)
                {
                    // Items that are not IpcServerViewModel are ignored, so the previous selection
                    // is kept.
                    if (cbxNames.SelectedItem is IpcServerViewModel vm)
                        viewModel.SelectedVM = vm;
                }
            }
            catch (Exception ex) { Commands.DisplayException(ex); }
        }

        private void Login(object sender, RoutedEventArgs e)
        {
            // Do not await - fire and forget
            LoginAsync().FireAndForget();
        }

        #endregion // Event Handlers

        #region Methods

        public void Login()
        {
            // Do not await - fire and forget
            LoginAsync().FireAndForget();
        }

        private async Task LoginAsync()
        {
            // Invoked by Login button or auto login
            if (DataContext is LoginViewModel viewModel)
            {
                // Thrown before the inner try, so none of the handlers below catch it and the
                // spinner is never shown.
                if (viewModel.SelectedVM == null)
                    throw new Exception(ServerManagerLibrary.Resources.SELECT_NO_ITEM_SELECTED);

                var vm = viewModel.SelectedVM;

                try
                {
                    // A failed validation becomes an ArgumentException, which is handled below by
                    // hiding the spinner and showing the message.
                    if (vm.Validate() == false)
                        throw new ArgumentException(ServerManagerLibrary.Resources.VALIDATION_ERRORS);

                    spinner.Visibility = Visibility.Visible;

                    // Connect
                    await MainViewModel.Instance.Connect(
                        viewModel.SelectedVM.Model);

                    // Reached only when Connect returns without throwing.
                    viewModel.SelectedVM.ForgetPswd();

                    try
                    {
                        // An empty list or a new model is added through SetItem with save;
                        // otherwise the existing items, possibly edited, are written with Save.
                        // The catch is empty, so a save failure does not stop the view switch
                        // below.
                        if (Dat.Items.Length == 0 || vm.Model.IsNew)
                        {
                            Dat.SetItem(
                                model: vm.Model,
                                save: true);
                        }
                        else
                        {
                            // Save updates to file
                            Dat.Save();
                        }
                    }
                    catch (Exception) { }

                    // Switching the main window's DataContext to MainViewModel is what moves the
                    // app past the login screen.
                    MainWindow.Instance.DataContext =
                        MainViewModel.Instance;
                }
                catch (ArgumentException ex)
                {
                    spinner.Visibility = Visibility.Collapsed;
                    Commands.DisplayException(ex);
                }
                catch (KeyNotFoundException ex)
                {
                    spinner.Visibility = Visibility.Collapsed;
                    Commands.DisplayException(ex);
                }
                catch (VersionException)
                {
                    // Handlers are checked in order, so these specific types are handled before
                    // the general Exception handler. Each one first hides the spinner.
                    spinner.Visibility = Visibility.Collapsed;

                    if (MessageBoxUtil.AskQuestion(
                        ServerManagerLibrary.Resources.ERROR_CONSOLE_LOGIN_VERSION) == MessageBoxResult.Yes)
                    {
                        Update();
                    }
                }
                catch (TimeoutException ex)
                {
                    spinner.Visibility = Visibility.Collapsed;

                    Commands.DisplayException(ex);
                }
                catch (Exception ex)
                {
                    spinner.Visibility = Visibility.Collapsed;

                    // An access-denied SecurityException is only reported. The user is not offered
                    // a service start, because the fallback below assumes the service is not
                    // running.
                    if (ex is SecurityException &&
                        ex.Message == ServerManagerLibrary.Resources.ERROR_ACCESS_DENIED)
                    {
                        Commands.DisplayException(ex);
                        return;
                    }

                    // The prompt is the error text, a blank line, then the start-service question
                    // with the entry's host appended as a key/value line.
                    if (MessageBoxUtil.AskQuestion(
                        string.Concat(ex.Message,
                        "\r\n\r\n",
                        ServerManagerLibrary.Resources.PROMPT_START_SERVICE.AppendKvpOnNewLine(
                            ServerManagerLibrary.Resources.HOST, vm.Model.Host))) == MessageBoxResult.Yes)
                    {
                        // The service start needs the concrete MainWindow. If the application's
                        // main window is another type, nothing happens after the Yes answer.
                        if (Application.Current.MainWindow is MainWindow window)
                        {
                            spinner.Visibility = Visibility.Visible;

                            try
                            {
                                await window.StartService(vm);

                                spinner.Visibility = Visibility.Collapsed;

                                Commands.DisplayInformation(
                                    string.Format(ServerManagerLibrary.Resources.SERVICE_START_SUCCESS,
                                        CBSServiceModel.SERVICE_NAME, 
                                        MainViewModel.Instance.IpcHostName));
                            }
                            catch (Exception ex2)
                            {
                                spinner.Visibility = Visibility.Collapsed;
                                Commands.DisplayException(ex2);
                            }
                        }
                    }
                }
            }
        }

        private void Update()
        {
            try
            {
                // Only the constructor is invoked and the instance is not kept.
                // OnNewVersionAvailable is passed as its UI handler.
                new VersionUpdater(
                    ProductComponents.IPC64,
                    isUI: true,
                    calledByUser: true,
                    uiHandler: OnNewVersionAvailable,
                    logger: MainViewModel.Instance.Logger,
					showMessage: true);
            }
            catch (Exception ex) { Commands.DisplayException(ex); }
        }

        public void OnNewVersionAvailable(VersionUpdater versionUpdater)
        {
            // Prompt to download latest version
            if (MessageBoxResult.Yes == MessageBoxUtil.AskQuestion(
                ServerManagerLibrary.Resources.UPDATE_PROMPT))
            {
                // Shown modally with the main window as owner, so it blocks that window until
                // closed.
                new DownloadLatestVersionWindow(versionUpdater)
                {
                    Owner = Application.Current.MainWindow
                }.ShowDialog();
            }
        }

        private void Cancel(object sender, RoutedEventArgs e)
        {
            try
            {
                // Shuts down the whole application, not just this view.
                Application.Current.Shutdown();
            }
            catch (Exception ex) { Commands.DisplayException(ex); }
        }

        private void Reset(object sender, RoutedEventArgs e)
        {
            try
            {
                // With no selected entry, the null-conditional call makes Reset do nothing.
                if (DataContext is LoginViewModel viewModel)
                    viewModel.SelectedVM?.
                        SetDefaultValues();
            }
            catch (Exception ex) { Commands.DisplayException(ex); }
        }

        #endregion // Methods
    }
}
