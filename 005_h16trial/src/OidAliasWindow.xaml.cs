using ServerManagerLibrary;
using System;
using System.Windows;
using System.Windows.Controls;

namespace ServerManager
{
    /// <summary>
    /// Interaction logic for OidAliasWindow.xaml
    /// </summary>
    public partial class OidAliasWindow : Window
    {
        /// <summary>
        /// Holds the edited OID and alias; callers read it only after the dialog returns true.
        /// </summary>
        public MetaDataRow Value { get; private set; }

        public OidAliasWindow()
        {
            InitializeComponent();

            // A new alias starts with the OID prefix "1.3.6" and no alias value.
            Value = new MetaDataRow("1.3.6", null)
            {
                AttributeLabel = ServerManagerLibrary.Resources.SNMP_OID,
                ValueLabel = ServerManagerLibrary.Resources.ALIAS
            };

            DataContext = Value;
            txtOid.Focus();

            // Only the add-new constructor calls InitializationComplete on load; the edit
            // constructor does not.
            Loaded += Window_Loaded;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            Value.InitializationComplete();
        }

        public OidAliasWindow(MetaDataRow row)
        {
            InitializeComponent();

            // Edits a copy, so the caller's row stays unchanged when the dialog is cancelled or
            // fails validation.
            Value = new MetaDataRow(row.Attribute, row.Value)
            {
                AttributeLabel = ServerManagerLibrary.Resources.SNMP_OID,
                ValueLabel = ServerManagerLibrary.Resources.ALIAS
            };

            DataContext = Value;
            txtOid.Focus();
        }

        private void OK(object sender, RoutedEventArgs e)
        {
            try
            {
                // Failed validation is raised as an exception so the shared error display shows it
                // and the dialog stays open.
                if(!Value.Validate())
                {
                    throw new Exception(ServerManagerLibrary.Resources.VALIDATION_ERRORS);
                }

                this.DialogResult = true;
            }
            catch (Exception ex)
            {
                Commands.DisplayException(ex);
            }
        }

        private void Cancel(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
        }
    }
}
