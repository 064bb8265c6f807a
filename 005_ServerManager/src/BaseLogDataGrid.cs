/*
 * Log entry data grid that adds keyboard paging and keeps the "hide duplicates" choice in the user
 * settings. When loaded, it copies the saved setting into the view model, or forces the option off
 * if the view model does not support it. It then listens for property changes and writes each
 * later change of IsHideDuplicatesEnabled back to the settings. Up or PageUp on the first row, and
 * Down or PageDown on the last row, ask a paged view model for the next or previous page instead
 * of moving the selection.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using ServerManagerLibrary;

namespace ServerManager
{
    public class BaseLogDataGrid : BaseMessagePreviewDataGrid
    {
        /// <summary>
        /// Null whenever DataContext does not implement the log entry collection interface, so
        /// every use is guarded by a null check or "?.".
        /// </summary>
        ServerManagerLibrary.IBaseLogEntryCollectionDetailViewModel VM => DataContext as ServerManagerLibrary.IBaseLogEntryCollectionDetailViewModel;

        public BaseLogDataGrid() : base()
        {
            // The preview phase runs before the grid's own key handling, so marking the event
            // handled at a page edge stops the normal row move.
            this.PreviewKeyDown += MyUserControl_PreviewKeyDown;
        }

        protected override void MyUserControl_Loaded(object sender, RoutedEventArgs e)
        {
            base.MyUserControl_Loaded(sender, e);
            try
            {
                if (VM != null)
                {
                    if (VM.IsHideDuplicatesSupported)
                    {
                        // Seeds the view model from the value saved in the user settings.
                        VM.SetInitialHideDuplicatesValue(Properties.Settings.Default.LogViewerHideDuplicates);
                    }
                    else
                    {
                        VM.IsHideDuplicatesEnabled = false;
                    }
                    OnHideDuplicatedUpdated();
                    // Subscribed only after the initial sync, so later toggles reach
                    // VM_PropertyChanged; any exception in this method is swallowed without
                    // logging.
                    VM.PropertyChanged += VM_PropertyChanged;
                }
            }
            catch (Exception)
            {
            }
        }

        void MyUserControl_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            try
            {
                switch (e.Key)
                {
                case Key.PageUp:
                case Key.Up:
                    if (Items.Count > 0)
                    {
                        // Paging happens only when the selection is already on the edge row. With
                        // three rows and Items[0] selected, Up loads the previous page; otherwise
                        // the grid just moves up a row.
                        if (SelectedItem == Items[0])
                        {
                            if ((DataContext as ServerManagerLibrary.IBaseLogEntryPageCollectionDetailViewModel) is ServerManagerLibrary.IBaseLogEntryPageCollectionDetailViewModel vm)
                            {
                                e.Handled = true;
                                // The task is not awaited, so the key handler returns at once. The
                                // argument asks the view model to select the last entry of the new
                                // page if the selection was cleared.
                                vm.PreviousPage(ServerManagerLibrary.SelectPosition.SelectLastItemIfSelectionCleared).FireAndForget();
                            }
                        }
                    }
                    break;

                case Key.PageDown:
                case Key.Down:
                    if (Items.Count > 0)
                    {
                        // Mirrors the Up case: with three rows, only a selection on Items[2]
                        // triggers the next page.
                        if (SelectedItem == Items[Items.Count - 1])
                        {
                            if ((DataContext as ServerManagerLibrary.IBaseLogEntryPageCollectionDetailViewModel) is ServerManagerLibrary.IBaseLogEntryPageCollectionDetailViewModel vm)
                            {
                                e.Handled = true;
                                vm.NextPage(ServerManagerLibrary.SelectPosition.SelectFirstItemIfSelectionCleared).FireAndForget();
                            }
                        }
                    }
                    break;
                }
            }
            catch (Exception ex)
            {
                ServerManagerLibrary.MainViewModel.Instance.Log(ex);
            }
        }

        protected override void VM_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            base.VM_PropertyChanged(sender, e);
            try
            {
                // Only the hide-duplicates flag is handled here; all other property names are left
                // to the base handler called above.
                if (e.PropertyName == "IsHideDuplicatesEnabled")
                {
                    if (VM != null)
                    {
                        if (VM.IsHideDuplicatesSupported)
                        {
                            OnHideDuplicatedUpdated();
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        void OnHideDuplicatedUpdated()
        {
            if (VM != null)
            {
                if (VM.IsHideDuplicatesSupported)
                {
                    // Saves only on an actual difference, so repeated notifications with the same
                    // value cause no settings write.
                    if (Properties.Settings.Default.LogViewerHideDuplicates != VM.IsHideDuplicatesEnabled)
                    {
                        Properties.Settings.Default.LogViewerHideDuplicates = VM.IsHideDuplicatesEnabled;
                        Properties.Settings.Default.Save();
                    }
                }
            }
        }

        public void FilterSelectedEntries(object sender, RoutedEventArgs e)
        {
            try
            {
                // Does nothing when the data context lacks the interface; failures are shown to
                // the user rather than only logged.
                VM?.FilterSelectedEntries();
            }
            catch (Exception ex)
            {
                ServerManagerLibrary.Commands.DisplayException(ex);
            }
        }
    }
}
