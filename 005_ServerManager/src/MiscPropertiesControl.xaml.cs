/*
 * Shows and saves per-user client options: whether the tray icon is enabled, the client language,
 * the color theme, and six on/off flags kept in Properties.Settings. The constructor fills the
 * tray and flag checkboxes from current values. The Loaded handler runs once: it creates the
 * OptionsDat that the language handler later reads and saves through, sets the language and theme
 * boxes, and only then attaches the six checkbox Click handlers. Those handlers listen to Click
 * rather than Checked, so setting IsChecked from code never saves anything; only a user click
 * writes a flag and saves the settings at once.
 */
using Microsoft.Win32;
using ServerManagerLibrary;
using ServerManagerWindowsLibrary;
using ServerManagerWindowsLibrary.Tray;
using System;
using System.Windows;
using System.Windows.Controls;

namespace ServerManager
{
    /// <summary>
    /// Interaction logic for MiscPropertiesControl.xaml
    /// </summary>
    public partial class MiscPropertiesControl : BaseUserControl
    {
        /// <summary>
        /// Set in the Loaded handler; cbxClientLocale_SelectionChanged compares the chosen language
        /// to dat.Model.Language and saves through it.
        /// </summary>
        OptionsDat dat = null;

        public MiscPropertiesControl()
        {
            InitializeComponent();

            this.chkEnableTrayIcon.IsChecked = TrayIconHelper.IsEnabled();
            this.chkEnableTrayIcon.Click += EnableTrayIcon_Checked;
            this.Loaded += MiscPropertiesControl_Loaded;

            this.chkDashboard.IsChecked = Properties.Settings.Default.OpenDashboard;
            this.chkMonitors.IsChecked = Properties.Settings.Default.OpenMonitors;
            this.chkReports.IsChecked = Properties.Settings.Default.OpenReports;
            this.chkErrors.IsChecked = Properties.Settings.Default.OpenErrors;
            this.chkSyslog.IsChecked = Properties.Settings.Default.OpenSyslog;
            this.chkSnmp.IsChecked = Properties.Settings.Default.OpenSnmp;
        }

        /// <summary>
        /// first time loaded, set up the state
        /// </summary>
        void MiscPropertiesControl_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                // Loaded can fire again each time the control re-enters the visual tree; detaching
                // first keeps dat from being rebuilt and the Click handlers from being added
                // twice, which would save twice per click.
                Loaded -= MiscPropertiesControl_Loaded;

                this.dat = new OptionsDat(false);
                // If this selects a matching item, the selection handler finds the language
                // unchanged and does nothing.
                cbxClientLocale.Text = dat.Model.Language;

                // Setting the index raises cbxColorTheme_SelectionChanged, which saves and
                // reapplies only when the chosen item's Id differs from the stored Theme.
                cbxColorTheme.SelectedIndex = Properties.Settings.Default.Theme;

                chkDashboard.Click += chkDashboard_Checked;
                chkMonitors.Click += chkMonitors_Checked;
                chkReports.Click += chkReports_Checked;
                chkErrors.Click += chkErrors_Checked;
                chkSyslog.Click += chkSyslog_Checked;
                chkSnmp.Click += chkSnmp_Checked;
            }
            catch (Exception ex)
            {
                Commands.DisplayException(ex);
            }
        }

        /// <summary>
        /// enable or disable the SELTANIA tray 
        /// for this user
        /// </summary>
        void EnableTrayIcon_Checked(object sender, RoutedEventArgs e)
        {
            try
            {
                // The toggle has already flipped when Click runs, so IsChecked holds the new
                // state; null counts as unchecked.
                if (this.chkEnableTrayIcon.IsChecked == true)
                {
                    TrayIconHelper.EnableTrayIcon();
                }
                else
                {
                    // Declining the confirmation puts the checkmark back and leaves the tray icon
                    // enabled.
                    if (Commands.AskQuestion(ServerManagerLibrary.Resources.CONFIRM_DISABLE_TRAY_ICON) == false)
                    {
                        // The handler is detached around the reset so that restoring the checkmark
                        // cannot run this handler again.
                        this.chkEnableTrayIcon.Click -= EnableTrayIcon_Checked;
                        this.chkEnableTrayIcon.IsChecked = true;
                        this.chkEnableTrayIcon.Click += EnableTrayIcon_Checked;
                        return;
                    }

                    TrayIconHelper.DisableTrayIcon();
                }
            }
            catch (Exception ex)
            {
                Commands.DisplayException(ex);
            }
        }

        /// <summary>
        /// set the client locale and restart the tray icon if need be
        /// </summary>
        private void cbxClientLocale_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                // SelectedItem is null when nothing is selected, and the cast yields null for an
                // item that is not a string; both cases change nothing.
                string selected = cbxClientLocale.SelectedItem as string;

                if (selected != null)
                {
                    // Only a real change is saved, applied as the current culture and announced.
                    if (dat.Model.Language != selected)
                    {
                        dat.Model.Language = selected;
                        dat.Save();
                        dat.SetCultureInfo();

                        // The tray is restarted only when it is enabled; a disabled tray has
                        // nothing to restart.
                        if (chkEnableTrayIcon.IsChecked == true)
                        {
                            TrayIconHelper.Restart();
                        }

                        Commands.DisplayInformation(ServerManagerLibrary.Resources.MISC_OPTIONS_CLIENT_LOCALE_UPDATED);
                    }
                }
            }
            catch (Exception ex)
            {
                Commands.DisplayException(ex);
            }
        }

        /// <summary>
        /// change the current selection for the color theme
        /// setting
        /// </summary>
        void cbxColorTheme_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                // Items of any other type are ignored.
                if (cbxColorTheme.SelectedItem is PolymorphicType<ThemeTypes> selected)
                {
                    var theme = Properties.Settings.Default.Theme;

                    if (selected.Id != theme)
                    {
                        // The Id is stored narrowed to a byte, the same value that the Loaded
                        // handler assigns back as SelectedIndex.
                        Properties.Settings.Default.Theme = (byte)selected.Id;
                        Properties.Settings.Default.Save();

                        // The theme is applied only after the new value has been saved.
                        App.ApplyTheme(selected.Type);
                    }
                }
            }
            catch (Exception ex)
            {
                Commands.DisplayException(ex);
            }
        }

        private void chkDashboard_Checked(object sender, RoutedEventArgs e)
        {
            try
            {
                // IsChecked.Value throws if the box is in its indeterminate state; the catch below
                // shows that error and nothing is saved.
                Properties.Settings.Default.OpenDashboard = chkDashboard.IsChecked.Value;
                Properties.Settings.Default.Save();
            }
            catch (Exception ex)
            {
                Commands.DisplayException(ex);
            }
        }

        private void chkMonitors_Checked(object sender, RoutedEventArgs e)
        {
            try
            {
                Properties.Settings.Default.OpenMonitors = chkMonitors.IsChecked.Value;
                Properties.Settings.Default.Save();
            }
            catch (Exception ex)
            {
                Commands.DisplayException(ex);
            }
        }

        private void chkReports_Checked(object sender, RoutedEventArgs e)
        {
            try
            {
                Properties.Settings.Default.OpenReports = chkReports.IsChecked.Value;
                Properties.Settings.Default.Save();
            }
            catch (Exception ex)
            {
                Commands.DisplayException(ex);
            }
        }

        private void chkErrors_Checked(object sender, RoutedEventArgs e)
        {
            try
            {
                Properties.Settings.Default.OpenErrors = chkErrors.IsChecked.Value;
                Properties.Settings.Default.Save();
            }
            catch (Exception ex)
            {
                Commands.DisplayException(ex);
            }
        }

        private void chkSyslog_Checked(object sender, RoutedEventArgs e)
        {
            try
            {
                Properties.Settings.Default.OpenSyslog = chkSyslog.IsChecked.Value;
                Properties.Settings.Default.Save();
            }
            catch (Exception ex)
            {
                Commands.DisplayException(ex);
            }
        }

        private void chkSnmp_Checked(object sender, RoutedEventArgs e)
        {
            try
            {
                Properties.Settings.Default.OpenSnmp = chkSnmp.IsChecked.Value;
                Properties.Settings.Default.Save();
            }
            catch (Exception ex)
            {
                Commands.DisplayException(ex);
            }
        }
    }
}
