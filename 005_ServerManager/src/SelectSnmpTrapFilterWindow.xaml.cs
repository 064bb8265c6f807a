/*
 * Dialog that shows a caller-supplied SNMP trap viewer options view model and, on OK, saves the
 * paging options before closing.
 */
using System;
using System.Windows;
using ServerManagerLibrary;

namespace ServerManager
{
	public partial class SelectSnmpTrapFilterWindow : Window
    {
        public SnmpTrapViewerOptionsViewModel VM { get; private set; }

        public SelectSnmpTrapFilterWindow(SnmpTrapViewerOptionsViewModel vm)
		{
			InitializeComponent();

            VM = vm;
            DataContext = VM;
		}

		void OK(object sender, RoutedEventArgs e)
		{
            try
            {
                pagingOptionsCtrl.Save();
            }
            catch (Exception ex)
            {
                Commands.DisplayException(ex);
            }

            // Runs even if saving threw, so OK always closes the dialog with a true result after
            // any error is shown.
            DialogResult = true;
		}

		void Cancel(object sender, RoutedEventArgs e)
		{
			DialogResult = false;
        }
    }
}
