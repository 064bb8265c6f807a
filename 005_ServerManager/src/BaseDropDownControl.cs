using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using ServerManagerLibrary;

namespace ServerManager
{
    /// <summary>
    /// A picker whose drop-down (Popup) shows a tree of the objects to pick from and whose grid (DataGrid) lists those
    /// picked: a node clicked in the tree is added through the view model's AddCommand, Delete removes the selected rows.
    /// </summary>
    public abstract class BaseDropDownControl : BaseUserControl
    {
        private DateTime? lastClosedDT;

        protected abstract SelectedListDataGrid DataGrid { get; }

        protected abstract TreeView TreeView { get; }

        protected abstract Popup Popup { get; }

        protected abstract RowDefinitionEx ListBoxRow { get; }

        protected IBaseSelectTreeNodeViewModelsViewModel VM => DataContext as IBaseSelectTreeNodeViewModelsViewModel;

        protected void Popup_Closed(object sender, EventArgs e)
        {
            lastClosedDT = DateTime.Now;
        }

        protected void BtnDownChevron_MouseEnter(object sender, MouseEventArgs e)
        {
            Popup.StaysOpen = true;
        }

        protected void BtnDownChevron_MouseLeave(object sender, MouseEventArgs e)
        {
            Popup.StaysOpen = false;
        }

        /// <summary>Opens or closes the drop-down; a click just after it closed (the click that closed it) is dropped.</summary>
        protected void BtnDownChevron_Click(object sender, RoutedEventArgs e)
        {
            if (lastClosedDT.HasValue && DateTime.Now - lastClosedDT < TimeSpan.FromMilliseconds(200))
                return;
            Popup.IsOpen = !Popup.IsOpen;
            if (Popup.IsOpen)
                TreeView.Focus();
        }

        protected void Tvw_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            try
            {
                if (VM != null && TreeView.SelectedItem is TreeNodeViewModel node)
                {
                    VM.AddCommand.Execute(node);
                    Popup.IsOpen = false;
                    DataGrid.SetFocus(node);
                }
            }
            catch (Exception ex)
            {
                Commands.DisplayException(ex);
            }
        }

        protected void Delete(object sender, RoutedEventArgs e)
        {
            DataGrid.Delete();
        }
    }
}
