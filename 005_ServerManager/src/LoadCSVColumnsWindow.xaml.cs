/*
 * Dialog that builds its view model from the caller's host, mask, previous-day flag, log type and
 * model flag, then starts loading without awaiting it. The view model's completion callback is
 * forwarded to the embedded data grid view.
 */
using System;
using System.Windows;
using ServerManagerLibrary;

namespace ServerManager
{
	public partial class LoadCSVColumnsWindow : WindowBase
	{
        public LoadCSVColumnsWindowViewModel VM { get; private set; }

        public LoadCSVColumnsWindow(SelectHostViewModel selectHostVM, string mask, bool usePreviousDay, LogTypes logType, bool isDatabaseModel)
        {
            InitializeComponent();
            LoadWindowState();

            VM = new LoadCSVColumnsWindowViewModel(selectHostVM, mask, usePreviousDay, logType, isDatabaseModel);
            DataContext = VM;
            // Assigned before LoadAsync starts, so the callback is already in place whenever
            // loading completes.
            VM.OnComplete = OnComplete;
            VM.LoadAsync().FireAndForget();
        }

        void OK(object sender, RoutedEventArgs e)
		{
            try
            {
                DialogResult = true;
            }
            catch (Exception ex)
            {
                Commands.DisplayException(ex);
            }
        }

		void Cancel(object sender, RoutedEventArgs e)
		{
			DialogResult = false;
        }

        public void OnComplete()
        {
            dataGridContainerView.OnComplete();
        }
    }
}
