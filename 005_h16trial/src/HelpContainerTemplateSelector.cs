using System.Windows;
using System.Windows.Controls;
using System.ComponentModel.Design.Serialization;
using ServerManagerLibrary;

namespace ServerManager
{
    /// <summary>
    /// Chooses the settings panel for each page view model. The type checks run top to bottom and
    /// the first match wins. A view model that matches more than one check therefore always gets
    /// the earlier template, so keep the order in mind when adding or moving a check. Every
    /// property here is set from outside, usually in markup, and any that is never assigned makes
    /// its matching pages show no template from this selector.
    /// </summary>
    public class HelpContainerTemplateSelector : DataTemplateSelector
    {
        //task object templates
        public DataTemplate LogonMonitorTabTemplate { get; set; }
        
        /// <summary>
        /// Returned for ADUserMonitorTabViewModel pages.
        /// </summary>
        public DataTemplate ADUserMonitorTemplate { get; set; }

        /// <summary>
        /// Returned for ADUserIntegrityMonitorTabViewModel pages.
        /// </summary>
        public DataTemplate ADUserIntegrityMonitorTemplate { get; set; }
        
        public DataTemplate SnmpTrapMonitorTabTemplate { get; set; }
        
        public DataTemplate SnmpTrapConsolidationTabTemplate { get; set; }
        
        /// <summary>
        /// Returned for WindowsSSLCertificateMonitorTabViewModel pages.
        /// </summary>
        public DataTemplate WindowsSSLCertificateMonitorTabTemplate { get; set; }
        
        public DataTemplate AccountLockoutMonitorTabTemplate { get; set; }
        
        /// <summary>
        /// Returned for LogRetentionTabViewModel pages. That type is tested again further down
        /// against RetentionControlTemplate, but this earlier check always matches first.
        /// </summary>
        public DataTemplate LogRetentionTabTemplate { get; set; }

        public DataTemplate HostGeneralTabTemplate { get; set; }
        
        public DataTemplate HostWindowsTabTemplate { get; set; }
        
        /// <summary>
        /// Returned for HostSftpTabViewModel pages, not for a type with the Sftp name first.
        /// </summary>
        public DataTemplate SftpClientTabTemplate { get; set; }
        
        /// <summary>
        /// Returned for HostFtpTabViewModel pages.
        /// </summary>
        public DataTemplate FtpClientTabTemplate { get; set; }
        
        public DataTemplate HostSnmpTabTemplate { get; set; }
        
        public DataTemplate HostTemplateExclusionsTabTemplate { get; set; }
        
        /// <summary>
        /// Returned for HostContactTabViewModel pages.
        /// </summary>
        public DataTemplate ContactTabTemplate { get; set; }
        
        public DataTemplate HostWmiTabTemplate { get; set; }
        
        //report object templates
        public DataTemplate HashCheckReportTabTemplate { get; set; }
        
        /// <summary>
        /// Returned for DuplicateFilesReportPropertiesViewModel. The target directories page of the
        /// same report uses DirectoryMonitorFilterControlTemplate instead.
        /// </summary>
        public DataTemplate DuplicateFilesReportTabTemplate { get; set; }
        
        public DataTemplate SortedFilesReportTabTemplate { get; set; }
        
        public DataTemplate PermissionFilesReportTabTemplate { get; set; }
        
        /// <summary>
        /// Returned for UserFilterOptionsTabViewModel pages.
        /// </summary>
        public DataTemplate DirectoryServicesUserFilterOptionsTabTemplate { get; set; }
        
        /// <summary>
        /// Returned for UserFilterAssignmentTabViewModel pages.
        /// </summary>
        public DataTemplate DirectoryServicesUserFilterAssignmentTabTemplate { get; set; }
        
        //common
        public DataTemplate MonitorHierarchyPropertiesTemplate { get; set; }

        /// <summary>
        /// Returned for LogReportExplicitTabViewModel. EventLogReportExplicitTabViewModel has its
        /// own check near the end and gets ExplicitEventLogsControlTemplate.
        /// </summary>
        public DataTemplate ExplicitLogsTemplate { get; set; }
        
        /// <summary>
        /// Returned for EventLogReportExplicitTabViewModel pages.
        /// </summary>
        public DataTemplate ExplicitEventLogsControlTemplate { get; set; }

        /// <summary>
        /// Returned for any item that implements IEventLogItemModels. Because this is an interface
        /// check placed early, any later class check for a type that also implements the interface
        /// is never reached for that type.
        /// </summary>
        public DataTemplate SelectEventLogsTemplate { get; set; }

        /// <summary>
        /// Shared by the BatchTextLogMonitorViewModel and BatchDigitalSignatureMonitorViewModel
        /// pages, so changing this panel affects both.
        /// </summary>
        public DataTemplate TextLogSelectLogsControlTemplate { get; set; }

        /// <summary>
        /// Shared by the batch Graph audit log consolidation and monitor pages.
        /// </summary>
        public DataTemplate SelectGraphAuditLogsControlTemplate { get; set; }

        public DataTemplate EventLogConsolidationRulesControlTemplate { get; set; }

        /// <summary>
        /// Serves both EventLogMonitorTabViewModel and EventLogConsolidationMonitorTabViewModel.
        /// </summary>
        public DataTemplate EventLogMonitorControlTemplate { get; set; }

        public DataTemplate EventLogBackupControlTemplate { get; set; }

        public DataTemplate SyslogConsolidationControlTemplate { get; set; }

        public DataTemplate SyslogMonitorControlTemplate { get; set; }

        public DataTemplate TextLogConsolidationRulesControlTemplate { get; set; }

        public DataTemplate TextLogConsolidationMonitorControlTemplate { get; set; }

        /// <summary>
        /// Shared by the monitor and consolidation read-options pages for text logs.
        /// </summary>
        public DataTemplate TextLogReadOptionsControlTemplate { get; set; }

        public DataTemplate TextLogMonitorControlTemplate { get; set; }

        public DataTemplate TextLogBackupControlTemplate { get; set; }

        /// <summary>
        /// Serves both SVConsolidationColumnsTabViewModel and SVMonitorColumnsTabViewModel.
        /// </summary>
        public DataTemplate CsvColumnsTab { get; set; }
        
        public DataTemplate GraphAuditLogConsolidationRulesControlTemplate { get; set; }
        
        /// <summary>
        /// Serves both the Graph audit log consolidation monitor page and the Graph audit log
        /// monitor page.
        /// </summary>
        public DataTemplate GraphAuditLogMonitorControlTemplate { get; set; }

        /// <summary>
        /// Bound to LogRetentionTabViewModel in the selector, but the earlier check for that same
        /// type returns LogRetentionTabTemplate first.
        /// </summary>
        public DataTemplate RetentionControlTemplate{ get; set; }
        
        /// <summary>
        /// Shared by the batch defrag, SMART, disk space and disk space shares pages.
        /// </summary>
        public DataTemplate SelectDisksControlTemplate{ get; set; }
        
        
        /// <summary>
        /// Serves both the syslog monitor and the syslog consolidation regular expression pages.
        /// </summary>
        public DataTemplate SyslogRegExTabView { get; set; }
        
        /// <summary>
        /// Serves the regular expression pages for text log, event log and Graph audit log, in both
        /// monitor and consolidation forms, six view model types in all.
        /// </summary>
        public DataTemplate LogRegExTabView { get; set; }
        
        /// <summary>
        /// Returned for SecurityEventLogFiltersTabViewModel pages.
        /// </summary>
        public DataTemplate SecurityEventLogReportFilters { get; set; }
        
        public DataTemplate ReportColumns { get; set; }
        
        /// <summary>
        /// Tested before ReportColumns. If ReportRegExColumnsTabViewModel derives from
        /// ReportColumnsTabViewModel, this order is what keeps the regex pages on their own panel.
        /// </summary>
        public DataTemplate ReportRegExColumns { get; set; }

        /// <summary>
        /// Serves both DiskSpaceMonitorTabViewModel and DiskSpaceSharesMonitorTabViewModel.
        /// </summary>
        public DataTemplate DiskSpaceMonitorControlTemplate { get; set; }

        public DataTemplate DeleteTempFilesControlTemplate { get; set; }
        
        /// <summary>
        /// Returned for any item that implements ISelectedMaskViewModel, and also for
        /// SelectDirectoriesTabViewModel.
        /// </summary>
        public DataTemplate DirectoriesControlTemplate { get; set; }

        /// <summary>
        /// Shared by the seven select-directories pages of the directory, file and duplicate files
        /// features.
        /// </summary>
        public DataTemplate DirectoryMonitorFilterControlTemplate { get; set; }

        public DataTemplate DirectoryCleanerControlTemplate { get; set; }

        public DataTemplate DirectorySizeMonitorControlTemplate { get; set; }

        public DataTemplate DirectoryWatcherMonitorControlTemplate { get; set; }

        public DataTemplate FileConsolidationControlTemplate { get; set; }

        public DataTemplate FileIntegrityMonitorControlTemplate { get; set; }

        public DataTemplate FileMonitorControlTemplate { get; set; }

        /// <summary>
        /// Returned for DirectoryMonitorFilterTabViewModel, the report page. It is a separate
        /// template from DirectoryMonitorFilterControlTemplate.
        /// </summary>
        public DataTemplate ReportDirectoryMonitorFilterControlTemplate { get; set; }
        
        /// <summary>
        /// Returned for EventLogsTabViewModel. Its check comes after the IEventLogItemModels
        /// interface check, so an EventLogsTabViewModel that implements that interface gets
        /// SelectEventLogsTemplate instead.
        /// </summary>
        public DataTemplate ReportSelectEventLogsTemplate { get; set; }
        
        public DataTemplate AccountLockoutReportOptionsControlTemplate { get; set; }
        
        public DataTemplate EventLogAccountLockoutReportOptionsControlTemplate { get; set; }
        
        public DataTemplate LogReportDateRangeControlTemplate { get; set; }
        
        public DataTemplate HostInventoryReportOptionsControlTemplate { get; set; }
        
        public DataTemplate EventLogReportOptionsControlTemplate { get; set; }
        
        public DataTemplate SyslogReportOptionsControlTemplate { get; set; }
        
        /// <summary>
        /// Serves both TextLogReportPropertiesViewModel and SiemReportPropertiesViewModel.
        /// </summary>
        public DataTemplate TextLogReportOptionsControlTemplate { get; set; }
        
        public DataTemplate GraphAuditLogReportOptionsControlTemplate { get; set; }
        
        public DataTemplate SnmpTrapReportOptionsControlTemplate { get; set; }
        
        public DataTemplate FailedLogonsReportOptionsControlTemplate { get; set; }
        
        public DataTemplate SuccessLogonsReportOptionsControlTemplate { get; set; }
        
        public DataTemplate LogonsReportColumnOptionsTemplate { get; set; }
        
        public DataTemplate LogonSessionsReportOptionsControlTemplate { get; set; }
        
        public DataTemplate ObjectAccessReportOptionsControlTemplate { get; set; }
        
        public DataTemplate SummaryReportAssignmentsControlTemplate { get; set; }
        
        public DataTemplate SummaryReportOptionsControlTemplate { get; set; }

        public DataTemplate AutoConfigPropertiesTemplate { get; set; }
        
        public DataTemplate AutoConfigAssignmentsTemplate { get; set; }

        public DataTemplate AgentServerPropertiesTemplate { get; set; }

        public DataTemplate SyslogServerPropertiesTemplate { get; set; }

        public DataTemplate SnmpTrapServerPropertiesTemplate { get; set; }
        
        public DataTemplate AgentTemplateSettingsTemplate { get; set; }

        /// <summary>
        /// Returned for SshMonitorTabViewModel pages.
        /// </summary>
        public DataTemplate SshMonitorTabTemplate { get; set; }

        /// <summary>
        /// Returned for SshShellTabViewModel pages.
        /// </summary>
        public DataTemplate SshShellTemplate { get; set; }

        public DataTemplate MonitorTriggerSuppressionTemplate { get; set; }

        /// <summary>
        /// Returned for any item that implements ITemplateTestPropertiesViewModel.
        /// </summary>
        public DataTemplate TemplateTestPropertiesTabTemplate { get; set; }

        /// <summary>
        /// WPF calls this method for each content item to get its template. The item may be null or
        /// of any type, and a null item matches no check. Every check is an is test, so subclasses
        /// and interface implementers match too.
        /// </summary>
        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {            
            //if content is of type HostGeneralTabViewModel return HostGeneralTabTemplate          
            if (item is HostGeneralTabViewModel)
                return HostGeneralTabTemplate;

            //if content is of type HostWindowsTabViewModel return HostWindowsTabTemplate   
            if (item is HostWindowsTabViewModel)
                return HostWindowsTabTemplate;

            //if content is of type HostSftpTabViewModel return SftpClientTabTemplate   
            if (item is HostSftpTabViewModel)
                return SftpClientTabTemplate;

            //if content is of type HostFtpTabViewModel return FtpClientTabTemplate
            if (item is HostFtpTabViewModel)
                return FtpClientTabTemplate;

            //if content is of type HostSnmpTabViewModel return HostSnmpTabTemplate
            if (item is HostSnmpTabViewModel)
                return HostSnmpTabTemplate;

            //if content is of type HostTemplateExclusionsTabViewModel return HostTemplateExclusionsTabTemplate   
            if (item is HostTemplateExclusionsTabViewModel)
                return HostTemplateExclusionsTabTemplate;

            //if content is of type HostContactTabViewModel return ContactTabTemplate   
            if (item is HostContactTabViewModel)
                return ContactTabTemplate;

            //if content is of type HostWmiTabViewModel return HostWmiTabTemplate   
            if (item is HostWmiTabViewModel)
                return HostWmiTabTemplate;
            
            // This interface check sits ahead of most class checks. A view model that implements
            // it gets the test properties panel even if its own class is listed further down.
            if (item is ITemplateTestPropertiesViewModel)
                return TemplateTestPropertiesTabTemplate;
            
            //if content is of type SnmpTrapMonitorTabViewModel return SnmpTrapMonitorTabTemplate   
            if (item is SnmpTrapMonitorTabViewModel)
                return SnmpTrapMonitorTabTemplate;
            
            //if content is of type SnmpTrapConsolidationTabViewModel return SnmpTrapConsolidationTabTemplate   
            if (item is SnmpTrapConsolidationTabViewModel)
                return SnmpTrapConsolidationTabTemplate;

            //if content is of type WindowsSSLCertificateMonitorTabViewModel return WindowsSSLCertificateMonitorTabTemplate   
            if (item is WindowsSSLCertificateMonitorTabViewModel)
                return WindowsSSLCertificateMonitorTabTemplate;

            //if content is of type AccountLockoutMonitorTabViewModel return AccountLockoutMonitorTabTemplate   
            if (item is AccountLockoutMonitorTabViewModel)
                return AccountLockoutMonitorTabTemplate;

            //if content is of type LogRetentionTabViewModel return LogRetentionTabTemplate   
            if (item is LogRetentionTabViewModel)
                return LogRetentionTabTemplate;

            //if content is of type LogonMonitorTabViewModel return LogonMonitorTabTemplate   
            if (item is LogonMonitorTabViewModel)
                return LogonMonitorTabTemplate;

            //if content is of type DuplicateFilesReportPropertiesViewModel return DuplicateFilesReportTabTemplate    
            if (item is DuplicateFilesReportPropertiesViewModel)
                return DuplicateFilesReportTabTemplate;

            //if content is of type SortedFilesReportFilterTab return SortedFilesReportTabTemplate   
            if (item is SortedFilesReportPropertiesViewModel)
                return SortedFilesReportTabTemplate;

            //if content is of type PermissionFilesReportTab return PermissionFilesReportTabTemplate   
            if (item is PermissionFilesReportPropertiesViewModel)
                return PermissionFilesReportTabTemplate;

            //if content is of type SecurityEventLogFilters return SecurityEventLogReportFilters   
            if (item is SecurityEventLogFiltersTabViewModel)
                return SecurityEventLogReportFilters;

            //if content is of type UserFilterOptionsTab return DirectoryServicesUserFilterOptionsTabTemplate   
            if (item is UserFilterOptionsTabViewModel)
                return DirectoryServicesUserFilterOptionsTabTemplate;

            //if content is of type UserFilterAssignmentTab return DirectoryServicesUserFilterAssignmentTabTemplate   
            if (item is UserFilterAssignmentTabViewModel)
                return DirectoryServicesUserFilterAssignmentTabTemplate;

            //if content is of type MonitorHierarchyPropertiesDoc return MonitorHierarchyPropertiesTemplate   
            if (item is MonitorHierarchyPropertiesDocViewModel)
                return MonitorHierarchyPropertiesTemplate;

            //if content is of type LogReportExplicitTab return ExplicitLogsTemplate   
            if (item is LogReportExplicitTabViewModel)
                return ExplicitLogsTemplate;
            
            //if content is of type ADUserMonitorTab return ADUserMonitorTemplate   
            if (item is ADUserMonitorTabViewModel)
                return ADUserMonitorTemplate;

            //if content is of type ADUserIntegrityMonitorTab return ADUserIntegrityMonitorTemplate   
            if (item is ADUserIntegrityMonitorTabViewModel)
                return ADUserIntegrityMonitorTemplate;
            
            //if content is of type IEventLogItemModels return SelectEventLogsTemplate   
            if (item is IEventLogItemModels)
                return SelectEventLogsTemplate;

            //if content is of type EventLogConsolidationRulesTab return EventLogConsolidationRulesControlTemplate   
            if (item is EventLogConsolidationTabViewModel)
                return EventLogConsolidationRulesControlTemplate;

            //if content is of type EventLogMonitorTab return EventLogMonitorControlTemplate   
            if (item is EventLogMonitorTabViewModel || item is EventLogConsolidationMonitorTabViewModel)
                return EventLogMonitorControlTemplate;

            //if content is of type EventLogBackupTab return EventLogBackupControlTemplate   
            if (item is EventLogBackupTabViewModel)
                return EventLogBackupControlTemplate;

            //if content is of type ReportRegExColumnsTab return ReportRegExColumns   
            if (item is ReportRegExColumnsTabViewModel)
                return ReportRegExColumns;

            //if content is of type ReportColumnsTab return ReportColumns   
            if (item is ReportColumnsTabViewModel)
                return ReportColumns;

            //if content is of type SyslogConsolidationTab return SyslogConsolidationControlTemplate   
            if (item is SyslogConsolidationTabViewModel)
                return SyslogConsolidationControlTemplate;

            //if content is of type SyslogMonitorTab return SyslogMonitorControlTemplate   
            if (item is SyslogMonitorTabViewModel)
                return SyslogMonitorControlTemplate;
            
            //if content is of type SyslogMonitorRegExTabViewModel or SyslogConsolidationRegExTabViewModel return SyslogRegExTabView   
            if (item is SyslogMonitorRegExTabViewModel || item is SyslogConsolidationRegExTabViewModel)
                return SyslogRegExTabView;

            //if content is of type BatchTextLogMonitor return TextLogSelectLogsControlTemplate   
            if (item is BatchTextLogMonitorViewModel)
                return TextLogSelectLogsControlTemplate;

            //if content is of type TextLogConsolidationRulesTab return TextLogConsolidationRulesControlTemplate   
            if (item is TextLogConsolidationRulesTabViewModel)
                return TextLogConsolidationRulesControlTemplate;

            //if content is of type TextLogConsolidationMonitorTab return TextLogConsolidationMonitorControlTemplate   
            if (item is TextLogConsolidationMonitorTabViewModel)
                return TextLogConsolidationMonitorControlTemplate;

            //if content is of type TextLogMonitorTab return TextLogMonitorControlTemplate   
            if (item is TextLogMonitorTabViewModel)
                return TextLogMonitorControlTemplate;

            //if content is of type TextLogMonitorReadOptionsTab or TextLogConsolidationReadOptionsTab return TextLogReadOptionsControlTemplate   
            if (item is TextLogMonitorReadOptionsTabViewModel || item is TextLogConsolidationReadOptionsTabViewModel)
                return TextLogReadOptionsControlTemplate;

            //if content is of type TextLogBackupTab return TextLogBackupControlTemplate   
            if (item is TextLogBackupTabViewModel)
                return TextLogBackupControlTemplate;

            //if content is of type SVConsolidationColumnsTab or SVMonitorColumnsTab return CsvColumnsTab   
            if (item is SVConsolidationColumnsTabViewModel || item is SVMonitorColumnsTabViewModel)
                return CsvColumnsTab;

            //if content is of type TextLogMonitorRegExTab or TextLogConsolidationRegExTab or  EventLogMonitorRegExTab  or EventLogConsolidationRegExTab return LogRegExTabView   
            if (item is TextLogMonitorRegExTabViewModel || item is TextLogConsolidationRegExTabViewModel ||
                item is EventLogMonitorRegExTabViewModel || item is EventLogConsolidationRegExTabViewModel ||
                item is GraphAuditLogConsolidationRegExTabViewModel || item is GraphAuditLogMonitorRegExTabViewModel)
                return LogRegExTabView;

            //if content is of type BatchGraphAuditLogConsolidationViewModel, BatchGraphAuditLogMonitorViewModel return SelectGraphAuditLogsControlTemplate   
            if (item is BatchGraphAuditLogConsolidationViewModel || item is BatchGraphAuditLogMonitorViewModel)
                return SelectGraphAuditLogsControlTemplate;

            //if content is of type GraphAuditLogConsolidationRulesTabViewModel return GraphAuditLogConsolidationRulesControlTemplate   
            if (item is GraphAuditLogConsolidationRulesTabViewModel)
                return GraphAuditLogConsolidationRulesControlTemplate;

            //if content is of type GraphAuditLogConsolidationMonitorTabViewModel or GraphAuditLogMonitorTabViewModel return GraphAuditLogMonitorControlTemplate   
            if (item is GraphAuditLogConsolidationMonitorTabViewModel || item is GraphAuditLogMonitorTabViewModel)
                return GraphAuditLogMonitorControlTemplate;

            //if content is of type LogRetentionTab return RetentionControlTemplate   
            if (item is LogRetentionTabViewModel)
                return RetentionControlTemplate;

            //if content is of type BatchDefragFunction return SelectDisksControlTemplate   
            if (item is BatchDefragFunctionViewModel)
                return SelectDisksControlTemplate;

            //if content is of type BatchSmartMonitor return SelectDisksControlTemplate   
            if (item is BatchSmartMonitorViewModel)
                return SelectDisksControlTemplate;

            //if content is of type BatchDiskSpaceMonitor or BatchDiskSpaceSharesMonitor return SelectDisksControlTemplate   
            if (item is BatchDiskSpaceMonitorViewModel || item is BatchDiskSpaceSharesMonitorViewModel)
                return SelectDisksControlTemplate;

            //if content is of type DiskSpaceMonitorTab return DiskSpaceMonitorControlTemplate   
            if (item is DiskSpaceMonitorTabViewModel || item is DiskSpaceSharesMonitorTabViewModel)
                return DiskSpaceMonitorControlTemplate;

            //if content is of type DeleteTempFilesTab return DeleteTempFilesControlTemplate   
            if (item is DeleteTempFilesTabViewModel)
                return DeleteTempFilesControlTemplate;

            //if content is of type ISelectedMaskViewModel return DirectoriesControlTemplate   
            if (item is ISelectedMaskViewModel)
                return DirectoriesControlTemplate;

            //if content is of type DirectoryCleanerSelectDirectories return DirectoryMonitorFilterControlTemplate   
            if (item is DirectoryCleanerSelectDirectoriesViewModel)
                return DirectoryMonitorFilterControlTemplate;

            //if content is of type DirectorySizeMonitorSelectDirectories return DirectoryMonitorFilterControlTemplate   
            if (item is DirectorySizeMonitorSelectDirectoriesViewModel)
                return DirectoryMonitorFilterControlTemplate;

            //if content is of type DirectoryWatcherSelectDirectories return DirectoryMonitorFilterControlTemplate   
            if (item is DirectoryWatcherSelectDirectoriesViewModel)
                return DirectoryMonitorFilterControlTemplate;

            //if content is of type FileConsolidationSelectDirectories return DirectoryMonitorFilterControlTemplate   
            if (item is FileConsolidationSelectDirectoriesViewModel)
                return DirectoryMonitorFilterControlTemplate;

            //if content is of type FileIntegrityMonitorSelectDirectories return DirectoryMonitorFilterControlTemplate   
            if (item is FileIntegrityMonitorSelectDirectoriesViewModel)
                return DirectoryMonitorFilterControlTemplate;

            //if content is of type FileMonitorSelectDirectories return DirectoryMonitorFilterControlTemplate   
            if (item is FileMonitorSelectDirectoriesViewModel)
                return DirectoryMonitorFilterControlTemplate;

            //if content is of type DuplicateFilesReportTargetDirectories return DirectoryMonitorFilterControlTemplate   
            if (item is DuplicateFilesReportTargetDirectoriesViewModel)
                return DirectoryMonitorFilterControlTemplate;

            //if content is of type DirectorySizeMonitorTab return DirectorySizeMonitorControlTemplate   
            if (item is DirectorySizeMonitorTabViewModel)
                return DirectorySizeMonitorControlTemplate;

            //if content is of type DirectoryCleanerTab return DirectoryCleanerControlTemplate   
            if (item is DirectoryCleanerTabViewModel)
                return DirectoryCleanerControlTemplate;

            //if content is of type DirectoryWatcherMonitorTab return DirectoryWatcherMonitorControlTemplate   
            if (item is DirectoryWatcherMonitorTabViewModel)
                return DirectoryWatcherMonitorControlTemplate;

            //if content is of type FileConsolidationTab return FileConsolidationControlTemplate   
            if (item is FileConsolidationTabViewModel)
                return FileConsolidationControlTemplate;

            //if content is of type FileIntegrityMonitorTab return FileIntegrityMonitorControlTemplate   
            if (item is FileIntegrityMonitorTabViewModel)
                return FileIntegrityMonitorControlTemplate;

            //if content is of type FileMonitorTab return FileMonitorControlTemplate   
            if (item is FileMonitorTabViewModel)
                return FileMonitorControlTemplate;
            // This page reuses the text log log-selection panel rather than having a template of
            // its own.
            if (item is BatchDigitalSignatureMonitorViewModel)
                return TextLogSelectLogsControlTemplate;

            //if content is of type EventLogsTabViewModel
            if (item is EventLogsTabViewModel)
                return ReportSelectEventLogsTemplate;

            //if content is of type SelectDirectoriesTabViewModel return DirectoriesControlTemplate   
            if (item is SelectDirectoriesTabViewModel)
                return DirectoriesControlTemplate;
            
            //if content is of type DirectoryMonitorFilterTab return ReportDirectoryMonitorFilterControlTemplate
            if (item is DirectoryMonitorFilterTabViewModel)
                return ReportDirectoryMonitorFilterControlTemplate;
            
            //if content is of type AccountLockoutReportPropertiesViewModel return AccountLockoutReportOptionsControlTemplate
            if (item is AccountLockoutReportPropertiesViewModel)
                return AccountLockoutReportOptionsControlTemplate;
            
            //if content is of type EventLogAccountLockoutReportPropertiesViewModel return EventLogAccountLockoutReportOptionsControlTemplate
            if (item is EventLogAccountLockoutReportPropertiesViewModel)
                return EventLogAccountLockoutReportOptionsControlTemplate;
            
            //if content is of type LogReportDateRangeTab return LogReportDateRangeControlTemplate
            if (item is LogReportDateRangeTabViewModel)
                return LogReportDateRangeControlTemplate;
            
            //if content is of type EventLogReportOptionsTab return EventLogReportOptionsControlTemplate
            if (item is EventLogReportOptionsTabViewModel)
                return EventLogReportOptionsControlTemplate;
            
            //if content is of type SyslogReportOptionsTab return SyslogReportOptionsControlTemplate
            if (item is SyslogReportOptionsTabViewModel)
                return SyslogReportOptionsControlTemplate;
            
            //if content is of type TextLogReportPropertiesViewModel return TextLogReportOptionsControlTemplate
            if (item is TextLogReportPropertiesViewModel || item is SiemReportPropertiesViewModel)
                return TextLogReportOptionsControlTemplate;
            
            //if content is of type GraphAuditLogReportOptionsTabViewModel return GraphAuditLogReportOptionsControlTemplate
            if (item is GraphAuditLogReportOptionsTabViewModel)
                return GraphAuditLogReportOptionsControlTemplate;
            
            //if content is of type SnmpTrapReportOptionsTabViewModel return SnmpTrapReportOptionsControlTemplate
            if (item is SnmpTrapReportOptionsTabViewModel)
                return SnmpTrapReportOptionsControlTemplate;
            
            //if content is of type FailedLogonsReportPropertiesViewModel return FailedLogonsReportOptionsControlTemplate
            if (item is FailedLogonsReportPropertiesViewModel)
                return FailedLogonsReportOptionsControlTemplate;
            
            //if content is of type SuccessLogonsReportPropertiesViewModel return SuccessLogonsReportOptionsControlTemplate
            if (item is SuccessLogonsReportPropertiesViewModel)
                return SuccessLogonsReportOptionsControlTemplate;

            //if content is of type LogonsReportColumnOptionsViewModel return LogonsReportColumnOptionsTemplate
            if (item is LogonsReportColumnOptionsViewModel)
                return LogonsReportColumnOptionsTemplate;

            //if content is of type LogonSessionsReportPropertiesViewModel return LogonSessionsReportOptionsControlTemplate
            if (item is LogonSessionsReportPropertiesViewModel)
                return LogonSessionsReportOptionsControlTemplate;

            //if content is of type ObjectAccessReportPropertiesViewModel return ObjectAccessReportOptionsControlTemplate
            if (item is ObjectAccessReportPropertiesViewModel)
                return ObjectAccessReportOptionsControlTemplate;

            //if content is of type HashCheckReportPropertiesViewModel return HashCheckReportTabTemplate
            if (item is HashCheckReportPropertiesViewModel)
                return HashCheckReportTabTemplate;

            //if content is of type HostInventoryReportPropertiesViewModel return HostInventoryReportOptionsControlTemplate
            if (item is HostInventoryReportPropertiesViewModel)
                return HostInventoryReportOptionsControlTemplate;

            //if content is of type SummaryReportAssignmentsTabViewModel return SummaryReportAssignmentsControlTemplate
            if (item is SummaryReportAssignmentsTabViewModel)
                return SummaryReportAssignmentsControlTemplate;

            //if content is of type SummaryReportPropertiesViewModel return SummaryReportOptionsControlTemplate
            if (item is SummaryReportPropertiesViewModel)
                return SummaryReportOptionsControlTemplate;

            //if content is of type AutoConfigPropertiesTab return AutoConfigPropertiesTemplate   
            if (item is AutoConfigPropertiesTabViewModel)
                return AutoConfigPropertiesTemplate;
           
            //if content is of type AutoConfigHostAssignmentsTab return AutoConfigAssignmentsTemplate   
            if (item is AutoConfigHostAssignmentsTabViewModel)
                return AutoConfigAssignmentsTemplate;
            
            //if content is of type AgentServerPropertiesTab return AgentServerPropertiesTemplate   
            if (item is AgentServerPropertiesTabViewModel)
                return AgentServerPropertiesTemplate;

            //if content is of type SyslogServerPropertiesTab return SyslogServerPropertiesTemplate   
            if (item is SyslogServerPropertiesTabViewModel)
                return SyslogServerPropertiesTemplate;

            //if content is of type SnmpTrapServerPropertiesTab return SnmpTrapServerPropertiesTemplate   
            if (item is SnmpTrapServerPropertiesTabViewModel)
                return SnmpTrapServerPropertiesTemplate;

            //if content is of type AgentTemplateSettingsTab return AgentTemplateSettingsTemplate   
            if (item is AgentTemplateSettingsTabViewModel)
                return AgentTemplateSettingsTemplate;

            //if content is of type EventLogReportExplicitTab return ExplicitEventLogsControlTemplate   
            if (item is EventLogReportExplicitTabViewModel)
                return ExplicitEventLogsControlTemplate;

            //if content is of type SecureShellMonitorTab return SshMonitorTabTemplate    
            if (item is SshMonitorTabViewModel)
                return SshMonitorTabTemplate;

            //if content is of type SecureShellShellTab return SshShellTemplate    
            if (item is SshShellTabViewModel)
                return SshShellTemplate;

            //if content is of type MonitorTriggerSuppressionTab return MonitorTriggerSuppressionTemplate    
            if (item is MonitorTriggerSuppressionTabViewModel)
                return MonitorTriggerSuppressionTemplate;

            // Unknown or null items get no template from this selector. WPF then falls back to its
            // default content presentation, so a newly added page type shows no panel until a
            // check is added above.
            return null;
          }

   }
}
