using ServerManagerLibrary;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace ServerManager
{
    public partial class ListComboBoxControl : UserControl
    {
        /// <summary>
        /// Registered so the label text can be set or bound from XAML; the control keeps no other
        /// copy of it.
        /// </summary>
        public static readonly DependencyProperty LabelContentProperty =
            DependencyProperty.Register("LabelContent", typeof(string), typeof(ListComboBoxControl));

        /// <summary>
        /// Null whenever DataContext is not a SelectStringListModelViewModel2, so every handler
        /// checks it before use.
        /// </summary>
        SelectStringListModelViewModel2 VM
        {
            get {
                return DataContext as SelectStringListModelViewModel2;
            }
        }

        public string LabelContent
        {
            get => (string)GetValue(LabelContentProperty);
            set => SetValue(LabelContentProperty, value);
        }

        public ListComboBoxControl()
        {
            InitializeComponent();

            Loaded += UserControl_Loaded;
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                VM?.InitializationComplete();
            }
            catch (Exception ex)
            {
                Commands.DisplayException(ex);
            }
        }

        private void Cbx_KeyDown(object sender, KeyEventArgs e)
        {
            try
            {
                if (VM == null)
                    return;

                // Handling Enter keeps the key from reaching the combo box and the controls around
                // it.
                if (e.Key == Key.Enter)
                {
                    StringListItemViewModel vm = VM.Add();

                    // The false argument is passed only on this keyboard path; the Create button
                    // uses the default.
                    if (vm != null)
                        dataGrid.SetFocus(vm, false);

                    e.Handled = true;
                }
            }
            catch (Exception ex)
            {
                Commands.DisplayException(ex);
            }
        }

        private void OnSelectedChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                if (VM == null)
                    return;

                // SelectionChanged also fires when the selection changes with the drop-down
                // closed, so only a pick made in the open list adds an entry.
                if (cbx.IsDropDownOpen && cbx.SelectedValue != null)
                {
                    VM.Item = (string)cbx.SelectedValue;
                    VM.Add();
                    e.Handled = true;
                }
            }
            catch (Exception ex)
            {
                Commands.DisplayException(ex);
            }
        }

        private void Create(object sender, RoutedEventArgs e)
        {
            try
            {
                if (VM == null)
                    return;

                StringListItemViewModel vm = VM.Add();

                if (vm != null)
                    dataGrid.SetFocus(vm);
            }
            catch (Exception ex)
            {
                Commands.DisplayException(ex);
            }
        }

        private void Delete(object sender, RoutedEventArgs e)
        {
            try
            {
                if (VM == null)
                    return;

                // Holds the position to refocus after a removal; -1 means nothing is focused.
                int index = -1;

                foreach (StringListItemViewModel vm in VM.SelectedItems)
                {
                    index = VM.ItemVMs.IndexOf(vm);

                    if (index > -1)
                    {
                        // Removing the last row moves focus back one. With 3 rows, deleting index
                        // 2 focuses index 1; deleting index 0 of 3 focuses the row that moves into
                        // index 0.
                        if (index == VM.ItemVMs.Count - 1)
                            index--;

                        VM?.RemoveItem(vm);
                    }

                    // Bounds check: removing the only row leaves index -1, which focuses nothing.
                    if (index > -1 && index < VM.ItemVMs.Count)
                        dataGrid.SetFocus(VM.ItemVMs[index]);
                }
            }
            catch (Exception ex)
            {
                Commands.DisplayException(ex);
            }
        }
    }
}
