/*
 * Code-behind for a control that fills a grid from a tree shown in a drop-down popup, then edits,
 * removes and reorders the grid's entries. Every action goes through the
 * SelectLogRetentionsViewModel in DataContext. Clicking a tree node adds it and closes the popup,
 * while the grid buttons act on the grid's selected item. Exceptions from the handlers go to
 * Commands.DisplayException. The popup's Closed event records a time that the chevron button reads
 * so a click right after a close is ignored.
 */
using ServerManagerLibrary;

namespace ServerManager
{
    using System;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;
    using System.Windows.Controls.Primitives;

    public partial class SelectRetentionsControl : UserControl
    {
        /// <summary>
        /// Time the popup last closed, null until the first close. BtnDownChevron_Click reads it to
        /// drop clicks that come within 200 ms of a close.
        /// </summary>
        DateTime? lastClosedDT = null;

        /// <summary>
        /// Null when DataContext is not a SelectLogRetentionsViewModel, so callers use ?. or return
        /// early.
        /// </summary>
        SelectLogRetentionsViewModel VM
        {
            get { return DataContext as SelectLogRetentionsViewModel; }
        }

        public SelectRetentionsControl()
        {
            InitializeComponent();
            
            popup.Closed += Popup_Closed;
        }

        private void Edit(object sender, RoutedEventArgs e)
        {
            try
            {
                var tnvm = dg.SelectedItem as TreeNodeViewModel;
                if (tnvm != null)
                {
                    this.VM?.EditCommand.Execute(tnvm);
                }
            }
            catch (Exception ex)
            {
                Commands.DisplayException(ex);
            }
        }

        private void Remove(object sender, RoutedEventArgs e)
        {
            try
            {
                this.VM?.RemoveCommand.Execute(sender);
                this.dg.Focus();
            }
            catch (Exception ex)
            {
                Commands.DisplayException(ex);
            }
        }

        private void Tvw_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            try
            {
                if (this.VM == null)
                    return;

                var tnvm = tvw.SelectedItem as TreeNodeViewModel;
                if (tnvm != null)
                {
                    // The popup closes and the grid focuses the view model's SelectedItem only
                    // when Add returns true; otherwise the popup stays open.
                    if(this.VM.Add(tnvm))
                    {
                        popup.IsOpen = false;
                        this.dg.SetFocus(this.VM.SelectedItem);
                    }
                }
            }
            catch (Exception ex)
            {
                Commands.DisplayException(ex);
            }
        }

        private void Lvw_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            Edit(sender, e);
            // Marks the double-click handled after Edit so it stops routing further.
            e.Handled = true;
        }

        private void BtnDownChevron_MouseEnter(object sender, MouseEventArgs e)
        {
            // While the pointer is over the chevron, the popup does not close on outside clicks,
            // so the button's own Click decides whether to open or close it.
            popup.StaysOpen = true;
        }

        private void BtnDownChevron_MouseLeave(object sender, MouseEventArgs e)
        {
            popup.StaysOpen = false;
        }

        private void BtnDownChevron_Click(object sender, RoutedEventArgs e)
        {
            if (lastClosedDT.HasValue)
            {
                // A click within 200 ms of a close counts as the same gesture that closed the
                // popup and is ignored. For example, with a close at t, a click at t+150 ms
                // returns here, while one at t+250 ms toggles the popup.
                if (DateTime.Now - lastClosedDT < TimeSpan.FromMilliseconds(200))
                    return;
            }

            if (popup.IsOpen)
                popup.IsOpen = false;
            else
            {
                popup.IsOpen = true;
                // Focus moves to the tree so keyboard input goes there as soon as the popup opens.
                tvw.Focus();
            }
        }

        private void Popup_Closed(object sender, EventArgs e)
        {
            lastClosedDT = DateTime.Now;
        }

        private void Top(object sender, RoutedEventArgs e)
        {
            try
            {
                if (dg.SelectedItem is TemplateViewModel vm)
                {
                    this.VM?.MoveToTop(vm);
                    SelectItem(vm);
                }
            }
            catch (Exception ex)
            {
                Commands.DisplayException(ex);
            }
        }
        
        private void Up(object sender, RoutedEventArgs e)
        {
            try
            {
                if (dg.SelectedItem is TemplateViewModel vm)
                {
                    this.VM?.MoveUp(vm);
                    SelectItem(vm);
                }
            }
            catch (Exception ex)
            {
                Commands.DisplayException(ex);
            }
        }
        
        private void Down(object sender, RoutedEventArgs e)
        {
            try
            {
                if (dg.SelectedItem is TemplateViewModel vm)
                {
                    this.VM?.MoveDown(vm);
                    SelectItem(vm);
                }
            }
            catch (Exception ex)
            {
                Commands.DisplayException(ex);
            }
        }
        
        private void Bottom(object sender, RoutedEventArgs e)
        {
            try
            {
                if (dg.SelectedItem is TemplateViewModel vm)
                {
                    this.VM?.MoveToBottom(vm);
                    SelectItem(vm);
                }
            }
            catch (Exception ex)
            {
                Commands.DisplayException(ex);
            }
        }

        /// <summary>
        /// Scrolls the moved item into view and reselects it, since its row position has just
        /// changed.
        /// </summary>
        private void SelectItem(TemplateViewModel retentionVM)
        {
            dg.ScrollIntoView(retentionVM);
            dg.SelectedItem = retentionVM;
        }
    }
}
