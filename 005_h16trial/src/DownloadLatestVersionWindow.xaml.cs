using ServerManagerLibrary;
using ServerManagerWindowsLibrary;
using System;
using System.Windows;
using System.Windows.Controls;

namespace ServerManager
{
    /// <summary>
    /// DownloadLatestVersionWindow.xaml 的交互逻辑
    /// </summary>
    public partial class DownloadLatestVersionWindow : Window
    {
        private readonly VersionUpdater versionUpdater;

        public DownloadLatestVersionWindow(VersionUpdater versionUpdater)
        {
            this.versionUpdater = versionUpdater;
            // The updater is the binding source, so progress shown in the window comes from it.
            this.DataContext = versionUpdater;
            InitializeComponent();
            // Downloading starts only once the window is shown, so failures surface over a visible
            // window.
            this.Loaded += Window_Loaded;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                versionUpdater.Download();
            }
            catch (Exception ex)
            {
                    Commands.DisplayException(ex);
            }
        }

        private void Cancel(object sender, RoutedEventArgs e)
        {
            try
            {
                versionUpdater.Cancel();
                // Setting DialogResult closes the window; it is skipped if cancelling throws,
                // leaving the window open.
                this.DialogResult = false;
            }
            catch (Exception ex)
            {
                  Commands.DisplayException(ex);
            }
        }
    }
}
