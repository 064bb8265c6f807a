/*
 * Modal dialog that builds a FilterSelectedEntriesViewModel from the sender it receives, validates
 * it on OK and keeps the saved filter in FilterVM; Cancel closes with a false result.
 */
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using ServerManagerLibrary;

namespace ServerManager
{
	public partial class FilterSelectedEntriesWindow : Window  
	{
        #region Properties

        public FilterViewModel FilterVM;
		public FilterSelectedEntriesViewModel VM;

        #endregion

        #region Constructor

        public FilterSelectedEntriesWindow(object sender)
		{
			InitializeComponent();

            VM = new FilterSelectedEntriesViewModel(sender);
            DataContext = VM;
        }

		#endregion

		#region Methods

        private void OK(object sender, RoutedEventArgs e)
        {
            // Click handlers cannot await, so the asynchronous OK work is started here.
            _OK().FireAndForget();
        }

        private async Task _OK()
        {
            if (VM.Validate())
            {
                // DialogResult is set only after Save completes, so FilterVM is filled whenever
                // the dialog returns true.
                FilterVM = await VM.Save();
                DialogResult = true;
            }
        }

        private void Cancel(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
		}

		#endregion
	}
}
