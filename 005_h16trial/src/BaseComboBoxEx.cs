using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace ServerManager
{
    public abstract class BaseComboBoxEx : UserControl
    {
        protected abstract System.Windows.Controls.Primitives.Popup Popup { get; }
        protected abstract ListBox Lst { get; }

        public BaseComboBoxEx()
        {
            this.Loaded += BaseComboBoxEx_Loaded;
        }

        private void BaseComboBoxEx_Loaded(object sender, RoutedEventArgs e)
        {
            this.Popup.Closed += Popup_Closed;
        }

        protected void BtnDownChevron_MouseEnter(object sender, MouseEventArgs e)
        {
            // While the pointer is over the chevron the popup stays open, so this button's own
            // click toggles it rather than the outside-click dismissal.
            this.Popup.StaysOpen = true;
        }

        protected void BtnDownChevron_MouseLeave(object sender, MouseEventArgs e)
        {
            this.Popup.StaysOpen = false;
        }

        DateTime? lastClosedDT = null;
        protected void BtnDownChevron_Click(object sender, RoutedEventArgs e)
        {
            // Clicking the chevron while a StaysOpen=false popup is open closes the popup on mouse
            // down; the click then arrives within 200 ms and would reopen it. The guard ignores
            // that click.
            if (lastClosedDT is not null && (DateTime.Now - lastClosedDT) < TimeSpan.FromMilliseconds(200)) return;
            if (this.Popup.IsOpen)
            {
                this.Popup.IsOpen = false;
                return;
            }
            this.Popup.IsOpen = true;
            // Focus moves to the list so the keyboard works at once in the opened popup.
            this.Lst.Focus();
        }

        private void Popup_Closed(object sender, EventArgs e)
        {
            this.lastClosedDT = DateTime.Now;
        }
    }
}
