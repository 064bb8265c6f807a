using System;
using System.Windows;

namespace ServerManager
{
    public partial class DashboardDocView : BaseDocumentView
    {
        public DashboardDocView()
        {
            InitializeComponent();
            Loaded += UserControl_Loaded;
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Unsubscribes so reloading the view, such as when switching tabs, does not initialize
            // the model twice.
            Loaded -= UserControl_Loaded;

            try
            {
                var model = DataContext as ServerManagerLibrary.BaseViewModel;
                if (model != null)
                    model.InitializationComplete();
            }
            catch (Exception) { }
        }
    }
}
