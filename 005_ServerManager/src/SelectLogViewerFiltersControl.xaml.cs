/*
 * User control that copies the Info, Warning and Critical log filter flags from user settings into
 * its LogViewerOptionsViewModel data context when loaded. Save writes them back and also saves the
 * paging options control.
 */
using System;
using System.Windows;
using ServerManagerLibrary;
using ServerManager.Properties;

namespace ServerManager
{
	public partial class SelectLogViewerFiltersControl : BaseUserControl
	{
        #region SelectLogViewerFiltersControl

        public SelectLogViewerFiltersControl() : base()
		{
			InitializeComponent();

            Loaded += SelectLogFilterControl_Loaded;
		}

		void SelectLogFilterControl_Loaded(object sender, RoutedEventArgs e)
		{
            try
            {
                LogViewerOptionsViewModel VM = DataContext as LogViewerOptionsViewModel;
                // A data context of any other type leaves the flags untouched.
                if (VM == null)
                    return;

                VM.Info = Settings.Default.LogViewerInfo;
                VM.Warning = Settings.Default.LogViewerWarning;
                VM.Critical = Settings.Default.LogViewerCritical;
            }
            catch (Exception ex)
            {
                Commands.DisplayException(ex);
            }
        }

        public void Save()
        {
            LogViewerOptionsViewModel VM = DataContext as LogViewerOptionsViewModel;
            // Returns early when the data context is not that view model, which also skips saving
            // the paging options.
            if (VM == null)
                return;

            Settings.Default.LogViewerInfo = VM.Info;
            Settings.Default.LogViewerWarning = VM.Warning;
            Settings.Default.LogViewerCritical = VM.Critical;

            pagingOptionsCtrl.Save();
		}
		#endregion
	}
}
