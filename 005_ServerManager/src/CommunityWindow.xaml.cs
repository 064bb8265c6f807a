/*
 * Runs a modal dialog for entering or editing an SNMP community name. Each constructor builds a
 * fresh ListItemViewModel, binds it as the DataContext and focuses the text box. OK sets
 * DialogResult only after the model validates, and the caller reads the result from Value.
 */
using ServerManagerLibrary;
using System;
using System.Windows;

namespace ServerManager
{
    public partial class CommunityWindow : Window
    {
        public ListItemViewModel Value { get; private set; }

        public CommunityWindow() {
            InitializeComponent();
            // The invalid-community-name resource is attached as this item's error message before
            // any input is bound.
            this.Value = new ListItemViewModel() { ErrorMessage = ServerManagerLibrary.Resources.SNMP_ERROR_INVALID_COMMUNITY_NAME };
            this.DataContext = this.Value;
            this.txtValue.Focus();

            // Only this constructor subscribes to Loaded, so InitializationComplete runs after the
            // window has loaded.
            this.Loaded += this.Window_Loaded;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e) {
            this.Value.InitializationComplete();
        }

        public CommunityWindow(ListItemViewModel row) {
            InitializeComponent();
            // The dialog edits a new view model built from the row's name, not the row itself, so
            // a cancelled edit leaves the row unchanged.
            this.Value = new ListItemViewModel(row.Name) { ErrorMessage = ServerManagerLibrary.Resources.SNMP_ERROR_INVALID_COMMUNITY_NAME };
            this.DataContext = this.Value;
            this.txtValue.Focus();
        }

        private void OK(object sender, RoutedEventArgs e) {
            try {
                // Throwing on a failed validation sends it through the same catch as any other
                // error, so the message is shown and DialogResult stays unset, which keeps the
                // dialog open.
                if (!this.Value.Validate()) {
                    throw new Exception(ServerManagerLibrary.Resources.VALIDATION_ERRORS);
                }
                // Setting DialogResult to true closes the modal dialog and makes ShowDialog return
                // true.
                this.DialogResult = true;
            } 
            catch (Exception ex) {
                Commands.DisplayException(ex);
            }
        }

        private void Cancel(object sender, RoutedEventArgs e) {
            this.DialogResult = false;
        }
    }
}
