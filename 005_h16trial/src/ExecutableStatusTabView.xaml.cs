using ActiproSoftware.Windows.Controls.Docking;
using ServerManagerLibrary;
using System;
using System.Windows;

namespace ServerManager
{
    /// <summary>
    /// Interaction logic for ExecutableStatusTabView.xaml
    /// </summary>
    public partial class ExecutableStatusTabView : BaseDockableControl
    {
        protected override DockSite _dockSite
        {
            get
            {
                return this.dockSite;
            }
        }

        public ExecutableStatusTabView()
        {
            this.InitializeComponent();
            this.Loaded += this.ExecutableStatusTabView_Loaded;
        }

        /// <summary>
        /// Unsubscribes first so InitializationComplete runs only on the first load, not each time
        /// the tab is re-shown in the dock site.
        /// </summary>
        private void ExecutableStatusTabView_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                this.Loaded -= this.ExecutableStatusTabView_Loaded;

                // A DataContext that is not a BaseViewModel is skipped without any error.
                BaseViewModel baseViewModel = this.DataContext as BaseViewModel;

                if (baseViewModel != null)
                {
                    baseViewModel.InitializationComplete();
                }
            }
            catch (Exception ex)
            {
                Commands.DisplayException(ex);
            }
        }
    }
}
