/*
 * Code-behind for a process-selection view whose file-name button opens a modal SelectFileWindow
 * that shares this view's SelectProcessViewModel, so the dialog's choice lands on the same model.
 */
using ServerManagerLibrary;
using System;
using System.CodeDom;
using System.Windows;
using System.Windows.Controls;

namespace ServerManager
{
    public partial class SelectProcessView : UserControl
    {
        private SelectProcessViewModel VM => DataContext as SelectProcessViewModel;

        public SelectProcessView() : base()
        {
            InitializeComponent();
        }

        private void SelectFileName(object sender, RoutedEventArgs e)
        {
            try
            {
                // Without a SelectProcessViewModel there is nothing to hand the dialog, so a
                // validation error is raised and shown through DisplayException.
                if (VM == null)
                {
                    throw new Exception(Properties.Resources.VALIDATION_ERROR_HOST);
                }

                // ShowDialog blocks until the window closes; owning it by the main window keeps it
                // above that window.
                new SelectFileWindow(VM)
                {
                    Owner = MainWindow.Instance
                }
                .ShowDialog();
            }
            catch (Exception ex)
            {
                Commands.DisplayException(ex);
            }
        }
    }
}
