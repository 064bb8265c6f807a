using System.Windows;
using System.Windows.Controls;

namespace ServerManager
{
    /// <summary>
    /// Chooses the view for a document from the runtime type of its view model. The checks run top
    /// to bottom and the first match wins. If one listed type derives from or implements another,
    /// the earlier check always takes it. To support a new document kind, add a template property,
    /// set it in XAML, and add a check here.
    /// </summary>
    public class DocumentItemTemplateSelector : DataTemplateSelector
    {
        /// <summary>
        /// Each template is set from XAML. A template left unset stays null, so SelectTemplate
        /// returns null for that view model even though its type matched.
        /// </summary>
        public DataTemplate SelectNewObjectTypeTemplate                         { get; set; }
        public DataTemplate RealTimeEventLogDetailTemplate                      { get; set; }
        public DataTemplate SyslogDetailTemplate                                { get; set; }
        public DataTemplate RealTimeSnmpTrapServerDocTemplate                   { get; set; }
        public DataTemplate RealTimeTextLogDetailTemplate                       { get; set; }
        public DataTemplate MonitorHistoryDetailTemplate                        { get; set; }
        public DataTemplate EventLogTableDoc                                    { get; set; }
        public DataTemplate LocalEventLogEntryDayCollectionDetailTemplate       { get; set; }
        public DataTemplate GraphAuditLogTableDoc                               { get; set; }
        public DataTemplate SnmpTrapTableDoc                                    { get; set; }
        public DataTemplate TextLogTableDoc                                     { get; set; }
        public DataTemplate SyslogTableDoc                                      { get; set; }
        public DataTemplate SmnpTrapTableDoc                                    { get; set; }
        public DataTemplate MonitorTableDoc                                     { get; set; }
        public DataTemplate ImportEvtFilesDetailTemplate                        { get; set; }
        public DataTemplate EventLogDataPropertiesDocTemplate                   { get; set; }
        public DataTemplate SyslogDataPropertiesDocTemplate                     { get; set; }
        public DataTemplate DataPropertiesDocTemplate                           { get; set; }
        public DataTemplate DirectoryServiceDetailTemplate                      { get; set; }
        public DataTemplate LicensesDetailTemplate                              { get; set; }
        public DataTemplate EventLogReportTemplate                              { get; set; }
        public DataTemplate SyslogReportTemplate                                { get; set; }
        public DataTemplate TextLogReportTemplate                               { get; set; }
        public DataTemplate GraphAuditLogReportTemplate                         { get; set; }
        public DataTemplate SnmpTrapReportTemplate                              { get; set; }
        public DataTemplate HashCheckReportTemplate                             { get; set; }
        public DataTemplate TableReportTemplate                                 { get;set; }
        public DataTemplate RunningExecutablesDocTemplate                       { get;set; }
        public DataTemplate ErrorReportDocTemplate                              { get; set; }
        public DataTemplate PropertiesDoc                                       { get; set; }
        public DataTemplate StartupWizardDocTemplate                            { get; set; }
        public DataTemplate EvaluationDocTemplate                               { get; set; }
        public DataTemplate DashboardDocTemplate                                { get; set; }
        public DataTemplate EvtxPropertiesDocTemplate                           { get; set; }
        public DataTemplate SummaryReportContentControlTemplate                 { get; set; }
        public DataTemplate TemplateSummaryContentControlTemplate               { get; set; }
        public DataTemplate HostInventoryReportContentControlTemplate           { get; set; }
        public DataTemplate SnmpBrowserControlTemplate                          { get; set; }
        public DataTemplate FileExplorerControlTemplate                         { get; set; }
        public DataTemplate RegistryExplorerControlTemplate                     { get; set; }
        public DataTemplate OptionsDocTemplate                                  { get; set; }
        public DataTemplate ServerManager2018DocViewTemplate                    { get; set; }
        public DataTemplate ServerManager2018ImportDocViewTemplate              { get; set; }
        public DataTemplate ServiceLogonAsDocTemplate                           { get; set; }
        public DataTemplate ReseedDocTemplate                                   { get; set; }
        public DataTemplate EmailDocTemplate                                    { get; set; }
        public DataTemplate MergeDocTemplate                                    { get; set; }
        public DataTemplate AuditDocTemplate                                    { get; set; }
        public DataTemplate AuditPropertiesDocTemplate                          { get; set; }
        public DataTemplate AuditItemDocTemplate                                { get; set; }
        
        /// <summary>
        /// The container is not consulted, so the result depends only on the item's type. A null
        /// item fails every check and falls through to null.
        /// </summary>
        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            // This check runs first, so a view model of this type gets the properties view even if
            // it would also match a later check.
            if( item is ServerManagerLibrary.PropertiesDocViewModel             ) return this.PropertiesDoc                                     ;
            if( item is ServerManagerLibrary.SelectNewObjectTypeViewModel       ) return this.SelectNewObjectTypeTemplate                       ;
            if( item is ServerManagerLibrary.RealTimeEventLogDocViewModel       ) return this.RealTimeEventLogDetailTemplate                    ;
            if( item is ServerManagerLibrary.RealTimeSyslogDocViewModel         ) return this.SyslogDetailTemplate                              ;
            if( item is ServerManagerLibrary.RealTimeTextLogDocViewModel        ) return this.RealTimeTextLogDetailTemplate                     ;
            if( item is ServerManagerLibrary.RealTimeSnmpTrapServerDocViewModel ) return this.RealTimeSnmpTrapServerDocTemplate                 ;
            if( item is ServerManagerLibrary.MonitorDocViewModel                ) return this.MonitorHistoryDetailTemplate                      ;
            if( item is ServerManagerLibrary.EventLogTableDocViewModel          ) return this.EventLogTableDoc                                  ;
            if( item is ServerManagerLibrary.LocalEventLogEntryDayCollectionDetailViewModel) return this.LocalEventLogEntryDayCollectionDetailTemplate;
            if( item is ServerManagerLibrary.TextLogTableDocViewModel           ) return this.TextLogTableDoc                                   ;
            if( item is ServerManagerLibrary.SyslogTableDocViewModel            ) return this.SyslogTableDoc                                    ;
            if( item is ServerManagerLibrary.GraphAuditLogTableDocViewModel     ) return this.GraphAuditLogTableDoc                             ;
            if( item is ServerManagerLibrary.SnmpTrapTableDocViewModel          ) return this.SmnpTrapTableDoc                                  ;
            if( item is ServerManagerLibrary.MonitorTableDocViewModel           ) return this.MonitorTableDoc                                   ;
            if( item is ServerManagerLibrary.ImportEvtDocViewModel              ) return this.ImportEvtFilesDetailTemplate                      ;
            // Event log and syslog repositories each get their own properties view. The other
            // repository kinds below share one generic view.
            if( item is ServerManagerLibrary.EventLogRepositoryLogDocViewModel  ) return this.EventLogDataPropertiesDocTemplate                 ;
            if( item is ServerManagerLibrary.SyslogRepositoryLogDocViewModel    ) return this.SyslogDataPropertiesDocTemplate                   ;
            // Text log, Graph audit log, SNMP trap and monitor repositories all use the generic
            // data properties view. A new repository kind needs to be added here or given its own
            // check, otherwise it gets null.
            if( item is ServerManagerLibrary.TextLogRepositoryLogDocViewModel ||
                item is ServerManagerLibrary.GraphAuditLogRepositoryLogDocViewModel ||
                item is ServerManagerLibrary.SnmpTrapRepositoryLogDocViewModel ||
                item is ServerManagerLibrary.MonitorRepositoryLogDocViewModel    ) return this.DataPropertiesDocTemplate                        ;
            if( item is ServerManagerLibrary.DirectoryServicePropertiesDocViewModel) return this.DirectoryServiceDetailTemplate                    ;
            if( item is ServerManagerLibrary.LicensesDocViewModel               ) return this.LicensesDetailTemplate                            ;
            if( item is ServerManagerLibrary.EventLogReportContentViewModel     ) return this.EventLogReportTemplate                            ;
            if( item is ServerManagerLibrary.SyslogReportContentViewModel       ) return this.SyslogReportTemplate                              ;
            if( item is ServerManagerLibrary.TextLogReportContentViewModel      ) return this.TextLogReportTemplate                             ;
            if( item is ServerManagerLibrary.HashCheckReportContentViewModel    ) return this.HashCheckReportTemplate                           ;
            if( item is ServerManagerLibrary.GraphAuditLogReportContentViewModel) return this.GraphAuditLogReportTemplate                       ;
            if( item is ServerManagerLibrary.SnmpTrapReportContentViewModel     ) return this.SnmpTrapReportTemplate                            ;
            if( item is ServerManagerLibrary.ErrorReportDocViewModel            ) return this.ErrorReportDocTemplate                            ;
            if( item is ServerManagerLibrary.TableReportContentViewModel        ) return this.TableReportTemplate                               ;
            // Running monitors and running reports share one view.
            if( item is ServerManagerLibrary.RunningMonitorsDocViewModel ||
                item is ServerManagerLibrary.RunningReportsDocViewModel         ) return this.RunningExecutablesDocTemplate                     ;
            if( item is ServerManagerLibrary.StartupWizardDocViewModel          ) return this.StartupWizardDocTemplate                          ;
            if( item is ServerManagerLibrary.EvaluationDocViewModel             ) return this.EvaluationDocTemplate                             ;
            if( item is ServerManagerLibrary.DashboardDocViewModel              ) return this.DashboardDocTemplate                              ;
            if( item is ServerManagerLibrary.EvtxPropertiesDocViewModel         ) return this.EvtxPropertiesDocTemplate                         ;
            
            if( item is ServerManagerLibrary.HostInventoryReportContentViewModel)
            {
                return this.HostInventoryReportContentControlTemplate;
            }

            if (item is ServerManagerLibrary.AuditDocViewModel                  ) return this.AuditDocTemplate                                  ;
            if( item is ServerManagerLibrary.AuditPropertiesDocViewModel        ) return this.AuditPropertiesDocTemplate                        ;
            if( item is ServerManagerLibrary.AuditItemDocViewModel              ) return this.AuditItemDocTemplate                              ;
            if( item is ServerManagerLibrary.SummaryReportContentViewModel      ) return this.SummaryReportContentControlTemplate               ;
            // This is an interface test placed after the concrete report types. Any type above
            // that also implements it keeps its own view, and only types not matched earlier get
            // the summary view. A type listed below that implements it never reaches its own
            // check.
            if( item is ServerManagerLibrary.IGroupByViewModel                  ) return this.TemplateSummaryContentControlTemplate             ;
            if( item is ServerManagerLibrary.SnmpBrowserDocViewModel            ) return this.SnmpBrowserControlTemplate                        ;
            if( item is ServerManagerLibrary.FileSystemBrowserDocViewModel      ) return this.FileExplorerControlTemplate                       ;
            if( item is ServerManagerLibrary.RegistryExplorerDocViewModel       ) return this.RegistryExplorerControlTemplate                   ;
            if( item is ServerManagerLibrary.OptionsDocViewModel                ) return this.OptionsDocTemplate                                ;
            // The 2018 document view model comes from the Legacy namespace, unlike the import view
            // model on the next line.
            if( item is ServerManagerLibrary.Legacy.ServerManager2018DocViewModel       ) return this.ServerManager2018DocViewTemplate                  ;
            if( item is ServerManagerLibrary.ServerManager2018ImportDocViewModel) return this.ServerManager2018ImportDocViewTemplate            ;
            if( item is ServerManagerLibrary.ServiceLogonAsDocViewModel         ) return this.ServiceLogonAsDocTemplate                         ;
            if( item is ServerManagerLibrary.ReseedDocViewModel         ) return this.ReseedDocTemplate                                         ;
            if( item is ServerManagerLibrary.EmailDocViewModel         ) return this.EmailDocTemplate                                           ;
            if( item is ServerManagerLibrary.MergeDocViewModel          ) return this.MergeDocTemplate                                          ;

            // With no match the selector supplies no template, so WPF falls back to its usual
            // template lookup for the content.
            return null;
        }
    }
}
