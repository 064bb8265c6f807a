using System;
using System.Windows;
using System.Windows.Controls;

using ServerManagerLibrary;

namespace ServerManager
{
    /// <summary>
    /// Interaction logic for HashCheckTableDocView.xaml
    /// </summary>
    public partial class HashCheckTableDocView : BaseDocumentView
    {
        public HashCheckTableDocView()
        {
            InitializeComponent();

            // Points the find toolbar at the same grid this view exposes, so F3 searches and
            // toolbar searches share one grid and search position. It must run after
            // InitializeComponent, when both named controls exist.
            findToolbarCtrl.DataGrid = dataGridContainer.dataGrid;
        }

        public BaseMessagePreviewDataGrid DataGrid
        {
            get
            {
                return dataGridContainer.dataGrid;
            }
        }
        
        /// <summary>
        /// Opens the button's context menu on a left click and places it below the button, since a
        /// context menu normally opens only on right click.
        /// </summary>
        protected void DisplayViewMenu(object sender, RoutedEventArgs e)
        {
            Button btn = sender as Button;
            if (btn != null)
            {
                btn.ContextMenu.IsEnabled = true;
                btn.ContextMenu.PlacementTarget = sender as Button;
                btn.ContextMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
                btn.ContextMenu.IsOpen = true;
            }
        }

        /// <summary>
        /// Errors from copy and find are shown to the user through Commands.DisplayException rather
        /// than left to escape the click or key handler.
        /// </summary>
        protected void Copy(object sender, RoutedEventArgs e)
        {
            try
            {
                DataGrid.Copy(sender, e);
            }
            catch (Exception ex)
            {
                Commands.DisplayException(ex);
            }
        }

        protected void FindNext(object sender, RoutedEventArgs e)
        {
            try
            {
                DataGrid.FindNext(sender, e);
            }
            catch (Exception ex)
            {
                Commands.DisplayException(ex);
            }
        }

        protected void FindPrevious(object sender, RoutedEventArgs e)
        {
            try
            {
                DataGrid.FindPrevious(sender, e);
            }
            catch (Exception ex)
            {
                Commands.DisplayException(ex);
            }
        }
    }
}
