/*
 * Lets the user view and change the account a Windows service logs on as. On first load it clears
 * the password and domain, reads the current username and domain under impersonation on a worker
 * thread, and posts the result to the UI context. There it chooses between service logon and user
 * logon. SaveAsync validates the input, then reconfigures the service under the same
 * impersonation, either with the chosen account or with nulls for service logon. It shows
 * progress, success or error messages and returns whether it succeeded. IsWaitingForResult is set
 * for the duration of both operations.
 */
using ServerManagerLibrary;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using XPlatformShared;

namespace ServerManager
{
    /// <summary>
    /// Interaction logic for ServiceLogonAsPropertiesControl.xaml
    /// </summary>
    public partial class ServiceLogonAsPropertiesControl : BaseUserControl
    {
        public ServiceLogonAsPropertiesControl()
        {
            InitializeComponent();
            this.Loaded += Control_Loaded;
        }

        private void Control_Loaded(object sender, RoutedEventArgs e)
        {
            // Detached so the lookup runs only on the first load.
            this.Loaded -= Control_Loaded;
            LoadAsync().FireAndForget();
        }

        private async Task LoadAsync()
        {
            if (this.DataContext is not HostWindowsTabViewModel vm) return;
            try
            {                
                vm.IsWaitingForResult = true;
                vm.Pswd = string.Empty;
                vm.Domain = string.Empty;
                var hostModel = new HostModel(MainViewModel.Instance.IpcHost);
                Exception ex = null;
                // Worker exceptions are captured in ex instead of escaping, and are shown after
                // the await.
                await Task.Run(() =>
                {
                    try
                    {                                                
                        var usernameDomain = Load(hostModel);
                        // Posted to the UI context because OnLoadComplete changes the view model
                        // and focuses a control.
                        MainViewModel.Instance.Context.Post(x => OnLoadComplete(usernameDomain), null);
                    }
                    catch (Exception e)
                    {
                        ex = e;
                    }
                });
                if (ex != null) Commands.DisplayException(ex);
            }
            finally
            {
                vm.IsWaitingForResult = false;
            }
        }

        private string[] Load(HostModel hostModel)
        {
            try
            {
                // The impersonation is disposed when the call returns. Any failure is rethrown as
                // the UAC error text with the original message appended.
                using (var i = new ServerManagerWindowsLibrary.Impersonation(hostModel))                
                    return ServerManagerWindowsLibrary.ServiceUtil.GetServiceLogonUsernameDomain(hostModel.Name, CBSServiceModel.SERVICE_KEY);                
            }
            catch (Exception e)
            {
                throw new Exception(ServerManagerLibrary.Resources.ERROR_UAC.AppendKvp(ServerManagerLibrary.Resources.ERROR, e.Message));
            }
        }

        /// <summary>
        /// usernameDomain[0] is the domain and [1] is the username, so the array needs at least two
        /// entries. An empty username selects service logon; otherwise user logon is chosen and
        /// both fields are filled.
        /// </summary>
        private void OnLoadComplete(string[] usernameDomain)
        {
            if (this.DataContext is not HostWindowsTabViewModel vm) return;
            if (string.IsNullOrEmpty(usernameDomain[1]))
            {
                vm.LogonAsService = true;
            }
            else
            {
                vm.LogonAsUser = true;
                this.txtUser.Focus();
                vm.Domain = usernameDomain[0];
                vm.UserName = usernameDomain[1];
                if (string.IsNullOrEmpty(vm.UserName) && string.IsNullOrEmpty(vm.Domain))
                {
                    vm.Domain = Environment.UserDomainName;
                }
            }
        }

        /// <summary>
        /// Domain list for the view, taken from DomainUtil.Items.
        /// </summary>
        public List<string> AvailableDomains => DomainUtil.Items;

        public async Task<bool> SaveAsync()
        {
            if (this.DataContext is not HostWindowsTabViewModel vm) return false;
            try
            {                                         
                // A validation failure is thrown so that it goes through the same catch and
                // returns false without touching the service.
                if (!vm.Validate()) throw new Exception(ServerManagerLibrary.Resources.VALIDATION_ERRORS);                
                vm.IsWaitingForResult = true;
                Commands.DisplayInformation(ServerManagerLibrary.Resources.RESTARTING_SERVICE_LOGON_AS);
                var hostModel = new HostModel(MainViewModel.Instance.IpcHost);
                Exception ex = null;
                // The async lambda makes Task.Run wait for the configuration call, so the
                // impersonation covers the whole awaited call.
                await Task.Run(async () =>
                {
                    try
                    {
                        using (var i = new ServerManagerWindowsLibrary.Impersonation(hostModel))
                        {
                            if (vm.LogonAsUser.Value)
                            {
                                await ServerManagerWindowsLibrary.ServiceUtil.ChangeServiceConfiguration(vm.HostName, CBSServiceModel.SERVICE_NAME, CBSServiceModel.SERVICE_KEY, vm.UserName, vm.Pswd, vm.Domain);
                            }
                            else
                            {
                                // Null user, password and domain are passed for service logon.
                                await ServerManagerWindowsLibrary.ServiceUtil.ChangeServiceConfiguration(vm.HostName, CBSServiceModel.SERVICE_NAME, CBSServiceModel.SERVICE_KEY, null, null, null);
                            }
                        }
                    }
                    catch (Exception e) 
                    { 
                        ex = e; 
                    }
                });
                // Rethrown so that the outer catch displays it and returns false; the finally
                // clears IsWaitingForResult on every path once a view model is found.
                if (ex != null) throw ex;
                Commands.DisplaySuccess(ServerManagerLibrary.Resources.RESTART_SERVICE_SUCCESS);
                return true;
            }
            catch (Exception ex)
            {
                Commands.DisplayException(ex);
                return false;
            }
            finally
            {
                vm.IsWaitingForResult = false;
            }
        }
    }
}
