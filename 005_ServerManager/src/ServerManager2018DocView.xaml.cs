/*
 * Document view that offers the ServerManager 2018 import and a "don't ask again" box tied to the
 * PromptServerManager2018Upgrade setting, showing any failure through Commands.DisplayException.
 */
using System;
using System.Windows;
using ServerManager.Properties;
using ServerManagerLibrary;

namespace ServerManager
{
    /// <summary>
    /// Interaction logic for ServerManager2018DocView.xaml
    /// </summary>
    public partial class ServerManager2018DocView : BaseDocumentView
    {
        public ServerManager2018DocView()
        {
            InitializeComponent();

            // The box shows the inverse of the setting: checked means the prompt is off.
            chkDontAskAgain.IsChecked = !Settings.Default.PromptServerManager2018Upgrade;
        }

        /// <summary>
        /// Opens the import document, the same upload as Configuration > Restore 2018.
        /// </summary>
        private void Import_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                MainViewModel.Instance.DisplayServerManagerImport2018Doc();
            }
            catch (Exception ex)
            {
                Commands.DisplayException.Invoke(ex);
            }
        }

        private void chkDontAskAgain_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // IsChecked is a nullable bool; a null (indeterminate) state leaves the setting
                // alone. Checked stores false, unchecked stores true, and the setting is persisted
                // at once.
                if (chkDontAskAgain.IsChecked != null)
                {
                    Settings.Default.PromptServerManager2018Upgrade = chkDontAskAgain.IsChecked.Value ? false : true;
                    Settings.Default.Save();
                }
            }
            catch (Exception ex)
            {
                Commands.DisplayException.Invoke(ex);
            }
        }
    }
}
