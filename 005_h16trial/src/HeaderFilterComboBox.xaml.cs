using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

using ServerManagerLibrary;

namespace ServerManager
{
    /// <summary>
    /// Interaction logic for HeaderFilterComboBox.xaml
    /// </summary>
    public partial class HeaderFilterComboBox : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// Time the popup last closed, used to ignore a chevron click that arrives right after
        /// closing.
        /// </summary>
        private DateTime? lastClosedDT = null;

        public HeaderFilterComboBox()
        {
            InitializeComponent();
            // Marks popup clicks as handled so they do not bubble up to the header and, for
            // example, sort the column.
            Popup.MouseDown += (sender, e) => { e.Handled = true; };
        }

        protected void BtnDownChevron_MouseEnter(object sender, MouseEventArgs e)
        {
            Popup.StaysOpen = true;
        }

        protected void BtnDownChevron_MouseLeave(object sender, MouseEventArgs e)
        {
            Popup.StaysOpen = false;
        }

        protected void BtnDownChevron_Click(object sender, RoutedEventArgs e)
        {
            // A click on the chevron first closes the open popup through StaysOpen=false; a click
            // within 200 ms of that close is dropped so the popup does not reopen at once.
            if (lastClosedDT.HasValue)
            {
                TimeSpan? dt = DateTime.Now - lastClosedDT.GetValueOrDefault();
                var mdt = TimeSpan.FromMilliseconds(200);

                if (dt < mdt)
                    return;
            }

            if (Popup.IsOpen)
                Popup.IsOpen = false;
            else
            {
                Popup.IsOpen = true;
                // Focus goes into the list so keyboard input reaches the filter items.
                itemsControl.Focus();
            }
        }

        protected void Popup_Closed(object sender, EventArgs e)
        {
            lastClosedDT = DateTime.Now;
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Popup.IsOpen = false;

                if (!(this.DataContext is ColumnFilterViewModel vm)) return;

                // The popup is closed before the filter runs; the filter is not awaited, so the UI
                // does not wait for it.
                vm.ApplyFilterAsync().FireAndForget();
            }
            catch (Exception)
            {
            }
        }
    }
}
