/*
 * Keeps the width of the grid's first column in user settings. The width is read back when the
 * control first loads, and it is written and saved each time the control unloads. The Copy handler
 * passes the targeted tree node to Commands.Copy.
 */
using ServerManagerLibrary;
using System.Windows;
using System.Windows.Input;

namespace ServerManager
{
    /// <summary>
    /// Interaction logic for FileExplorerControl.xaml
    /// </summary>
    public partial class FileExplorerControl : BaseUserControl
    {
        public FileExplorerControl()
        {
            InitializeComponent();
            Loaded += UserControl_Loaded;
            Unloaded += UserControl_Unloaded;
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Detached so the saved width is applied only on the first load, while Unloaded stays
            // attached and saves on every unload.
            Loaded -= UserControl_Loaded;
            try
            {
                var gridLengthConverter = new GridLengthConverter();
                if (!string.IsNullOrEmpty(Properties.Settings.Default.FileSystemBrowserLeftWidth))
                {
                    // The setting holds a GridLengthConverter string, the same form Unloaded
                    // writes.
                    this.grid.ColumnDefinitions[0].Width = (GridLength)gridLengthConverter.ConvertFromString(Properties.Settings.Default.FileSystemBrowserLeftWidth);
                }
                else
                {
                    // With no saved value the column starts 200 pixels wide; any conversion
                    // failure is swallowed, leaving the width from the XAML.
                    this.grid.ColumnDefinitions[0].Width = (GridLength)gridLengthConverter.ConvertFrom(200);
                }
            }
            catch (System.Exception)
            {
            }
        }

        private void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {
            try
            {
                var gridLengthConverter = new GridLengthConverter();
                ServerManager.Properties.Settings.Default.FileSystemBrowserLeftWidth = gridLengthConverter.ConvertToString(grid.ColumnDefinitions[0].Width);
                ServerManager.Properties.Settings.Default.Save();
            }
            catch (System.Exception exc)
            {
                // Save failures are shown to the user instead of being lost.
                Commands.DisplayException(exc);
            }
        }

        private void Copy(object sender, ExecutedRoutedEventArgs e)
        {
            // Copy acts on the TreeNodeViewModel passed as the command parameter, or else on the
            // data context of the element the command came from; anything else does nothing.
            var vm = e.Parameter as TreeNodeViewModel ?? (e.OriginalSource as FrameworkElement)?.DataContext as TreeNodeViewModel;
            if (vm != null)
            {
                Commands.Copy(vm);
            }
        }
    }
}
