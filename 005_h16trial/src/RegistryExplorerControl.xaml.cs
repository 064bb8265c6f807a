using ServerManagerLibrary;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace ServerManager
{
    /// <summary>
    /// Interaction logic for RegistryExplorerControl.xaml
    /// </summary>
    public partial class RegistryExplorerControl : BaseUserControl
    {
        public RegistryExplorerControl()
        {
            InitializeComponent();

            Loaded += UserControl_Loaded;
            Unloaded += UserControl_Unloaded;
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Unhooked so the width is restored only on the first load.
            Loaded -= UserControl_Loaded;

            try
            {
                // get the last width
                var ltConverter = new GridLengthConverter();

                // The saved width is a GridLength string, for example "200" or "1*"; when none is
                // saved, a 200-pixel column is used.
                if (!string.IsNullOrEmpty(Properties.Settings.Default.FileSystemBrowserLeftWidth))
                {
                    snmpGrid.ColumnDefinitions[0].Width = (GridLength)ltConverter.ConvertFromString(Properties.Settings.Default.FileSystemBrowserLeftWidth);
                }
                else
                {
                    snmpGrid.ColumnDefinitions[0].Width = (GridLength)ltConverter.ConvertFrom(200);
                }
            }
            catch (Exception)
            {
                // If the saved width cannot be parsed, the column keeps its width from the markup.
                ; // settings not valid any more.
            }
        }

        private void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {
            try
            {
                var ltConverter = new GridLengthConverter();
                // The width is saved on every unload, so the next load restores it.
                Properties.Settings.Default.FileSystemBrowserLeftWidth = ltConverter.ConvertToString(snmpGrid.ColumnDefinitions[0].Width);
                Properties.Settings.Default.Save();
            }
            catch (Exception ex)
            {
                Commands.DisplayException(ex);
            }
        }

        private void Copy(object sender, ExecutedRoutedEventArgs e)
        {
            // Copy runs only when the data context is a tree view model; otherwise it does
            // nothing.
            if(DataContext is ITreeViewViewModel vm)
            {
                Commands.Copy(vm.SelectedItem);
            }
        }

        private void FlatDataGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
        }
    }
}
