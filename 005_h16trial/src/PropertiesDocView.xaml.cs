using System.Windows;


using ServerManagerLibrary;
using System;

namespace ServerManager
{
    /// <summary>
    /// Interaction logic for PropertiesDocView.xaml
    /// </summary>
    public partial class PropertiesDocView : BaseDocumentView 
    {
        public PropertiesDocView()
        {
            InitializeComponent();

            // wait for the view to be initialized, then call the view model's initialized method
            Loaded += UserControl_Loaded;
        }

        /// <summary>
        /// This follows the same once-only pattern as BaseUserControl, but exceptions from
        /// InitializationComplete are shown to the user instead of being dropped.
        /// </summary>
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // after initialized the first time, remove this event handler (since it is a user control
            // it could be loaded multiple times ie when the user uses the task bar tabs)
            Loaded -= UserControl_Loaded;

            // call the view model
            try
            {
                var vm = DataContext as BaseViewModel;
                if (vm != null)
                {
                    vm.InitializationComplete();
                }
            }
            catch (Exception ex)
            {
                Commands.DisplayException(ex);
            }
        }
    }
}
