/*
 * Code-behind for a log paging bar. An editable combo box sets how many days or entries appear per
 * page, and a popup is opened from a date button. Key filtering limits the combo box to digits and
 * editing keys. Enter or a list selection then parses the value into the view model. It is saved
 * to the user settings only when it is one of the offered sizes. The view model is taken from
 * DataContext each time and is skipped when it is not the expected interface.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ServerManager.Properties;

using ServerManagerLibrary;

namespace ServerManager
{
    /// <summary>
    /// Interaction logic for LogPagingDateControl.xaml
    /// </summary>
    public partial class LogPagingDateControl : StackPanel
    {
        public LogPagingDateControl()
        {
            InitializeComponent();

            Loaded += new RoutedEventHandler(LogPagingDateControl_Loaded);
        }
        private void LogPagingDateControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Unhooking keeps the text from being reset to the view model value if Loaded fires
            // again.
            Loaded -= new RoutedEventHandler(LogPagingDateControl_Loaded);

            try
            {
                IBaseLogEntryPageCollectionDetailViewModel vm = DataContext as IBaseLogEntryPageCollectionDetailViewModel;
                if (null != vm)
                {
                    cbx.Text = vm.XPerPage.ToString();
                }
            }
            catch (Exception ex)
            {
                Commands.DisplayException(ex);
            }
        }
        /// <summary>
        /// Runs before the combo box sees a key. The listed keys pass through, and every other key
        /// is marked handled and dropped. That leaves only the top-row digits plus Back, Delete,
        /// Insert, the Left and Right arrows, and Enter; letters and a minus sign can never be
        /// typed.
        /// </summary>
        private void cbx_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            try
            {
                switch (e.Key)
                {
                    case Key.Back:
                    case Key.D0:
                    case Key.D1:
                    case Key.D2:
                    case Key.D3:
                    case Key.D4:
                    case Key.D5:
                    case Key.D6:
                    case Key.D7:
                    case Key.D8:
                    case Key.D9:
                    case Key.Delete:
                    case Key.Enter:
                    case Key.Insert:
                    case Key.Left:
                    case Key.Right:
                        e.Handled = false;
                        break;

                    default:
                        e.Handled = true;
                        break;
                }
            }
            catch (Exception ex)
            {
                Commands.DisplayException(ex);
            }
        }
        /// <summary>
        /// Enter commits whatever has been typed, even if it is not one of the listed items.
        /// </summary>
        private void Cbx_KeyDown(object sender, KeyEventArgs e)
        {
            try
            {
                switch (e.Key)
                {
                    case Key.Enter:
                        this.OnSelectionChanged();
                        e.Handled = true;
                        break;
                }
            }
            catch (Exception ex)
            {
                Commands.DisplayException(ex);
            }
        }
        /// <summary>
        /// The chosen item is copied into Text first, so OnSelectionChanged parses the new value
        /// rather than the one shown before the change.
        /// </summary>
        private void Cbx_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                if (0 < e.AddedItems.Count)
                {
                    cbx.Text = e.AddedItems[0].ToString();

                    this.OnSelectionChanged();
                    e.Handled = true;
                }
            }
            catch (Exception ex)
            {
                Commands.DisplayException(ex);
            }
        }
        /// <summary>
        /// The typed text from the template's edit box wins over cbx.Text when it is not empty. The
        /// value must parse as an int, or nothing changes.
        /// </summary>
        private void OnSelectionChanged()
        {
            IBaseLogEntryPageCollectionDetailViewModel vm = DataContext as IBaseLogEntryPageCollectionDetailViewModel;
            if (null == vm) { return; }

            string s = cbx.Text;
            // No null check follows, so the combo box must be editable and its template must
            // contain PART_EditableTextBox.
            TextBox txt = cbx.Template.FindName("PART_EditableTextBox", cbx) as TextBox;

            if ((false == String.IsNullOrEmpty(txt.Text)))
            {
                s = txt.Text;

                // Typed text that differs from the shown item clears the selection, so the list
                // does not still mark an item the value no longer matches.
                if (txt.Text != cbx.Text) cbx.SelectedItem = null;
            }

            if (String.IsNullOrEmpty(s)) { return; }

            int b;
            if (false == int.TryParse(s, out b)) { return; }

            // Any parsed number is applied, so typing 37 pages by 37 even when 37 is not an
            // offered size.
            vm.XPerPage = b;

            // Only offered sizes are remembered, so 37 in the example above lasts for this view
            // only, and an offered value is written to settings.
            if (vm.AvailableXPerPage.Contains(b))
            {
                // IsDaysPerPage chooses which of the two stored settings the value belongs to.
                if (vm.IsDaysPerPage)
                {
                    // Saving only on a real change avoids rewriting the settings file when the
                    // same size is chosen again.
                    if (Settings.Default.LogViewerDaysPerPage != vm.XPerPage)
                    {
                        Settings.Default.LogViewerDaysPerPage = vm.XPerPage;
                        Settings.Default.Save();
                    }
                }
                else
                {
                    if (Settings.Default.LogViewerEntriesPerPage != vm.XPerPage)
                    {
                        Settings.Default.LogViewerEntriesPerPage = vm.XPerPage;
                        Settings.Default.Save();
                    }
                }
            }
        }

        /// <summary>
        /// While the pointer is over the date button, clicks outside the popup do not close it.
        /// Once the pointer leaves, an outside click closes it again.
        /// </summary>
        private void btnDate_MouseEnter(object sender, MouseEventArgs e)
        {
            popup.StaysOpen = true;
        }

        private void btnDate_MouseLeave(object sender, MouseEventArgs e)
        {
            popup.StaysOpen = false;
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            popup.IsOpen = false;
        }
    }
}
