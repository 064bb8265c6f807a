using System;
using System.Windows;
using System.Windows.Controls;
using ServerManagerLibrary;
using static ServerManagerLibrary.Commands;

namespace ServerManager.Views
{
    public partial class SelectObjectsWindow : WindowBase
    {
        public ISelectObjectsViewModel VM;

        public SelectObjectsWindow(ISelectObjectsViewModel vm)
        {
            InitializeComponent();
            LoadWindowState();

            VM = vm;
            DataContext = vm;
        }

        private void OK(object sender, RoutedEventArgs e)
        {
            try
            {
                VM.Select();
                // DialogResult is set only after Select returns, so a throwing Select leaves the
                // dialog open.
                DialogResult = true;
            }
            catch (Exception ex)
            {
                // The exception is shown and swallowed, keeping the dialog open for retry.
                DisplayException(ex);
            }
        }

        private void Cancel(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult closes a dialog opened with ShowDialog.
            DialogResult = false;
        }
    }
}
