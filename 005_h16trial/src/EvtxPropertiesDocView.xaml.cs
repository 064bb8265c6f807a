using ServerManagerLibrary;
using System;
using System.Windows;
using static ServerManagerLibrary.Commands;

namespace ServerManager
{

    /// <summary>
    /// Interaction logic for EvtxPropertiesDocView.xaml
    /// </summary>
    public partial class EvtxPropertiesDocView : BaseDocumentView
    {
        /// <summary>
        /// Event-log properties view whose only work is to signal its view model once loaded.
        /// </summary>
        public EvtxPropertiesDocView()
        {
            InitializeComponent();
            Loaded += UserControl_Loaded;
        }
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Unsubscribes first so InitializationComplete runs once per view instance.
            Loaded -= UserControl_Loaded;
            try
            {
                //set the DataContext property before accessing the DataContext of your control
                if (DataContext is BaseViewModel ctrl)
                {
                    ctrl.InitializationComplete();
                }
            }
            catch (Exception ex)
            {
                DisplayException(ex);
            }
        }
    }
}
