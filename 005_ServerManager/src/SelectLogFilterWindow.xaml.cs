/*
 * Modal dialog that edits a LogViewerOptionsViewModel supplied by the caller; OK saves the ctrl
 * control's state and closes with a true result.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using ServerManagerLibrary;

namespace ServerManager
{
    public partial class SelectLogFilterWindow : Window
    {

        #region Properties

        public LogViewerOptionsViewModel VM { get; private set; }

		#endregion

        #region Constructor
        public SelectLogFilterWindow(LogViewerOptionsViewModel vm)
        {
            InitializeComponent();

            // The caller's own instance is kept and bound, so edits made in the dialog show up in
            // the caller's object.
            VM = vm;
            DataContext = VM;
        }

        #endregion

        #region Methods

        private void OK(object sender, RoutedEventArgs e)
        {
            try
            {
                ctrl.Save();
            }
            catch (Exception ex)
            {
                Commands.DisplayException(ex);
            }
            // Runs after the catch, so the dialog returns true even when Save threw.
            DialogResult = true;
        }

        private void Cancel(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        #endregion
    }
}
