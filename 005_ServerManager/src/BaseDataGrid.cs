/*
 * Keeps this grid's row selection in step with a collection view model held in DataContext, and
 * routes mouse, focus, copy, delete and find actions to whichever view-model interfaces that
 * DataContext implements. Selection flows both ways: DataGrid_SelectionChanged copies the grid's
 * SelectedItems into the view model, while SetFocus and _ScrollToView copy the view model's
 * selection back into the grid. While they do so the SelectionChanged handler is detached, so the
 * copy does not flow straight back. Delete paths remember the index of a removed row and then
 * select whichever item takes its place. Most handlers pass exceptions to
 * Commands.DisplayException.
 */
namespace ServerManager {
    using System;
    using System.Windows;
    using System.Text;
    using System.Linq;
    using System.Windows.Controls;
    using System.Windows.Input;
    using ServerManagerLibrary;
    using System.Windows.Media;

    public abstract partial class BaseDataGrid : System.Windows.Controls.DataGrid {
        /// <summary>
        /// Raised at the end of DataGrid_SelectionChanged, after the view model's selection has
        /// been rebuilt, with null event args.
        /// </summary>
        public event EventHandler AfterSelectionChanged;

        /// <summary>
        /// Wires each handler once per instance; the Loaded handler removes itself after its first
        /// run.
        /// </summary>
        public BaseDataGrid() {
            SelectionChanged += DataGrid_SelectionChanged;
            Loaded += BaseDataGrid_Loaded;
            GotFocus += BaseDataGrid_GotFocus;
            LostFocus += BaseDataGrid_LostFocus;
            MouseDown += BaseDataGrid_MouseDown;
            MouseDoubleClick += BaseDataGrid_MouseDoubleClick;
        }

        /// <summary>
        /// Runs the selected item's properties command when it has one, and marks the event handled
        /// so later double-click handlers see it as consumed.
        /// </summary>
        void BaseDataGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e) {
            try {
                if (this.SelectedItem is IPropertiesCommand vm) {
                    vm.PropertiesCommand.Execute(sender);
                    e.Handled = true;
                }
            } catch (Exception ex) {
                Commands.DisplayException(ex);
            }
        }

        /// <summary>
        /// Selects the row under the pointer by walking up the visual tree from the clicked element
        /// until a DataGridRow or the root is reached. Right-button presses return at once, so they
        /// leave the selection as it is.
        /// </summary>
        void BaseDataGrid_MouseDown(object sender, MouseButtonEventArgs e) {
            try {
                if (e.RightButton == MouseButtonState.Pressed) {
                    return;
                }

                var dependencyObject = (DependencyObject)e.OriginalSource;

                while (dependencyObject != null && !(dependencyObject is DataGridRow)) {
                    dependencyObject = VisualTreeHelper.GetParent(dependencyObject);
                }

                if (!(dependencyObject is DataGridRow row)) {
                    return;
                }

                // GetIndex gives -1 for a row not tied to an item, and such rows are ignored.
                var rowIndex = row.GetIndex();
                if (rowIndex < 0) {
                    return;
                }
                SelectedIndex = rowIndex;

                // Setting SelectedIndex has already fired DataGrid_SelectionChanged; SetFocus then
                // reselects through the view model and moves keyboard focus to the row.
                if (SelectedItem is IBaseViewModel vm) {
                    SetFocus(vm);
                }
            } catch (Exception ex) {
                Commands.DisplayException(ex);
            }
        }

        /// <summary>
        /// Runs once, then hands an async-delete view model the callback OnDeleteCompleted, through
        /// which its prompt reports each deleted item back to the grid.
        /// </summary>
        void BaseDataGrid_Loaded(object sender, RoutedEventArgs e) {
            try {
                Loaded -= BaseDataGrid_Loaded;
                if (this.DataContext is IDeletePromptAsync vm) {
                    vm.OnDeleteCompeted = OnDeleteCompleted;
                }
            } catch (Exception ex) {
                Commands.DisplayException(ex);
            }
        }

        /// <summary>
        /// Clears IsFocused on every selected BaseViewModel when the grid loses focus.
        /// </summary>
        void BaseDataGrid_LostFocus(object sender, RoutedEventArgs e) {
            try {
                if (!(this.DataContext is ICollectionViewModel vm)) {
                    return;
                }
                if (vm.SelectedItems == null) {
                    return;
                }

                foreach (var item in vm.SelectedItems) {
                    if (item is BaseViewModel bvm) {
                        bvm.IsFocused = false;
                    }
                }
            } catch (Exception ex) {
                Commands.DisplayException(ex);
            }
        }

        void BaseDataGrid_GotFocus(object sender, RoutedEventArgs e) {
            try {
                if (!(this.DataContext is ICollectionViewModel vm)) {
                    return;
                }
                if (vm.SelectedItems == null) {
                    return;
                }

                // Only the first selected BaseViewModel gets IsFocused set; the break stops after
                // it.
                foreach (var item in vm.SelectedItems) {
                    if (item is BaseViewModel bvm) {
                        bvm.IsFocused = true;
                        break;
                    }
                }
            } catch (Exception ex) {
                Commands.DisplayException(ex);
            }
        }

        public void Copy(object sender, RoutedEventArgs e) {
            Copy();
        }

        void Copy(object sender, System.Windows.Input.ExecutedRoutedEventArgs e) {
            Copy();
        }

        /// <summary>
        /// Puts one line per selected view-model item onto the clipboard, each taken from the
        /// item's ToString. With nothing selected the builder stays empty and the clipboard is left
        /// untouched.
        /// </summary>
        public void Copy() {
            try {
                if (!(this.DataContext is ICollectionViewModel vm)) {
                    return;
                }

                var sb = new StringBuilder();
                foreach (var selectedItem in vm.SelectedItems) {
                    sb.AppendLine(selectedItem.ToString());
                }

                if (sb.Length > 0) {
                    Clipboard.SetDataObject(sb.ToString());
                }
            } catch (Exception ex) {
                Commands.DisplayException(ex);
            }
        }

        public void Delete(object sender, RoutedEventArgs e) {
            Delete();
        }

        public void Delete(object sender, System.Windows.Input.ExecutedRoutedEventArgs e) {
            Delete();
        }

        /// <summary>
        /// Removes the item the delete prompt reports and focuses its successor. Example: with 5
        /// items and sender at index 4, the last, the index drops to 3, so the new last row is
        /// focused. At index 2 the item now at 2, formerly the next row, is focused. An item not
        /// found leaves -1, so nothing is removed or focused.
        /// </summary>
        public void OnDeleteCompleted(object sender) {
            if (!(this.DataContext is IDeletePromptAsync vm)) {
                return;
            }

            var selectedIndex = Items.IndexOf(sender);
            if (selectedIndex > -1) {
                if (selectedIndex == Items.Count - 1) {
                    selectedIndex--;
                }
                ((IDeleteCollectionViewModel)vm).RemoveItem(sender);
            }

            // Checked against the count after removal, which is one smaller.
            if (selectedIndex > -1 && selectedIndex < Items.Count) {
                if (Items.GetItemAt(selectedIndex) is IBaseViewModel ivm) {
                    SetFocus(ivm);
                }
            }
        }

        /// <summary>
        /// Picks a delete strategy from the first matching DataContext interface, in this order:
        /// async prompt, the view model's own Delete, per-item RemoveItem, then tree-node
        /// RemoveCommand. A view model implementing several gets only the first.
        /// </summary>
        public void Delete() {
            try {
                if (!(this.DataContext is ICollectionViewModel vm)) {
                    return;
                }

                if (vm is IDeletePromptAsync vmpa) {
                    // The prompt is not awaited; reselection then happens in OnDeleteCompleted.
                    vmpa.DeletePromptAsync().FireAndForget();
                } else if (vm is IDeletableCollectionViewModel vmd) {
                    // Takes the grid index of the first selected item before deleting, so a
                    // neighbour can be reselected afterwards.
                    var selectedIndex = -1;
                    foreach (IBaseViewModel ivm in vm.SelectedItems) {
                        selectedIndex = Items.IndexOf(ivm);
                        break;
                    }
                    vmd.Delete();

                    // Reselects only when the delete emptied the view model's selection. Example:
                    // the first selected item is at index 4 of 5 and the delete leaves 4 items; 4
                    // >= 4, so the index is clamped to 3, the new last row.
                    if (vm.SelectedItems == null || vm.SelectedItems.Count == 0) {
                        if (selectedIndex > -1) {
                            if (selectedIndex < 0 && Items.Count > 0) {
                                selectedIndex = 0;
                            }

                            if (selectedIndex >= Items.Count) {
                                selectedIndex = Items.Count - 1;
                            }

                            if (selectedIndex > -1 && selectedIndex < Items.Count) {
                                if (Items.GetItemAt(selectedIndex) is IBaseViewModel ivm) {
                                    SetFocus(ivm);
                                }
                            }
                        }
                    }
                } else if (vm is IDeleteCollectionViewModel vmdcvm) {
                    var selectedIndex = -1;
                    // Iterates a ToList snapshot because RemoveItem and SetFocus both change
                    // SelectedItems during the loop. After each removal focus goes to the item now
                    // at the same index, or to the previous one when the removed item was last.
                    foreach (IBaseViewModel ivm in vmdcvm.SelectedItems.Cast<IBaseViewModel>().ToList()) {
                        selectedIndex = vmdcvm.IndexOf(ivm);
                        if (selectedIndex > -1) {
                            if (selectedIndex == vmdcvm.Count - 1) {
                                selectedIndex--;
                            }
                            vmdcvm.RemoveItem(ivm);
                        }
                        if (selectedIndex > -1 && selectedIndex < vmdcvm.Count) {
                            this.SetFocus(vmdcvm.GetItem(selectedIndex));
                        }
                    }
                } else if (vm is IBaseSelectTreeNodeViewModelsViewModel vmtnvms) {
                    // Same pattern for tree nodes, with ItemVMs giving positions and RemoveCommand
                    // doing the removal.
                    var selectedIndex = -1;
                    foreach (TreeNodeViewModel vmc in vmtnvms.SelectedItems.Cast<TreeNodeViewModel>().ToList()) {
                        selectedIndex = vmtnvms.ItemVMs.IndexOf(vmc);
                        if (selectedIndex > -1) {
                            if (selectedIndex == vmtnvms.ItemVMs.Count - 1) {
                                selectedIndex--;
                            }
                            vmtnvms.RemoveCommand.Execute(vmc);
                        }
                        if (selectedIndex > -1 && selectedIndex < vmtnvms.ItemVMs.Count) {
                            this.SetFocus(vmtnvms.ItemVMs[selectedIndex]);
                        }
                    }
                }
            } catch (Exception ex) {
                Commands.DisplayException(ex);
            }
        }

        public void FindNext(object sender, RoutedEventArgs e) {
            FindNext();
        }

        /// <summary>
        /// Asks the view model for the next match after the current selection among Items. A match
        /// is selected, scrolled to and focused; no match clears only the grid's selection, not the
        /// view model's.
        /// </summary>
        public void FindNext() {
            try {
                if (!(this.DataContext is IFindViewModel vm)) {
                    return;
                }

                var ivm = vm.Find(SelectedItem, Items);
                if (ivm != null) {
                    _ScrollToView(ivm);
                } else {
                    this.ClearSelectedItems();
                }
            } catch (Exception ex) {
                Commands.DisplayException(ex);
            }
        }

        public void FindPrevious(object sender, RoutedEventArgs e) {
            FindPrevious();
        }

        /// <summary>
        /// Same as FindNext, but the view model searches backwards from the current selection.
        /// </summary>
        public void FindPrevious() {
            try {
                if (!(this.DataContext is IFindViewModel vm)) {
                    return;
                }

                var ivm = vm.FindPrevious(SelectedItem, Items);
                if (ivm != null) {
                    _ScrollToView(ivm);
                } else {
                    this.ClearSelectedItems();
                }
            } catch (Exception ex) {
                Commands.DisplayException(ex);
            }
        }

        public void FindAll(object sender, RoutedEventArgs e) {
            FindAll();
        }

        public void FindAll() {
            try {
                if (!(this.DataContext is IFindViewModel vm)) {
                    return;
                }

                // Only Items is passed, and the single returned item is the one scrolled to.
                var ivm = vm.FindAll(Items);
                if (ivm != null) {
                    _ScrollToView(ivm);
                } else {
                    this.ClearSelectedItems();
                }
            } catch (Exception ex) {
                Commands.DisplayException(ex);
            }
        }

        /// <summary>
        /// Rebuilds the view model's selection from the grid's, then raises AfterSelectionChanged.
        /// Exceptions here are swallowed rather than displayed.
        /// </summary>
        protected void DataGrid_SelectionChanged(object sender, SelectionChangedEventArgs e) {
            try {
                if (!(this.DataContext is ICollectionViewModel vm)) {
                    return;
                }

                vm.ClearSelectedItems();
                foreach (var ivm in SelectedItems) {
                    vm.SelectItem(ivm);
                }

                this.AfterSelectionChanged?.Invoke(this, null);
            } catch (Exception) { }
        }

        public void SelectRowDetails(object sender, MouseButtonEventArgs e) {
            // Does nothing unless the sender is a DataGridRow.
            if (sender is DataGridRow vm) {
                DataGridExtensions.SelectRowDetail(vm, e);
            }
        }

        #region VM Focusing
        public void SetFocus(IBaseViewModel itemToSelect) {
            SetFocus(itemToSelect, true);
        }

        /// <summary>
        /// Does nothing without a collection view model, with an empty grid or with a null item.
        /// Otherwise both selections are replaced by this one item and it is scrolled to; focus
        /// false selects without taking keyboard focus.
        /// </summary>
        public void SetFocus(IBaseViewModel itemToSelect, bool focus) {
            if (!(this.DataContext is ICollectionViewModel vm)) {
                return;
            }
            if (Items.Count <= 0) {
                return;
            }

            if (itemToSelect != null) {
                vm.ClearSelectedItems();
                this.ClearSelectedItems();
                vm.SelectItem(itemToSelect);
                _ScrollToView(itemToSelect, focus);
            }
        }

        /// <summary>
        /// Copies the whole view-model selection into the grid, not just entryVM. The handler is
        /// detached around ScrollIntoView and the adds, so those grid changes do not overwrite the
        /// view model's selection. Exceptions are swallowed.
        /// </summary>
        protected virtual void _ScrollToView(IBaseViewModel entryVM, bool focus = true) {
            try {
                if (!(this.DataContext is ICollectionViewModel vm)) {
                    return;
                }

                if (entryVM != null) {

                    ClearSelectedItems();

                    SelectionChanged -= DataGrid_SelectionChanged;
                    ScrollIntoView(entryVM);

                    foreach (var sel in vm.SelectedItems) {
                        SelectedItems.Add(sel);
                    }
                    SelectionChanged += DataGrid_SelectionChanged;
                    
                    if (focus) {
                        FocusEx();
                    }
                }
            } catch (Exception) { }
        }

        /// <summary>
        /// Focuses the grid at once. Then, at Loaded priority, once row containers exist after
        /// scrolling, it gives keyboard focus to the selected row and moves focus one step forward
        /// from it.
        /// </summary>
        protected void FocusEx() {
            Focus();
            if (SelectedIndex < 0) {
                return;
            }
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, new Action(() => {
                try {
                    // Checked again because the selection may change before the queued action
                    // runs.
                    if (SelectedIndex < 0) {
                        return;
                    }
                    if (ItemContainerGenerator.ContainerFromIndex(SelectedIndex) is DataGridRow rowToSelect) {
                        Keyboard.Focus(rowToSelect);


                        rowToSelect.MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
                    }
                } catch (Exception) { }
            }));
        }

        /// <summary>
        /// Empties the grid's selection with the handler detached, so the view model's selection
        /// survives.
        /// </summary>
        protected void ClearSelectedItems() {
            SelectionChanged -= DataGrid_SelectionChanged;
            SelectedItems.Clear();
            SelectionChanged += DataGrid_SelectionChanged;
        }
        #endregion
    }
}
