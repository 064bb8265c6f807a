/*
 * Code-behind for a reseed document view. On its first load it calls InitializationComplete on a
 * view model bound as DataContext, if there is one. Any exception is shown through
 * Commands.DisplayException.
 */
using System;
using System.Windows;
using System.Windows.Controls;

using ServerManagerLibrary;

namespace ServerManager
{
    /// <summary>
    /// Interaction logic for ReseedDocView.xaml
    /// </summary>
    public partial class ReseedDocView : BaseDocumentView
    {
        public ReseedDocView()
        {
            InitializeComponent();

            Loaded += new RoutedEventHandler(UserControl_Loaded);
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Removing the handler first makes the initialization call happen only once, even if
            // Loaded is raised again.
            Loaded -= new RoutedEventHandler(UserControl_Loaded);

            try
            {
                BaseViewModel vm = DataContext as BaseViewModel;
                if (null != vm)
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
