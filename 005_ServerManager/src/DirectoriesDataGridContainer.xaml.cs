/*
 * Connects dg's events to the view model held in DataContext. On Loaded, the view model's selected
 * item is handed to dg.SetFocus. A double-click on a row that is not a file expands that row's
 * parent and selects its item. Each selection change is passed on to OnSelectedListItemChanged,
 * and every handler routes exceptions to Commands.DisplayException instead of letting them escape.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ServerManagerLibrary;

using System;

namespace ServerManager
{
    // wrapper around the the data grid container
    public partial class DirectoriesDataGridContainer : UserControl
    {
        public DirectoriesDataGridContainer()
        {
            InitializeComponent();

            // The handlers are attached after InitializeComponent, since dg is only set once the
            // XAML has been loaded.
            dg.MouseDoubleClick += Dg_MouseDoubleClick;
            dg.AfterSelectionChanged += AfterSelectionChanged;
            Loaded += Control_Loaded;
        }

        private void Control_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                // Any other DataContext type is ignored, so nothing gets focused.
                if (DataContext is FileSystemItemViewModel vm)
                {
                    FileSystemListItemViewModel lvm = vm.SelectedItem;
                    // A view model with no selected item leaves the focus where it is.
                    if (lvm != null)
                    {
                        dg.SetFocus(lvm);
                    }
                }
            }
            catch (Exception ex)
            {
                Commands.DisplayException(ex);
            }
        }
        private void Dg_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            try
            {
                if (DataContext is IFileSystemListItemViewModels ivm)
                {
                    if (dg.SelectedItem is FileSystemListItemViewModel flivm)
                    {
                        // File rows end the handler here, so only non-file entries take part in
                        // the navigation below.
                        if (flivm.Model.Type == FileSystemItemTypes.File)
                        {
                            return;
                        }
                        // If ItemVM or Parent is null, the exception is caught below and shown
                        // through Commands.DisplayException.
                        flivm.ItemVM.Parent.IsExpanded = true;
                        // The parent is expanded before the item is selected.
                        flivm.ItemVM.IsSelected = true;
                    }
                }
            }
            catch (Exception ex)
            {
                Commands.DisplayException(ex);
            }
        }
        private void AfterSelectionChanged(object sender, EventArgs e)
        {
            try
            {
                if (DataContext is IFileSystemListItemViewModels ivm)
                {
                    // Runs after dg finishes changing its selection, so the view model sees the
                    // new selection.
                    ivm.OnSelectedListItemChanged();
                }
            }
            catch (Exception ex)
            {
                Commands.DisplayException(ex);
            }
        }
    }
}
