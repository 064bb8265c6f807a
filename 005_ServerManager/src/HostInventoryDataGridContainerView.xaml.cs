/*
 * Keeps the visible host inventory grid columns between sessions through the HostSummaryColumns
 * user setting. On first load it reads the saved list of column header strings, switches on the
 * matching flags on the view model's TypeModel and then asks the view model to publish the change.
 * When a new report unloads, it turns the visible flags back into header strings and saves the
 * settings. Both directions map each flag to the same resource string, so a header written on
 * unload is recognized on the next load.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using ServerManager.Properties;
using ServerManagerLibrary;
using System.Collections.Specialized;

namespace ServerManager
{
    /// <summary>
    /// Interaction logic for HostInventoryDataGridContainerView.xaml
    /// </summary>
    public partial class HostInventoryDataGridContainerView
    {
        /// <summary>
        /// Captured at load so the unload handler can still read the column flags. It stays null
        /// when the DataContext is not a HostInventoryReportContentViewModel, and then both
        /// handlers do nothing.
        /// </summary>
        private HostInventoryReportContentViewModel vm;

        public HostInventoryDataGridContainerView()
        {
            this.InitializeComponent();
            this.Loaded += this.Control_Loaded;
            // Unloaded stays subscribed, so the columns are written back every time the control
            // leaves the visual tree, not just the first time.
            this.Unloaded += this.Control_Unloaded;
        }

        private void Control_Loaded(object sender, RoutedEventArgs e)
        {
            // Detached before anything else, even before a possible failure, so a later Loaded
            // does not reapply the saved columns over changes made since then.
            this.Loaded -= this.Control_Loaded;

            try
            {
                this.vm = this.DataContext as HostInventoryReportContentViewModel;

                if (vm != null)
                {
                    StringCollection savedColumns = Settings.Default.HostSummaryColumns;

                    // With no saved list, whether null or empty, the TypeModel keeps its own
                    // defaults; only a non-empty list replaces them.
                    if (savedColumns != null && savedColumns.Count > 0)
                    {
                        // The flags are cleared first, so a column missing from the saved list
                        // ends up hidden.
                        this.vm.TypeModel.StatusImage = false;
                        this.vm.TypeModel.Status = false;
                        this.vm.TypeModel.Host = false;
                        this.vm.TypeModel.OSVersion = false;
                        this.vm.TypeModel.OSBuildNumber = false;
                        this.vm.TypeModel.MacAddress = false;
                        this.vm.TypeModel.LocalIp = false;
                        this.vm.TypeModel.RemoteIp = false;
                        this.vm.TypeModel.Locale = false;
                        this.vm.TypeModel.ClientProduct = false;
                        this.vm.TypeModel.ClientVersion = false;
                        this.vm.TypeModel.LastConnection = false;
                        this.vm.TypeModel.LastInventory = false;
                        this.vm.TypeModel.Architecture = false;
                        this.vm.TypeModel.ClockSpeed = false;
                        this.vm.TypeModel.Cores = false;
                        this.vm.TypeModel.Memory = false;
                        this.vm.TypeModel.TemplateCount = false;

                        // Each saved entry is compared with the resource strings by exact,
                        // case-sensitive equality. An entry that matches none of them is ignored,
                        // and a duplicate only sets the same flag again. Example: a saved list of
                        // the empty string, STATUS and HOST leaves only StatusImage, Status and
                        // Host switched on.
                        foreach (string colName in savedColumns)
                        {
                            // The status image column has no header text, so it is saved and
                            // matched as an empty string.
                            if (colName == string.Empty)
                            {
                                this.vm.TypeModel.StatusImage = true;
                            }
                            else if (colName == ServerManagerLibrary.Resources.STATUS)
                            {
                                this.vm.TypeModel.Status = true;
                            }
                            else if (colName == ServerManagerLibrary.Resources.HOST)
                            {
                                this.vm.TypeModel.Host = true;
                            }
                            else if (colName == ServerManagerLibrary.Resources.HOST_INVENTORY_OS_VERSION)
                            {
                                this.vm.TypeModel.OSVersion = true;
                            }
                            else if (colName == ServerManagerLibrary.Resources.HOST_INVENTORY_OS_BUILD)
                            {
                                this.vm.TypeModel.OSBuildNumber = true;
                            }
                            else if (colName == ServerManagerLibrary.Resources.MAC_ADDRESS)
                            {
                                this.vm.TypeModel.MacAddress = true;
                            }
                            else if (colName == ServerManagerLibrary.Resources.IP_LOCAL)
                            {
                                this.vm.TypeModel.LocalIp = true;
                            }
                            else if (colName == ServerManagerLibrary.Resources.IP_REMOTE)
                            {
                                this.vm.TypeModel.RemoteIp = true;
                            }
                            else if (colName == ServerManagerLibrary.Resources.LOCALE)
                            {
                                this.vm.TypeModel.Locale = true;
                            }
                            else if (colName == ServerManagerLibrary.Resources.HOST_INVENTORY_CLIENT_PRODUCT)
                            {
                                this.vm.TypeModel.ClientProduct = true;
                            }
                            else if (colName == ServerManagerLibrary.Resources.CLIENT_VERSION)
                            {
                                this.vm.TypeModel.ClientVersion = true;
                            }
                            else if (colName == ServerManagerLibrary.Resources.HOST_INVENTORY_LAST_CONNECTED)
                            {
                                this.vm.TypeModel.LastConnection = true;
                            }
                            else if (colName == ServerManagerLibrary.Resources.HOST_INVENTORY_LAST_INVENTORY)
                            {
                                this.vm.TypeModel.LastInventory = true;
                            }
                            else if (colName == ServerManagerLibrary.Resources.ARCHITECTURE)
                            {
                                this.vm.TypeModel.Architecture = true;
                            }
                            else if (colName == ServerManagerLibrary.Resources.CLOCK_SPEED)
                            {
                                this.vm.TypeModel.ClockSpeed = true;
                            }
                            else if (colName == ServerManagerLibrary.Resources.CORES)
                            {
                                this.vm.TypeModel.Cores = true;
                            }
                            else if (colName == ServerManagerLibrary.Resources.MEMORY)
                            {
                                this.vm.TypeModel.Memory = true;
                            }
                            else if (colName == ServerManagerLibrary.Resources.MESSAGE)
                            {
                                this.vm.TypeModel.Message = true;
                            }
                            else if (colName == ServerManagerLibrary.Resources.TEMPLATE_COUNT)
                            {
                                this.vm.TypeModel.TemplateCount = true;
                            }
                        }

                        // Asks the view model to publish the changed flags once, after the whole
                        // saved list has been applied.
                        this.vm.NotifyPropertiesChanged();
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure while reading the settings is shown to the user instead of escaping
                // the Loaded handler, and flags already set before the failure keep their new
                // values.
                Commands.DisplayException(ex);
            }
        }

        private void Control_Unloaded(object sender, RoutedEventArgs e)
        {
            try
            {
                // Only a new report writes its columns back to the shared setting, so opening any
                // other report leaves the saved layout untouched.
                if (this.vm != null && this.vm.ReportModel.IsNew)
                {
                    // The list is built in the fixed order of the checks below, not in the order
                    // the columns appear on screen.
                    List<string> columns = new List<string>();

                    if (this.vm.TypeModel.StatusImage == true)
                    {
                        // Counterpart of the empty-string match in Control_Loaded.
                        columns.Add(string.Empty);
                    }

                    if (this.vm.TypeModel.Status == true)
                    {
                        columns.Add(ServerManagerLibrary.Resources.STATUS);
                    }

                    if (this.vm.TypeModel.Host == true)
                    {
                        columns.Add(ServerManagerLibrary.Resources.HOST);
                    }

                    if (this.vm.TypeModel.OSVersion == true)
                    {
                        columns.Add(ServerManagerLibrary.Resources.HOST_INVENTORY_OS_VERSION);
                    }

                    if (this.vm.TypeModel.OSBuildNumber == true)
                    {
                        columns.Add(ServerManagerLibrary.Resources.HOST_INVENTORY_OS_BUILD);
                    }

                    if (this.vm.TypeModel.MacAddress == true)
                    {
                        columns.Add(ServerManagerLibrary.Resources.MAC_ADDRESS);
                    }

                    if (this.vm.TypeModel.LocalIp == true)
                    {
                        columns.Add(ServerManagerLibrary.Resources.IP_LOCAL);
                    }

                    if (this.vm.TypeModel.RemoteIp == true)
                    {
                        columns.Add(ServerManagerLibrary.Resources.IP_REMOTE);
                    }

                    if (this.vm.TypeModel.Locale == true)
                    {
                        columns.Add(ServerManagerLibrary.Resources.LOCALE);
                    }

                    if (this.vm.TypeModel.ClientProduct == true)
                    {
                        columns.Add(ServerManagerLibrary.Resources.HOST_INVENTORY_CLIENT_PRODUCT);
                    }

                    if (this.vm.TypeModel.ClientVersion == true)
                    {
                        columns.Add(ServerManagerLibrary.Resources.CLIENT_VERSION);
                    }

                    if (this.vm.TypeModel.LastConnection == true)
                    {
                        columns.Add(ServerManagerLibrary.Resources.HOST_INVENTORY_LAST_CONNECTED);
                    }

                    if (this.vm.TypeModel.LastInventory == true)
                    {
                        columns.Add(ServerManagerLibrary.Resources.HOST_INVENTORY_LAST_INVENTORY);
                    }

                    if (this.vm.TypeModel.Architecture == true)
                    {
                        columns.Add(ServerManagerLibrary.Resources.ARCHITECTURE);
                    }

                    if (this.vm.TypeModel.ClockSpeed == true)
                    {
                        columns.Add(ServerManagerLibrary.Resources.CLOCK_SPEED);
                    }

                    if (this.vm.TypeModel.Cores == true)
                    {
                        columns.Add(ServerManagerLibrary.Resources.CORES);
                    }

                    if (this.vm.TypeModel.Memory == true)
                    {
                        columns.Add(ServerManagerLibrary.Resources.MEMORY);
                    }

                    if (this.vm.TypeModel.Message == true)
                    {
                        columns.Add(ServerManagerLibrary.Resources.MESSAGE);
                    }

                    if (this.vm.TypeModel.TemplateCount == true)
                    {
                        columns.Add(ServerManagerLibrary.Resources.TEMPLATE_COUNT);
                    }

                    // Settings stores a StringCollection, so the list is copied into one. A grid
                    // with every column hidden saves an empty collection, and the next load treats
                    // that like no saved setting and keeps the defaults.
                    StringCollection savedColumns = new StringCollection();
                    savedColumns.AddRange(columns.ToArray());

                    Settings.Default.HostSummaryColumns = savedColumns;
                    // Save writes the change out at once instead of leaving it only in memory.
                    Settings.Default.Save();
                }
            }
            catch (Exception ex)
            {
                // A failure here, including one raised by Save, is shown to the user, and the
                // setting may then remain unsaved.
                Commands.DisplayException(ex);
            }
        }
    }
}
