/*
 * Serves remote read requests against the log repository: one pair of methods for each of event
 * logs, syslog, text logs, Graph audit logs and SNMP traps, plus a monitor table and a hash-check
 * reader. Most methods follow the same sequence. They cast the sender, resolve the data provider
 * model and the host, and look up a consolidation template for the log. They then write a debug
 * line and dispatch on readerParams.PageType to a Days or Entries reader. The "Entries" methods
 * return log-specific response types, while the "Table" methods all return TableReadResponse
 * through overloaded ReadDaysPerPage and ReadEntriesPerPage calls chosen by argument types.
 * Exceptions are wrapped into the response instead of propagating, and a page type that matches no
 * case yields null.
 */
using System;
using System.Collections.Generic;
using XPlatformServer;
using XPlatformShared;
using XPlatformShared.Protocols;
using XPlatformShared.Protocols.Roap;
using ServerManagerLibrary;
using ServerManagerService;

public partial class LogRepositoryObject : ObjectImplementationBase, ILogRepositoryObject
{
    /// <summary>
    /// Reads event log entries for one provider, host and log. When dataProviderId is 0 and
    /// hostName is empty, no provider or host is resolved and both are passed to the readers as
    /// null. Otherwise both are looked up. If only one of the two is missing, the lookup branch
    /// still runs.
    /// </summary>
    [ObjectInterface]
    public EventLogRepositoryReadResponse GetEventLogEntries( object sender, uint dataProviderId, string hostName, string log, EventLogReaderParams readerParams, bool verbose )
    {
        // The cast sits outside the try block, so a sender of another type throws to the caller
        // instead of becoming an error response.
        Sender ss = (Sender)sender;
        try
        {
            DataProviderModel dataProviderModel = null;
            HostModel host = null;
            if ( dataProviderId == 0 && String.IsNullOrEmpty( hostName ) )
                Log( sender, Level.Debug, String.Format( "{0} | {1} ...", Resources.READING.AppendKvp( Resources.LOG, log ), readerParams ) );
            else
            {
                dataProviderModel = DataProvidersObject.Instance.Get( dataProviderId, true );
                // A host name unknown to HostsObject gets a fresh HostModel built from the name,
                // so readers always receive a non-null host on this branch; the new model is not
                // stored in HostsObject here.
                host = HostsObject.Instance.dat.GetItem( hostName );
                if ( host == null )
                    host = new HostModel( hostName );
                Log( sender, Level.Debug, String.Format( "{0}  {1} | {2} | {3} | {4} ...", Resources.READING, dataProviderModel.Name, host, log, readerParams ) );
            }
            // The consolidation lookup is keyed by provider id, log type, host name and log name.
            // The returned tuple's Item2 is the consolidation item handed to the readers, and
            // Item1 is the template that the Table methods log.
            var consolidationModel = GetEventLogConsolidationTemplateItemModel( new LogRepositoryLogModel( dataProviderId, LogTypes.EventLog, hostName, log ) );
            // Only Days and Entries are handled. Any other PageType leaves the try block without a
            // return and ends at the trailing return null.
            switch ( readerParams.PageType )
            {
                case LogViewerPageTypes.Days:
                    return ReadEventLogDaysPerPage( ss, dataProviderModel, host, log, consolidationModel.Item2, readerParams, verbose );
                case LogViewerPageTypes.Entries:
                    return ReadEventLogEntriesPerPage( ss, dataProviderModel, host, log, consolidationModel.Item2, readerParams, verbose );
            }
        }
        catch ( Exception exc )
        {
            // With verbose set, the error goes to the caller's command progress instead of the
            // service log. In both cases, the exception is returned inside the response object.
            if ( verbose )
                FireCommandProgress( ss, Level.Error, exc.Message );
            else
                Log( sender, Level.Error, exc.Message );
            return new EventLogRepositoryReadResponse( exc );
        }
        // Reached only when PageType matched neither case.
        return null;
    }

    /// <summary>
    /// Table form of the event log read. Unlike GetEventLogEntries, it has no path that skips
    /// resolution, so the provider and host are always looked up even for id 0 and an empty host
    /// name.
    /// </summary>
    [ObjectInterface]
    public TableReadResponse GetEventLogTable( object sender, uint dataProviderId, string hostName, string log, EventLogReaderParams readerParams, bool verbose )
    {
        Sender ss = (Sender)sender;
        try
        {
            DataProviderModel dataProviderModel = DataProvidersObject.Instance.Get( dataProviderId, true );
            HostModel host = HostsObject.Instance.dat.GetItem( hostName );
            if ( host == null )
                host = new HostModel( hostName );
            var consolidationModel = GetEventLogConsolidationTemplateItemModel( new LogRepositoryLogModel( dataProviderId, LogTypes.EventLog, hostName, log ) );
            // These keys describe the read in the debug log. AddKvps appends the reader settings
            // to the same dictionary before it is logged.
            Dictionary<string, object> kvps = new Dictionary<string, object>
                {
                    { Resources.DATA_PROVIDER, dataProviderModel.Name },
                    { Resources.HOST, host },
                    { Resources.LOG, log },
                    { Resources.TEMPLATE, consolidationModel.Item1 },
                };
            readerParams.AddKvps( kvps );
            Log( sender, Level.Debug, Resources.READING, kvps );
            switch ( readerParams.PageType )
            {
                case LogViewerPageTypes.Days:
                    // Resolves to the ReadDaysPerPage overload taking a host, a log name and an
                    // event log consolidation item.
                    return ReadDaysPerPage( ss, dataProviderModel, host, log, consolidationModel.Item2, readerParams, verbose );
                case LogViewerPageTypes.Entries:
                    return ReadEntriesPerPage( ss, dataProviderModel, host, log, consolidationModel.Item2, readerParams, verbose );
            }
        }
        catch ( Exception exc )
        {
            if ( verbose )
                FireCommandProgress( ss, Level.Error, exc.Message );
            else
                Log( sender, Level.Error, exc.Message );
            return new TableReadResponse( exc );
        }
        return null;
    }

    /// <summary>
    /// Same flow as GetEventLogEntries, but the log name is the fixed string "Syslog". The syslog
    /// readers receive no log name argument.
    /// </summary>
    [ObjectInterface]
    public SyslogRepositoryReadResponse GetSyslogEntries( object sender, uint dataProviderId, string hostName, ReaderParams readerParams, bool verbose )
    {
        Sender ss = (Sender)sender;
        try
        {
            DataProviderModel dataProviderModel = null;
            HostModel host = null;
            if ( dataProviderId == 0 && String.IsNullOrEmpty( hostName ) )
                Log( sender, Level.Debug, String.Format( "{0} | {1} ...", Resources.READING.AppendKvp( Resources.LOG, "Syslog" ), readerParams ) );
            else
            {
                dataProviderModel = DataProvidersObject.Instance.Get( dataProviderId, true );
                host = HostsObject.Instance.dat.GetItem( hostName );
                if ( host == null )
                    host = new HostModel( hostName );
                Log( sender, Level.Debug, String.Format( "{0}  {1} | {2} | {3} | {4} ...", Resources.READING, dataProviderModel.Name, host, "Syslog", readerParams ) );
            }
            // The consolidation key uses LogTypes.Syslog with the literal "Syslog" as the log
            // name, so every syslog read for a provider and host shares one template lookup.
            var consolidationModel = GetSyslogConsolidationTemplateItemModel( new LogRepositoryLogModel( dataProviderId, LogTypes.Syslog, hostName, "Syslog" ) );
            switch ( readerParams.PageType )
            {
                case LogViewerPageTypes.Days:
                    return ReadSyslogDaysPerPage( ss, dataProviderModel, host, consolidationModel.Item2, readerParams, verbose );
                case LogViewerPageTypes.Entries:
                    return ReadSyslogEntriesPerPage( ss, dataProviderModel, host, consolidationModel.Item2, readerParams, verbose );
            }
        }
        catch ( Exception exc )
        {
            if ( verbose )
                FireCommandProgress( ss, Level.Error, exc.Message );
            else
                Log( sender, Level.Error, exc.Message );
            return new SyslogRepositoryReadResponse( exc );
        }
        return null;
    }

    /// <summary>
    /// Table form of the syslog read. The provider and host are always resolved, as in
    /// GetEventLogTable.
    /// </summary>
    [ObjectInterface]
    public TableReadResponse GetSyslogTable( object sender, uint dataProviderId, string hostName, ReaderParams readerParams, bool verbose )
    {
        Sender ss = (Sender)sender;
        try
        {
            DataProviderModel dataProviderModel = DataProvidersObject.Instance.Get( dataProviderId, true );
            HostModel host = HostsObject.Instance.dat.GetItem( hostName );
            if ( host == null )
                host = new HostModel( hostName );
            var consolidationModel = GetSyslogConsolidationTemplateItemModel( new LogRepositoryLogModel( dataProviderId, LogTypes.Syslog, hostName, "Syslog" ) );
            Dictionary<string, object> kvps = new Dictionary<string, object>
                {
                    { Resources.DATA_PROVIDER, dataProviderModel.Name },
                    { Resources.HOST, host },
                    { Resources.LOG, "Syslog" },
                    { Resources.TEMPLATE, consolidationModel.Item1 },
                };
            readerParams.AddKvps( kvps );
            Log( sender, Level.Debug, Resources.READING, kvps );
            switch ( readerParams.PageType )
            {
                case LogViewerPageTypes.Days:
                    // These overloads take no log name, which sets them apart from the event log
                    // and text log table readers.
                    return ReadDaysPerPage( ss, dataProviderModel, host, consolidationModel.Item2, readerParams, verbose );
                case LogViewerPageTypes.Entries:
                    return ReadEntriesPerPage( ss, dataProviderModel, host, consolidationModel.Item2, readerParams, verbose );
            }
        }
        catch ( Exception exc )
        {
            if ( verbose )
                FireCommandProgress( ss, Level.Error, exc.Message );
            else
                Log( sender, Level.Error, exc.Message );
            return new TableReadResponse( exc );
        }
        return null;
    }

    /// <summary>
    /// Reads text log entries. If the consolidation item defines a non-empty LogicalFileName, that
    /// name replaces the requested log before dispatch. For example, a request for "app.log" whose
    /// template sets LogicalFileName "App" is read as "App".
    /// </summary>
    [ObjectInterface]
    public TextLogRepositoryReadResponse GetTextLogEntries( object sender, uint dataProviderId, string hostName, string log, TextLogReaderParams readerParams, bool verbose )
    {
        Sender ss = (Sender)sender;
        try
        {
            DataProviderModel dataProviderModel = DataProvidersObject.Instance.Get( dataProviderId, true );
            HostModel host = HostsObject.Instance.dat.GetItem( hostName );
            if ( host == null )
                host = new HostModel( hostName );
            // This debug line runs before the LogicalFileName substitution, so it records the
            // requested log name; it omits the host.
            Log( sender, Level.Debug, String.Format( "{0}  {1} | {2} | {3} ...", Resources.READING, dataProviderModel.Name, log, readerParams ) );
            var consolidationModel = GetTextLogConsolidationTemplateItemModel( new LogRepositoryLogModel( dataProviderId, LogTypes.TextLog, hostName, log ) );
            // A null consolidation item or an empty LogicalFileName leaves the requested log name
            // unchanged.
            if ( consolidationModel.Item2 != null && !String.IsNullOrEmpty( consolidationModel.Item2.LogicalFileName ) )
                log = consolidationModel.Item2.LogicalFileName;
            switch ( readerParams.PageType )
            {
                case LogViewerPageTypes.Days:
                    return ReadTextLogDaysPerPage( ss, dataProviderModel, host, log, consolidationModel.Item2, readerParams, verbose );
                case LogViewerPageTypes.Entries:
                    return ReadTextLogEntriesPerPage( ss, dataProviderModel, host, log, consolidationModel.Item2, readerParams, verbose );
            }
        }
        catch ( Exception exc )
        {
            if ( verbose )
                FireCommandProgress( ss, Level.Error, exc.Message );
            else
                Log( sender, Level.Error, exc.Message );
            return new TextLogRepositoryReadResponse( exc );
        }
        return null;
    }

    /// <summary>
    /// Table form of the text log read, with the mask and the log passed separately. The
    /// consolidation lookup and the template lookup are both keyed by the mask rather than the log.
    /// The log itself is only replaced when the consolidation item supplies a LogicalFileName.
    /// </summary>
    [ObjectInterface]
    public TableReadResponse GetTextLogTable( object sender, uint dataProviderId, string hostName, string mask, string log, TextLogReaderParams readerParams, bool verbose )
    {
        Sender ss = (Sender)sender;
        try
        {
            DataProviderModel dataProviderModel = DataProvidersObject.Instance.Get( dataProviderId, true );
            HostModel host = HostsObject.Instance.dat.GetItem( hostName );
            if ( host == null )
                host = new HostModel( hostName );
            var consolidationModel = GetTextLogConsolidationTemplateItemModel( new LogRepositoryLogModel( dataProviderId, LogTypes.TextLog, hostName, mask ) );
            // The substitution happens before the kvps are built, so the debug log shows the name
            // that the readers will actually use.
            if ( consolidationModel.Item2 != null && !String.IsNullOrEmpty( consolidationModel.Item2.LogicalFileName ) )
                log = consolidationModel.Item2.LogicalFileName;
            // A template id of 0 means none was found. templateModel then stays null and is logged
            // as a null template value.
            uint templateId = GetTemplateFromHostAndLog( sender, new LogRepositoryLogModel( dataProviderId, LogTypes.TextLog, hostName, mask ) );
            TemplateModel templateModel = null;
            if ( templateId > 0 )
                templateModel = TemplatesObject.Instance.Get( templateId, false );
            Dictionary<string, object> kvps = new Dictionary<string, object>
                {
                    { Resources.DATA_PROVIDER, dataProviderModel.Name },
                    { Resources.HOST, host },
                    { Resources.LOG, log },
                    { Resources.TEMPLATE, templateModel },
                };
            readerParams.AddKvps( kvps );
            Log( sender, Level.Debug, Resources.READING, kvps );
            switch ( readerParams.PageType )
            {
                case LogViewerPageTypes.Days:
                    return ReadDaysPerPage( ss, dataProviderModel, host, log, consolidationModel.Item2, readerParams, verbose );
                case LogViewerPageTypes.Entries:
                    return ReadEntriesPerPage( ss, dataProviderModel, host, log, consolidationModel.Item2, readerParams, verbose );
            }
        }
        catch ( Exception exc )
        {
            if ( verbose )
                FireCommandProgress( ss, Level.Error, exc.Message );
            else
                Log( sender, Level.Error, exc.Message );
            return new TableReadResponse( exc );
        }
        return null;
    }

    /// <summary>
    /// Reads Graph audit log entries. The consolidation key uses LogTypes.EventLog as its log type.
    /// verbose defaults to false, so callers may omit it.
    /// </summary>
    [ObjectInterface]
    public GraphAuditLogRepositoryReadResponse GetGraphAuditLogEntries( object sender, uint dataProviderId, string hostName, string log, GraphAuditLogReaderParams readerParams, bool verbose = false )
    {
        Sender ss = (Sender)sender;
        try
        {
            DataProviderModel dataProviderModel = DataProvidersObject.Instance.Get( dataProviderId, true );
            HostModel host = HostsObject.Instance.dat.GetItem( hostName );
            if ( host == null )
                host = new HostModel( hostName );
            var consolidationModel = GetGraphAuditLogConsolidationTemplateItemModel( new LogRepositoryLogModel( dataProviderId, LogTypes.EventLog, hostName, log ) );
            // A missing template produces only a warning that names the provider, host and log.
            // The read still proceeds with whatever consolidation item was returned.
            if ( consolidationModel == null || consolidationModel.Item1 == null || consolidationModel.Item2 == null )
                Log( sender, Level.Warn, Resources.ERROR_OBJECT_NOT_FOUND.AppendKvps( new Dictionary<string, object>
                    {
                        { Resources.TYPE, Resources.TEMPLATE },
                        { Resources.DATA_PROVIDER, dataProviderModel.Name },
                        { Resources.HOST, host },
                        { Resources.LOG, log }
                    } ) );
            Log( sender, Level.Debug, String.Format( "{0}  {1} | {2} | {3} | {4} ...", Resources.READING, dataProviderModel.Name, host, log, readerParams ) );
            switch ( readerParams.PageType )
            {
                case LogViewerPageTypes.Days:
                    return ReadGraphAuditLogDaysPerPage( ss, dataProviderModel, host, log, consolidationModel.Item2, readerParams, verbose );
                case LogViewerPageTypes.Entries:
                    return ReadGraphAuditLogEntriesPerPage( ss, dataProviderModel, host, log, consolidationModel.Item2, readerParams, verbose );
            }
        }
        catch ( Exception exc )
        {
            if ( verbose )
                FireCommandProgress( ss, Level.Error, exc.Message );
            else
                Log( sender, Level.Error, exc.Message );
            return new GraphAuditLogRepositoryReadResponse( exc );
        }
        return null;
    }

    /// <summary>
    /// Table form of the Graph audit log read. When no consolidation item is configured, a default
    /// one is built from the log name so that the readers still know which audit type to read.
    /// </summary>
    [ObjectInterface]
    public TableReadResponse GetGraphAuditLogTable( object sender, uint dataProviderId, string hostName, string log, GraphAuditLogReaderParams readerParams, bool verbose )
    {
        Sender ss = (Sender)sender;
        try
        {
            DataProviderModel dataProviderModel = DataProvidersObject.Instance.Get( dataProviderId, true );
            HostModel host = HostsObject.Instance.dat.GetItem( hostName );
            if ( host == null )
                host = new HostModel( hostName );
            var consolidationModel = GetGraphAuditLogConsolidationTemplateItemModel( new LogRepositoryLogModel( dataProviderId, LogTypes.EventLog, hostName, log ) );
            GraphAuditLogConsolidationItemModel consolidationItemModel = consolidationModel.Item2;
            if ( consolidationItemModel == null )
            {
                // These are exact, case-sensitive string comparisons. "Audit" maps to
                // DirectoryAudit, "Identity Risk Events" to RiskEvents and "SignIns" to
                // SignInAudit. Any other name leaves consolidationItemModel null when it is passed
                // to the readers.
                if ( log == "Audit" )
                    consolidationItemModel = new GraphAuditLogConsolidationItemModel( GraphAuditLogTypes.DirectoryAudit );
                else if ( log == "Identity Risk Events" )
                    consolidationItemModel = new GraphAuditLogConsolidationItemModel( GraphAuditLogTypes.RiskEvents );
                else if ( log == "SignIns" )
                    consolidationItemModel = new GraphAuditLogConsolidationItemModel( GraphAuditLogTypes.SignInAudit );
            }
            Log( sender, Level.Debug, String.Format( "{0}  {1} | {2} | {3} | {4} ...", Resources.READING, dataProviderModel.Name, host, log, readerParams ) );
            switch ( readerParams.PageType )
            {
                case LogViewerPageTypes.Days:
                    return ReadDaysPerPage( ss, dataProviderModel, host, log, consolidationItemModel, readerParams, verbose );
                case LogViewerPageTypes.Entries:
                    return ReadEntriesPerPage( ss, dataProviderModel, host, log, consolidationItemModel, readerParams, verbose );
            }
        }
        catch ( Exception exc )
        {
            if ( verbose )
                FireCommandProgress( ss, Level.Error, exc.Message );
            else
                Log( sender, Level.Error, exc.Message );
            return new TableReadResponse( exc );
        }
        return null;
    }

    /// <summary>
    /// Reads SNMP trap entries. No consolidation template is looked up for traps, and "SNMP Traps"
    /// appears only in the debug text, not as an argument to the readers.
    /// </summary>
    [ObjectInterface]
    public SnmpTrapRepositoryReadResponse GetSnmpTrapEntries( object sender, uint dataProviderId, string hostName, SnmpTrapReaderParams readerParams, bool verbose )
    {
        Sender ss = (Sender)sender;
        try
        {
            DataProviderModel dataProviderModel = DataProvidersObject.Instance.Get( dataProviderId, true );
            HostModel host = HostsObject.Instance.dat.GetItem( hostName );
            if ( host == null )
                host = new HostModel( hostName );
            Log( sender, Level.Debug, String.Format( "{0}  {1} | {2} | {3} | {4} ...", Resources.READING, dataProviderModel.Name, host, "SNMP Traps", readerParams ) );
            switch ( readerParams.PageType )
            {
                case LogViewerPageTypes.Days:
                    return ReadSnmpTrapDaysPerPage( ss, dataProviderModel, host, readerParams, verbose );
                case LogViewerPageTypes.Entries:
                    return ReadSnmpTrapEntriesPerPage( ss, dataProviderModel, host, readerParams, verbose );
            }
        }
        catch ( Exception exc )
        {
            if ( verbose )
                FireCommandProgress( ss, Level.Error, exc.Message );
            else
                Log( sender, Level.Error, exc.Message );
            return new SnmpTrapRepositoryReadResponse( exc );
        }
        return null;
    }

    /// <summary>
    /// Table form of the SNMP trap read. It uses the overloads that take only the provider, the
    /// host and the reader settings.
    /// </summary>
    [ObjectInterface]
    public TableReadResponse GetSnmpTrapTable( object sender, uint dataProviderId, string hostName, SnmpTrapReaderParams readerParams, bool verbose )
    {
        Sender ss = (Sender)sender;
        try
        {
            DataProviderModel dataProviderModel = DataProvidersObject.Instance.Get( dataProviderId, true );
            HostModel host = HostsObject.Instance.dat.GetItem( hostName );
            if ( host == null )
                host = new HostModel( hostName );
            Log( sender, Level.Debug, String.Format( "{0}  {1} | {2} | {3} | {4} ...", Resources.READING, dataProviderModel.Name, host, "SNMP Traps", readerParams ) );
            switch ( readerParams.PageType )
            {
                case LogViewerPageTypes.Days:
                    return ReadDaysPerPage( ss, dataProviderModel, host, readerParams, verbose );
                case LogViewerPageTypes.Entries:
                    return ReadEntriesPerPage( ss, dataProviderModel, host, readerParams, verbose );
            }
        }
        catch ( Exception exc )
        {
            if ( verbose )
                FireCommandProgress( ss, Level.Error, exc.Message );
            else
                Log( sender, Level.Error, exc.Message );
            return new TableReadResponse( exc );
        }
        return null;
    }

    /// <summary>
    /// Reads a monitor table. The template is resolved directly from templateId instead of from a
    /// consolidation lookup. The template is paired with the host in a MonitorModel, and its type
    /// model supplies the column layout that the readers use.
    /// </summary>
    [ObjectInterface]
    public TableReadResponse GetMonitorTable( object sender, uint dataProviderId, string hostName, uint templateId, ReaderParams readerParams, bool verbose )
    {
        Sender ss = (Sender)sender;
        try
        {
            DataProviderModel dataProviderModel = DataProvidersObject.Instance.Get( dataProviderId, true );
            HostModel host = HostsObject.Instance.dat.GetItem( hostName );
            if ( host == null )
                host = new HostModel( hostName );
            TemplateModel template = TemplatesObject.Instance.Get( templateId, true );
            Dictionary<string, object> kvps = new Dictionary<string, object>
                {
                    { Resources.DATA_PROVIDER, dataProviderModel.Name },
                    { Resources.HOST, host },
                    { Resources.TEMPLATE, template },
                };
            readerParams.AddKvps( kvps );
            Log( sender, Level.Debug, Resources.READING, kvps );
            MonitorModel monitorModel = new MonitorModel( host, template );
            // The columns come from the template's type model, so the table shape follows the
            // template rather than the host.
            ColumnsModel columnsModel = template.TypeModel.GetColumnsModel();
            switch ( readerParams.PageType )
            {
                case LogViewerPageTypes.Days:
                    return ReadDaysPerPage( ss, dataProviderModel, monitorModel, columnsModel, readerParams, verbose );
                case LogViewerPageTypes.Entries:
                    return ReadEntriesPerPage( ss, dataProviderModel, monitorModel, columnsModel, readerParams, verbose );
            }
        }
        catch ( Exception exc )
        {
            if ( verbose )
                FireCommandProgress( ss, Level.Error, exc.Message );
            else
                Log( sender, Level.Error, exc.Message );
            return new TableReadResponse( exc );
        }
        return null;
    }

    /// <summary>
    /// Reads hash-check entries. Only the Days page type is dispatched; an Entries request, or any
    /// other page type, falls through to return null.
    /// </summary>
    [ObjectInterface]
    public HashCheckRepositoryReadResponse GetHashCheckEntries( object sender, uint dataProviderId, string hostName, string log, int logType, HashCheckReaderParams readerParams, bool verbose = false )
    {
        Sender ss = (Sender)sender;
        try
        {
            DataProviderModel dataProviderModel = DataProvidersObject.Instance.Get( dataProviderId, true );
            HostModel host = HostsObject.Instance.dat.GetItem( hostName );
            if ( host == null )
                host = new HostModel( hostName );
            Log( sender, Level.Debug, String.Format( "{0}  {1} | {2} | {3} ...", Resources.READING, dataProviderModel.Name, log, readerParams ) );
            switch ( readerParams.PageType )
            {
                case LogViewerPageTypes.Days:
                    // The integer logType is cast straight to LogTypes. A value with no matching
                    // enum member is passed on as that raw number, because C# enum casts do not
                    // validate.
                    return ReadHashCheckDaysPerPage( ss, dataProviderModel, host, log, (LogTypes)logType, readerParams, verbose );
            }
        }
        catch ( Exception exc )
        {
            if ( verbose )
                FireCommandProgress( ss, Level.Error, exc.Message );
            else
                Log( sender, Level.Error, exc.Message );
            // Errors are reported the same way as in the other readers: to command progress when
            // verbose is set, to the log otherwise.
            return new HashCheckRepositoryReadResponse( exc );
        }
        return null;
    }
}
