using ServerManagerLibrary;

using System.Windows;
using System.Windows.Controls;

using System.Threading.Tasks;
using System;

namespace ServerManager
{
    /// <summary>
    /// Interaction logic for ServiceLogonAsStartupWizardControl.xaml
    /// </summary>
    public partial class ServiceLogonAsStartupWizardControl : UserControl
    {

        ServerManagerLibrary.HostViewModel vm;
        ServerManagerLibrary.HostWindowsTabViewModel tabVM;

        public ServiceLogonAsStartupWizardControl()
        {
            this.InitializeComponent();

            // The host model is built from the IPC host name, so this step edits the host reached
            // over IPC rather than a server picked elsewhere.
            ServerManagerLibrary.HostModel m = new ServerManagerLibrary.HostModel(MainViewModel.Instance.IpcHostName);
            vm = new ServerManagerLibrary.HostViewModel(null, m, false);
            DataContext = vm;
            // The inner control gets its own tab view model that wraps the host view model, while
            // this control keeps the host view model as its context.
            tabVM = new ServerManagerLibrary.HostWindowsTabViewModel(vm, vm.Model);
            ctrl.DataContext = tabVM;
        }

        private void OK(object sender, RoutedEventArgs e)
        {
            // The click handler returns before the save completes, because SaveAsync is passed to
            // FireAndForget instead of being awaited.
            SaveAsync().FireAndForget();
        }

        private async Task SaveAsync()
        {
            await ctrl.SaveAsync();
        }
    }
}
