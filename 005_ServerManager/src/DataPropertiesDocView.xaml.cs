/*
 * Hosts a document view that, on its first Loaded event, tells its BaseViewModel data context that
 * initialization is complete and shows any exception through Commands.DisplayException.
 */
using System;
using System.Windows;
using ServerManagerLibrary;

namespace ServerManager
{
	public partial class DataPropertiesDocView : BaseDocumentView
	{
		#region DataPropertiesDocView

		public DataPropertiesDocView() : base()
		{
			InitializeComponent();

            Loaded += UserControl_Loaded;
		}

		void UserControl_Loaded(object sender, RoutedEventArgs e)
		{
            // Unsubscribes first, so a later Loaded event does not call InitializationComplete
            // again.
            Loaded -= UserControl_Loaded;
            try
            {
                BaseViewModel BaseVM = DataContext as BaseViewModel;
                BaseVM?.InitializationComplete();
            }
            catch (Exception ex)
            {
                Commands.DisplayException(ex);
            }
        }
		#endregion
	}
}
