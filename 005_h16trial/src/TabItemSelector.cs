using System.Windows.Controls;

namespace ServerManager
{
    using ServerManagerLibrary;
    /// <summary>
    /// Maps each tab or document view model to its view. The order matters: the first matching type
    /// wins, so a view model that derives from one tested earlier gets the earlier template.
    /// </summary>
    public class TabItemSelector : DataTemplateSelector
    {
        public System.Windows.DataTemplate GeneralControlTemplate { get; set; }
        public System.Windows.DataTemplate HelpContainerControlTemplate { get; set; }
        public System.Windows.DataTemplate HostGeneralControlTemplate { get; set; }
        public System.Windows.DataTemplate HostWindowsControlTemplate { get; set; }
        public System.Windows.DataTemplate HostSftpControlTemplate { get; set; }
        public System.Windows.DataTemplate HostFtpControlTemplate { get; set; }
        public System.Windows.DataTemplate HostSnmpControlTemplate { get; set; }
        public System.Windows.DataTemplate HostInventoryControlTemplate { get; set; }
        public System.Windows.DataTemplate ActionsControlTemplate { get; set; }
        public System.Windows.DataTemplate PingMonitorChartControlTemplate { get; set; }
        public System.Windows.DataTemplate PingMonitorRealTimeControlTemplate { get; set; }
        public System.Windows.DataTemplate CpuPropertiesControlTemplate { get; set; }
        public System.Windows.DataTemplate SSLCertificateDetailControlTemplate { get; set; }
        public System.Windows.DataTemplate WindowsSSLCertificateDetailControlTemplate { get; set; }
        public System.Windows.DataTemplate DigitalSignatureDetailControlTemplate { get; set; }
        public System.Windows.DataTemplate DnsBlDetailControlTemplate { get; set; }
        public System.Windows.DataTemplate DiskSpaceMonitorHistoryControlTemplate { get; set; }
        public System.Windows.DataTemplate SmartDetailControlTemplate { get; set; }
        public System.Windows.DataTemplate FileExplorerControlTemplate { get; set; }
        public System.Windows.DataTemplate FileIntegrityMonitorDetailControlTemplate { get; set; }
        public System.Windows.DataTemplate DirectoryWatcherMonitorHistoryControlTemplate { get; set; }
        public System.Windows.DataTemplate ADUserIntegrityMonitorDetailControlTemplate { get; set; }
        public System.Windows.DataTemplate SnmpGetMonitorChartControlTemplate { get; set; }
        public System.Windows.DataTemplate SnmpGetMonitorRealTimeControlTemplate { get; set; }
        
        public System.Windows.DataTemplate RealTimeMonitorControl { get; set; }
        public System.Windows.DataTemplate ExecutableStatusControlTemplate { get; set; }
        public System.Windows.DataTemplate ChartViewModelChartControlTemplate { get; set; }
        public System.Windows.DataTemplate MonitorStatusControlTemplate { get; set; }
        
        public System.Windows.DataTemplate LogRepositoryLogProperties { get; set; }
        public System.Windows.DataTemplate LogRepositoryEventLogProperties { get; set; }
        public System.Windows.DataTemplate LogRepositoryTextLogProperties { get; set; }
        public System.Windows.DataTemplate LogRepositoryGraphAuditLogProperties { get; set; }
        public System.Windows.DataTemplate LogRepositorySyslogProperties { get; set; }
        public System.Windows.DataTemplate LogRepositorySnmpTrapProperties { get; set; }
        public System.Windows.DataTemplate EvtxPropertiesCollectionControlTemplate { get; set; }
        
        public System.Windows.DataTemplate HostSummaryTemplate { get; set; }
        public System.Windows.DataTemplate HostLogSummaryTemplate { get; set; }
        

        #region IDataTemplateSelector Overrides

        /// <summary>
        /// Templates are set from XAML; any not set there is returned as null, which shows the item
        /// with no template.
        /// </summary>
        public override System.Windows.DataTemplate SelectTemplate(object item, System.Windows.DependencyObject container)
        {
            // Help is tested first, so any view model that exposes a help topic shows the help
            // container whatever its other type.
            if (item is IHelpTopic)
                return this.HelpContainerControlTemplate;

            if (item is GeneralTabViewModel)
                return this.GeneralControlTemplate;

            // The shared executable status base is tested before the host tabs, so a host tab
            // deriving from it would never reach its own template.
            if (item is BaseExecutableStatusTabViewModel)
                return this.ExecutableStatusControlTemplate;

            if (item is HostGeneralTabViewModel)
                return this.HostGeneralControlTemplate;

            if (item is HostWindowsTabViewModel)
                return this.HostWindowsControlTemplate;

            if (item is HostSftpTabViewModel)
                return this.HostSftpControlTemplate;

            if (item is HostFtpTabViewModel)
                return this.HostFtpControlTemplate;

            if (item is HostSnmpTabViewModel)
                return this.HostSnmpControlTemplate;

            if (item is HostInventoryTabViewModel)
                return this.HostInventoryControlTemplate;
            
            if (item is HostSummaryTabViewModel)
                return this.HostSummaryTemplate;

            if (item is HostLogSummaryTabViewModel)
                return this.HostLogSummaryTemplate;
            

            if (item is CpuPropertiesTabViewModel)
                return this.CpuPropertiesControlTemplate;

            // Several history and chart tabs share one chart template; a new chart tab that fits
            // that view can be added here.
            if (item is CpuMonitorHistoryTabViewModel)
                return this.ChartViewModelChartControlTemplate;

            if (item is MemoryMonitorHistoryTabViewModel)
                return this.ChartViewModelChartControlTemplate;

            // The real-time base is tested before the ping and SNMP real-time tabs further down,
            // so those show their own templates only if they do not derive from it.
            if (item is BaseRealTimeChartCollectionViewModel)
                return this.RealTimeMonitorControl;

            if (item is DiskSpaceMonitorHistoryTabViewModel)
                return this.DiskSpaceMonitorHistoryControlTemplate;

            if (item is SmartDetailTabViewModel)
                return this.SmartDetailControlTemplate;

            // The temporary file system tab reuses the file explorer view.
            if (item is FileSystemTabViewModel || item is TempFileSystemTabViewModel)
                return this.FileExplorerControlTemplate;

            if (item is PingMonitorChartTabViewModel)
                return this.PingMonitorChartControlTemplate;

            if (item is PingMonitorRealTimeTabViewModel)
                return this.PingMonitorRealTimeControlTemplate;

            if (item is SSLCertificateDetailTabViewModel)
                return this.SSLCertificateDetailControlTemplate;

            if (item is WindowsSSLCertificateDetailTabViewModel)
                return this.WindowsSSLCertificateDetailControlTemplate;

            if (item is DigitalSignatureDetailTabViewModel)
                return this.DigitalSignatureDetailControlTemplate;

            if (item is DnsBlDetailTabViewModel)
                return this.DnsBlDetailControlTemplate;

            if (item is FileIntegrityMonitorDetailTabViewModel)
                return this.FileIntegrityMonitorDetailControlTemplate;

            if (item is ADUserIntegrityMonitorDetailTabViewModel)
                return this.ADUserIntegrityMonitorDetailControlTemplate;

            if (item is DirectorySizeMonitorHistoryTabViewModel)
                return this.ChartViewModelChartControlTemplate;

            if (item is DirectoryWatcherMonitorHistoryTabViewModel)
                return this.DirectoryWatcherMonitorHistoryControlTemplate;

            if (item is FileMonitorHistoryTabViewModel)
                return this.ChartViewModelChartControlTemplate;

            if (item is DeleteTempFileChartTabViewModel)
                return this.ChartViewModelChartControlTemplate;

            if (item is SnmpGetMonitorChartTabViewModel)
                return this.SnmpGetMonitorChartControlTemplate;

            if (item is SnmpGetMonitorRealTimeTabViewModel)
                return this.SnmpGetMonitorRealTimeControlTemplate;

            if (item is Win32ProcessMonitorChartTabViewModel)
                return this.ChartViewModelChartControlTemplate;

            if (item is DatabaseMonitorHistoryTabViewModel)
                return this.ChartViewModelChartControlTemplate;

            if (item is TRMonitorChartTabViewModel)
                return this.ChartViewModelChartControlTemplate;

            if (item is MonitorDurationChartTabViewModel)
                return this.ChartViewModelChartControlTemplate;

            if (item is PerformanceCounterMonitorChartTabViewModel)
                return this.ChartViewModelChartControlTemplate;

            if (item is MonitorStatusTabViewModel)
                return this.MonitorStatusControlTemplate;

            

            // The log properties view model is tested before the per-source document view models,
            // so a type that derives from it would get the general properties view.
            if (item is LogRepositoryLogPropertiesViewModel)
                return this.LogRepositoryLogProperties;

            if (item is EventLogRepositoryLogDocViewModel )
                return this.LogRepositoryEventLogProperties;
            
            if (item is TextLogRepositoryLogDocViewModel)
                return this.LogRepositoryTextLogProperties;

            if (item is GraphAuditLogRepositoryLogDocViewModel)
                return this.LogRepositoryGraphAuditLogProperties;

            if (item is SyslogRepositoryLogDocViewModel)
                return this.LogRepositorySyslogProperties;

            if (item is SnmpTrapRepositoryLogDocViewModel)
                return this.LogRepositorySnmpTrapProperties;
            
            if (item is EvtxPropertiesCollectionViewModel)
                return this.EvtxPropertiesCollectionControlTemplate;
            
            // Actions is last, so any earlier matching type takes precedence.
            if (item is ActionsTabViewModel)
                return this.ActionsControlTemplate;
            
            // Unknown item types get no template.
            return null;
        }

        #endregion //IDataTemplateSelector Overrides
    }
}
