/*
 * Lets the user pick a directory entry from a tree built from the directory services held by the
 * main view model, and returns the pick through SelectedVM and DialogResult. When the window
 * loads, each configured directory service becomes a root node, and the first root is expanded. A
 * double-click or OK searches the roots for a selected DirectoryEntryViewModel, stores it and sets
 * DialogResult to true, while Cancel sets it to false. Exceptions in these handlers are shown
 * through Commands.DisplayException instead of propagating.
 */
using System;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Input;
using ServerManagerLibrary;
namespace ServerManager
{
    public partial class SelectDirectoryServicePathWindow : WindowBase
    {
        /// <summary>
        /// Stays null until a double-click or OK finds a selected entry, so callers should read it
        /// only after DialogResult is true.
        /// </summary>
        public DirectoryEntryViewModel SelectedVM { get; private set; }
        public ObservableCollection<TreeNodeViewModel> RootViewModels { get; private set; } = new ObservableCollection<TreeNodeViewModel>();
        public SelectDirectoryServicePathWindow()
        {
            this.InitializeComponent();
            this.LoadWindowState();
            // The window is its own binding source, so the XAML can bind to RootViewModels, which
            // the Loaded handler fills.
            this.DataContext = this;
            this.Loaded += this.Window_Loaded;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                // Children that are not DirectoryServiceViewModel are skipped, and each match
                // becomes a parentless root typed as an organizational unit.
                foreach (TreeNodeViewModel vm in MainViewModel.Instance.DirectoryServiceVMs.Children)
                {
                    DirectoryServiceViewModel directoryServiceVM = vm as DirectoryServiceViewModel;
                    if (directoryServiceVM != null)
                    {
                        DirectoryEntryModel model = new DirectoryEntryModel(directoryServiceVM.Id, directoryServiceVM.ConnectionString, directoryServiceVM.Name, ObjectTypes.OrganizationalUnit);
                        DirectoryEntryViewModel svm = new DirectoryEntryViewModel(null, model);
                        this.RootViewModels.Add(svm);
                    }
                }

                if (this.RootViewModels.Count > 0)
                {
                    // Only the first root is expanded, because the break stops the loop after it.
                    foreach (TreeNodeViewModel vm in this.RootViewModels)
                    {
                        DirectoryEntryViewModel svm = vm as DirectoryEntryViewModel;
                        if (svm != null)
                        {
                            svm.IsExpanded = true;
                            break;
                        }
                    }
                }                
            }
            catch (Exception ex)
            {
                Commands.DisplayException(ex); 
            }
        }

        private void TreeViewMouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // There is no break here, so if several roots report a selection, the last one
                // found is the one kept.
                foreach (TreeNodeViewModel vm in this.RootViewModels)
                {
                    DirectoryEntryViewModel itemVM = vm.GetSelectedVM<DirectoryEntryViewModel>();
                    if (itemVM != null)
                    {
                        this.SelectedVM = itemVM;
                        e.Handled = true;
                        this.DialogResult = true;
                    }
                }
            }
            catch (Exception ex)
            {
                Commands.DisplayException(ex);
            }
        }

        private void OK(object sender, RoutedEventArgs e)
        {
            try
            {
                foreach (TreeNodeViewModel vm in this.RootViewModels)
                {
                    DirectoryEntryViewModel itemVM = vm.GetSelectedVM<DirectoryEntryViewModel>();
                    if (itemVM != null)
                    {
                        this.SelectedVM = itemVM;
                        this.DialogResult = true;
                        return;
                    }
                }
                // Reaching this line means nothing is selected, and the exception is caught below
                // and shown, so the dialog stays open and SelectedVM keeps its old value.
                throw new Exception(ServerManagerLibrary.Resources.SELECT_NO_ITEMS_SELECTED);
            }
            catch (Exception ex)
            {
                Commands.DisplayException(ex);
            }
        }

        private void Cancel(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
        }

    }
}
