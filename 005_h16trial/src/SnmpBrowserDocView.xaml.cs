using ServerManagerLibrary;
using System;
using ServerManager.Properties;
using System.Windows;
using System.Windows.Input;

namespace ServerManager
{
    public partial class SnmpBrowserDocView : BaseDocumentView
    {
        public SnmpBrowserDocView()
        {
            InitializeComponent();

            Loaded += UserControl_Loaded;
            Unloaded += UserControl_Unloaded;
        }

        /// <summary>
        /// Unhooks itself so that reloading, such as a tab switch, does not reset the column width
        /// or run InitializationComplete again.
        /// </summary>
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            Loaded -= UserControl_Loaded;

            try
            {
                var converter = new GridLengthConverter();

                // An empty setting means no width was saved yet, so a default of 200
                // device-independent pixels is used.
                if (!string.IsNullOrEmpty(Settings.Default.SnmpBrowserLeftWidth))
                    snmpGrid.ColumnDefinitions[0].Width = (GridLength)converter.ConvertFromString(Settings.Default.SnmpBrowserLeftWidth);
                else
                    snmpGrid.ColumnDefinitions[0].Width = (GridLength)converter.ConvertFrom(200);

                // Handing the view model the SetFocus delegate lets it move focus into the tree.
                if (DataContext is SnmpBrowserDocViewModel vm)
                {
                    vm.SetFocus = SetFocus;
                    vm.InitializationComplete();
                }
            }
            catch (Exception)
            {
            }
        }

        private void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {
            try
            {
                var converter = new GridLengthConverter();
                // Saved as text in GridLengthConverter form, which the Loaded handler reads back.
                Settings.Default.SnmpBrowserLeftWidth = converter.ConvertToString(snmpGrid.ColumnDefinitions[0].Width);
                Settings.Default.Save();
            }
            catch (Exception ex)
            {
                Commands.DisplayException(ex);
            }
        }

        public void SetFocus(SnmpVariableViewModel vm)
        {
            // Calls Keyboard.Focus as well as Focus, so the tree gets keyboard focus and not only
            // logical focus.
            tvw.Focus();
            Keyboard.Focus(tvw);

            if (vm != null)
            {
                vm.DocumentVM.SelectedItem = vm;
                vm.IsFocused = true;
            }
        }

        private void Copy(object sender, ExecutedRoutedEventArgs e)
        {
            if (DataContext is ITreeViewViewModel vm)
                Commands.Copy(vm.SelectedItem);
        }
    }
}
