using System;
using System.Windows;
using System.Windows.Controls;
using ServerManagerLibrary;

namespace ServerManager
{
	/// <summary>
	/// Interaction logic for SyslogDataPropertiesDocView.xaml
	/// </summary>
	public partial class SyslogDataPropertiesDocView : BaseDocumentView
	{
		public SyslogDataPropertiesDocView()
		{
			this.InitializeComponent();

			this.Loaded += UserControl_Loaded;
		}

		private void UserControl_Loaded(object sender, RoutedEventArgs e)
		{
            // Unhooking first means InitializationComplete runs once per view even if Loaded fires
            // again after re-docking.
            Loaded -= UserControl_Loaded;
            try
            {
    			(DataContext as BaseViewModel)?.InitializationComplete();
            }
            catch (Exception ex)
            {
                // Errors from view model setup are shown to the user rather than leaving the
                // document half-loaded.
                Commands.DisplayException(ex);
			}
		}
	}
}
