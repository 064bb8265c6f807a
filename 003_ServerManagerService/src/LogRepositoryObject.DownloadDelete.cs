/*
 * Serves the log repository's remote object calls for reading, downloading, cancelling, deleting
 * and summarising stored logs, keyed by data provider, host and log name. Each call resolves its
 * data provider, host and template through the shared singleton objects, then opens a per-type
 * repository from a factory, passing this object and the shared `cts` token. Deletion runs in a
 * fixed order: the repository's stored data is deleted first, then matching consolidation
 * templates on the host get a history entry and their monitor state cleared, and finally
 * `ItemDeleted` is raised. Group deletion fans this out per host on background tasks.
 */
#region

using System;
using System.Collections.Generic;
using System.Data;
using System.Threading.Tasks;
using ServerManagerLibrary;
using ServerManagerService;
using ServerManagerWindowsLibrary.LogRepository;
using XPlatformServer;
using XPlatformShared;
using XPlatformShared.Protocols;
using XPlatformShared.Protocols.Roap;

#endregion

// ReSharper disable once CheckNamespace

public partial class LogRepositoryObject : ObjectImplementationBase, ILogRepositoryObject
{
    [ObjectInterface]
    public TableReadResponse GetHashCheckTable(object sender, uint dataProviderId, string hostName, string log, int logType, HashCheckReaderParams readerParams, bool verbose)
    {
        // The cast happens before the try block, so a sender that is not a `Sender` throws
        // `InvalidCastException` to the caller instead of coming back as an error response.
        var psender = (Sender)sender;

        try
        {
            var model = DataProvidersObject.Instance.Get(dataProviderId, true);

            // A host missing from configuration still gets a fresh `HostModel` built from the
            // name, so stored data can be read for hosts no longer configured.
            var hostModel = HostsObject.Instance.dat.GetItem(hostName);
            if (hostModel is null)
            {
                hostModel = new HostModel(hostName);
            }

            Log(psender, Level.Verbose, $"{Resources.READING}  {model.Name} | {log} | {readerParams} ...");

            // Only the days-per-page layout is handled; any other page type falls through and the
            // method returns null.
            switch (readerParams.PageType)
            {
                case LogViewerPageTypes.DaysPerPage:
                    return ReadDaysPerPage(psender, model, hostModel, log, (LogTypes)logType, readerParams, verbose);
            }

            return null;
        }
        catch (Exception ex)
        {
            // Errors are not rethrown: in verbose mode they go back to the caller as command
            // progress, otherwise only to the log, and in both cases they are wrapped in the
            // returned response.
            if (verbose)
            {
                FireCommandProgress(psender, Level.Error, ex.Message);
            }
            else
            {
                Log(psender, Level.Error, ex.Message);
            }

            return new TableReadResponse(ex);
        }
    }

    /// <summary>
    /// Checks run in this order, and each failure throws before any download starts: the provider
    /// must have the log repository role, the host must be configured, the host and log must
    /// resolve to an existing template, and that template must not be an agent template.
    /// </summary>
    [ObjectInterface]
    public async Task DownloadLog(object sender, LogRepositoryLogModel model, bool verbose)
    {
        var dataProvider = DataProvidersObject.Instance.Get(model.DataProviderId, true);
        if (dataProvider.TypeModel.Role != DataProviderRoleTypes.LogRepository)
        {
            throw Resources.EVENT_LOG_DOWNLOAD_LOG_REPOSITORY_ERROR.Create(new Dictionary<string, object> {{Resources.LOG_REPOSITORY, dataProvider}, {Resources.DATA_PROVIDER_ROLE, dataProvider.TypeModel.Role}});
        }

        var hostModel = HostsObject.Instance.dat.GetItem(model.Host);
        if (hostModel == null)
        {
            throw new Exception($"{Resources.EVENT_LOG_DOWNLOAD_ERROR}  {Resources.EVENT_LOG_DOWNLOAD_HOST_NOT_CONFIGURED}  {Resources.HOST}: {model.Host}");
        }

        var templateId = GetTemplateFromHostAndLog(sender, model);
        var consolidationTemplateModel = TemplatesObject.Instance.Get(templateId);
        if (consolidationTemplateModel == null)
        {
            throw new Exception($"{Resources.EVENT_LOG_DOWNLOAD_ERROR}  {Resources.LOG_CONSOLIDATION_TEMPLATE_NOT_FOUND}");
        }

        if (consolidationTemplateModel.IsAgentTemplate)
        {
            throw new Exception(Resources.TEMPLATE_AGENT_MANUAL_EXECUTION_ERROR);
        }

        // This is a direct cast, so a template whose type model is not a `LogConsolidationModel`
        // throws `InvalidCastException`.
        var model1 = (LogConsolidationModel)consolidationTemplateModel.TypeModel;
        switch (model1.LogType)
        {
            case LogTypes.Event:
                // Event and Graph audit logs are downloaded per item. The first item whose name
                // equals the requested log, ignoring case, is downloaded and the method returns.
                // If no item matches, nothing happens and no error is raised.
                if (model1.TypeModel is EventLogConsolidationModel evc)
                {
                    foreach (var eventLogConsolidationItemModel in evc.ItemModels)
                    {
                        if (eventLogConsolidationItemModel.Name.Equals(model.Log, StringComparison.InvariantCultureIgnoreCase))
                        {
                            // The sender is passed only in verbose mode, so progress is reported
                            // to the caller only when it was asked for; otherwise null is passed.
                            await ManagerObject.Instance.DownloadEventLog(hostModel, consolidationTemplateModel, eventLogConsolidationItemModel, verbose ? sender as Sender : null);
                            return;
                        }
                    }
                }

                break;

            case LogTypes.Text:
            case LogTypes.LogParser:
            case LogTypes.Csv:
                // Text, LogParser and Csv logs run the whole consolidation template for the host
                // rather than a single item. This call is not awaited. Syslog, SNMP trap and data
                // row logs match no case, so the method returns without doing anything.
                ManagerObject.Instance.ExecuteMonitorAndWait(sender, hostModel.Id, consolidationTemplateModel, verbose);
                break;

            case LogTypes.GraphAudit:
                if (model1.TypeModel is GraphAuditLogConsolidationModel ga)
                {
                    foreach (var eventLogConsolidationItemModel in ga.ItemModels)
                    {
                        if (eventLogConsolidationItemModel.Name.Equals(model.Log, StringComparison.InvariantCultureIgnoreCase))
                        {
                            await ManagerObject.Instance.DownloadGraphAuditLog(hostModel, consolidationTemplateModel, eventLogConsolidationItemModel, verbose ? sender as Sender : null);
                            return;
                        }
                    }
                }

                break;
        }
    }

    [ObjectInterface]
    public void CancelEventLogDownload(object sender, LogRepositoryLogModel model)
    {
        // Both lookups must succeed before cancelling. An unknown host, or a log with no matching
        // event log consolidation item, throws `KeyNotFoundException`. The second tuple element is
        // not used.
        var hostModel = HostsObject.Instance.dat.GetItem(model.Host);
        if (hostModel is null)
        {
            throw new KeyNotFoundException();
        }

        var (item1, _) = GetEventLogConsolidationTemplateItemModel(model);
        if (item1 == null)
        {
            throw new KeyNotFoundException();
        }

        ManagerObject.Instance.CancelMonitor(sender, hostModel, item1);
    }

    [ObjectInterface]
    public void DeleteGroupedLogs(object sender, uint dataProviderId, uint hostGroupId)
    {
        // Only a group whose type is host group is accepted; any other explorer object throws
        // here, on the caller's thread, before any background work starts.
        var group = GroupsObject.Instance.Get(hostGroupId, true);
        if (group.Type != ExplorerObjectTypes.HostGroup)
        {
            throw new KeyNotFoundException();
        }

        // The work is started with `Task.Run` and not awaited, so the call returns at once. Any
        // exception inside is only logged. Hosts are processed one after another, but all logs of
        // one host are deleted in parallel, and the loop waits for them before moving to the next
        // host.
        Task.Run(async () =>
        {
            try
            {
                var groupHosts = HostsObject.Instance.GetAssignedHostGroupHosts(group);
                foreach (var hostModel in groupHosts)
                {
                    // The index list is read by position: 0 event, 1 syslog, 2 text, 3 Graph audit
                    // and 4 SNMP trap. Each `Index` maps a host key to its log names, and each
                    // pair becomes one delete request for that log type. All text-family logs are
                    // deleted as `LogTypes.Text`.
                    var hostLogIndexModel = await GetHostLogIndexEx(sender, dataProviderId, hostModel.Name);
                    var eventLogIndex = hostLogIndexModel[0];
                    var syslogIndex = hostLogIndexModel[1];
                    var textLogIndex = hostLogIndexModel[2];
                    var graphAuditLogIndex = hostLogIndexModel[3];
                    var snmpTrapLogIndex = hostLogIndexModel[4];

                    var tasks = new List<Task>();

                    foreach (var hostLogs in eventLogIndex.Index)
                    {
                        foreach (var log in hostLogs.Value)
                        {
                            tasks.Add(DeleteLogAsync(sender, new LogRepositoryLogModel(dataProviderId, LogTypes.Event, hostLogs.Key, log)));
                        }
                    }

                    foreach (var hostLogs in syslogIndex.Index)
                    {
                        foreach (var log in hostLogs.Value)
                        {
                            tasks.Add(DeleteLogAsync(sender, new LogRepositoryLogModel(dataProviderId, LogTypes.Syslog, hostLogs.Key, log)));
                        }
                    }

                    foreach (var hostLogs in textLogIndex.Index)
                    {
                        foreach (var log in hostLogs.Value)
                        {
                            tasks.Add(DeleteLogAsync(sender, new LogRepositoryLogModel(dataProviderId, LogTypes.Text, hostLogs.Key, log)));
                        }
                    }

                    foreach (var hostLogs in graphAuditLogIndex.Index)
                    {
                        foreach (var log in hostLogs.Value)
                        {
                            tasks.Add(DeleteLogAsync(sender, new LogRepositoryLogModel(dataProviderId, LogTypes.GraphAudit, hostLogs.Key, log)));
                        }
                    }

                    foreach (var hostLogs in snmpTrapLogIndex.Index)
                    {
                        foreach (var log in hostLogs.Value)
                        {
                            tasks.Add(DeleteLogAsync(sender, new LogRepositoryLogModel(dataProviderId, LogTypes.SnmpTrap, hostLogs.Key, log)));
                        }
                    }

                    // If any delete in this host's batch fails, `WhenAll` throws, the outer catch
                    // logs it, and the remaining hosts in the group are skipped.
                    await Task.WhenAll(tasks);
                }
            }
            catch (Exception ex)
            {
                Log(ex);
            }
        });
    }

    /// <summary>
    /// Wraps the synchronous `DeleteLog` in a thread-pool task so group deletion can run many
    /// deletes at once.
    /// </summary>
    private Task DeleteLogAsync(object sender, LogRepositoryLogModel model)
    {
        return Task.Run(() => { DeleteLog(sender, model); });
    }

    [ObjectInterface]
    public void DeleteLog(object sender, LogRepositoryLogModel m)
    {
        // Here `as` is used, so a null or non-`Sender` caller is allowed and only removes the user
        // name from the result message.
        var psender = sender as Sender;
        var dataProviderModel = DataProvidersObject.Instance.Get(m.DataProviderId, true);
        string resultMessage;

        // Each log type opens its own repository through its factory, and `using` disposes it
        // right after `Delete`. Syslog and SNMP trap repositories are keyed only by host, so
        // `m.Log` is not passed to them. Text, LogParser and Csv share the text repository.
        switch (m.LogType)
        {
            case LogTypes.Event:
                using (var repository = ServerManagerService.EventLogRepositoryFactory.Create(m.Host, m.Log, dataProviderModel, this, cts.Token))
                {
                    repository.Delete();
                }

                break;

            case LogTypes.Syslog:
                using (var repository = ServerManagerService.SyslogRepositoryFactory.Create(m.Host, dataProviderModel, this, cts.Token))
                {
                    repository.Delete();
                }

                break;

            case LogTypes.Text:
            case LogTypes.LogParser:
            case LogTypes.Csv:
                using (var repository = ServerManagerService.TextLogRepositoryFactory.Create(m.Host, m.Log, dataProviderModel, this, cts.Token))
                {
                    repository.Delete();
                }

                break;

            case LogTypes.GraphAudit:
                using (var repository = ServerManagerService.GraphAuditLogRepositoryFactory.Create(m.Host, m.Log, dataProviderModel, this, cts.Token))
                {
                    repository.Delete();
                }

                break;

            case LogTypes.SnmpTrap:
                using (var repository = ServerManagerService.SnmpTrapRepositoryFactory.Create(m.Host, dataProviderModel, this, cts.Token))
                {
                    repository.Delete();
                }

                break;

            case LogTypes.DataRow:
                // For data rows, `m.Log` is used to look up a template, and the host and template
                // together form the monitor whose stored table is deleted. No columns are passed
                // because nothing is read.
                var hostModel = HostsObject.Instance.Get(m.Host, true);
                var templateModel = TemplatesObject.Instance.Get(m.Log, true);
                using (var repository = ServerManagerService.MonitorRepositoryFactory.Create(new MonitorModel(hostModel, templateModel), null, dataProviderModel, this, cts.Token))
                {
                    repository.Delete();
                }

                break;

            default:
                // An unsupported log type throws before any history, state or `ItemDeleted` work
                // is done.
                throw new InvalidOperationException();
        }

        resultMessage = Resources.LOG_REPOSITORY_DELETE_SUCCESS;
        if (psender != null)
        {
            // Example: when a `Sender` is present, the success message gets a user key-value pair
            // holding the session's user name, and that text then becomes the message of every
            // history entry written below.
            resultMessage = resultMessage.AppendKvp(Resources.USER, psender.Session.UserName);
        }

        // Template bookkeeping happens only for log repository providers and configured hosts. For
        // other providers, the data is still deleted and `ItemDeleted` still fires.
        if (dataProviderModel.TypeModel.Role == DataProviderRoleTypes.LogRepository)
        {
            var hostModel = HostsObject.Instance.dat.GetItem(m.Host);
            if (hostModel != null)
            {
                var assignedTemplates = HostsObject.Instance.GetAssignedTemplateModels(hostModel);
                foreach (var assignedTemplateModel in assignedTemplates)
                {
                    // Only consolidation templates whose log type equals the deleted log's type
                    // are touched, so deleting an event log never clears the state of a text
                    // template on the same host.
                    if (assignedTemplateModel.TypeModel is LogConsolidationModel consolidationModel && consolidationModel.LogType == m.LogType)
                    {
                        switch (consolidationModel.LogType)
                        {
                            case LogTypes.Event:
                                if (consolidationModel.TypeModel is EventLogConsolidationModel eventLogConsolidationModel)
                                {
                                    var items = eventLogConsolidationModel.ItemModels;
                                    foreach (var eventLogConsolidationItemModel in items)
                                    {
                                        // Event items are matched with current-culture,
                                        // case-insensitive comparison, unlike the
                                        // invariant-culture match used in `DownloadLog`.
                                        if (string.Compare(eventLogConsolidationItemModel.Name, m.Log, StringComparison.CurrentCultureIgnoreCase) == 0)
                                        {
                                            var changed = new EventLogConsolidationItemResultModel(m.Log) {Message = resultMessage};
                                            MonitorsObject.Instance.AppendHistory(hostModel, assignedTemplateModel, changed);
                                            MonitorsObject.Instance.DeleteState(hostModel, assignedTemplateModel, true);
                                            break; //no need to go through the rest of the items
                                        }
                                    }
                                }

                                break;

                            case LogTypes.Syslog:
                                // A syslog template is updated only when the deleted log's name is
                                // "Syslog", ignoring case; any other name leaves syslog templates
                                // as they are.
                                if (consolidationModel.TypeModel is SyslogConsolidationModel && string.Compare("Syslog", m.Log, StringComparison.CurrentCultureIgnoreCase) == 0)
                                {
                                    var changed = new SyslogConsolidationResultModel
                                                  {
                                                      Message = resultMessage
                                                  };
                                    MonitorsObject.Instance.AppendHistory(hostModel, assignedTemplateModel, changed);
                                    MonitorsObject.Instance.DeleteState(hostModel, assignedTemplateModel);
                                }

                                break;

                            case LogTypes.Text:
                            case LogTypes.LogParser:
                            case LogTypes.Csv:
                                if (consolidationModel.TypeModel is TextLogConsolidationModel)
                                {
                                    // Text templates are updated only if one of their items
                                    // resolves from the log name. If none does, the template is
                                    // skipped and neither history nor state changes.
                                    var textLogItemModel = GetTextLogItemModelFromLog(assignedTemplateModel, m.Log);
                                    if (textLogItemModel == null)
                                    {
                                        break;
                                    }

                                    var changed = new TextLogConsolidationItemResultModel(m.Log) {Message = resultMessage};
                                    MonitorsObject.Instance.AppendHistory(hostModel, assignedTemplateModel, changed);
                                    MonitorsObject.Instance.DeleteState(hostModel, assignedTemplateModel, textLogItemModel);
                                }

                                break;

                            case LogTypes.GraphAudit:
                                if (consolidationModel.TypeModel is GraphAuditLogConsolidationModel graphAuditLogConsolidationModel)
                                {
                                    // Every Graph audit template of the host gets the history
                                    // entry, but its state is deleted only when the log name
                                    // matches the audit logs, sign-ins or identity risk sub-model.
                                    // If more than one name matches, `DeleteState` runs once per
                                    // match.
                                    var changed = new GraphAuditLogConsolidationItemResultModel(m.Log) {Message = resultMessage};
                                    MonitorsObject.Instance.AppendHistory(hostModel, assignedTemplateModel, changed);

                                    if (string.Compare(graphAuditLogConsolidationModel.AuditLogsModel.Name, m.Log, StringComparison.CurrentCultureIgnoreCase) == 0)
                                    {
                                        MonitorsObject.Instance.DeleteState(hostModel, assignedTemplateModel, true);
                                    }

                                    if (string.Compare(graphAuditLogConsolidationModel.SignInsModel.Name, m.Log, StringComparison.CurrentCultureIgnoreCase) == 0)
                                    {
                                        MonitorsObject.Instance.DeleteState(hostModel, assignedTemplateModel, true);
                                    }

                                    if (string.Compare(graphAuditLogConsolidationModel.IdentityRiskModel.Name, m.Log, StringComparison.CurrentCultureIgnoreCase) == 0)
                                    {
                                        MonitorsObject.Instance.DeleteState(hostModel, assignedTemplateModel, true);
                                    }
                                }

                                break;
                        }
                    }
                }

                // A second query limited to SNMP trap consolidation templates; each one whose type
                // model checks out gets a history entry and its state deleted.
                assignedTemplates = HostsObject.Instance.GetAssignedTemplateModels(hostModel, TemplateTypes.SnmpTrapConsolidation);
                foreach (var assignedTemplateModel in assignedTemplates)
                {
                    if (assignedTemplateModel.TypeModel is SnmpTrapConsolidationModel)
                    {
                        var changed = new SnmpTrapConsolidationResultModel
                                      {
                                          Message = resultMessage
                                      };
                        MonitorsObject.Instance.AppendHistory(hostModel, assignedTemplateModel, changed);
                        MonitorsObject.Instance.DeleteState(hostModel, assignedTemplateModel);
                    }
                }
            }
        }

        // `ItemDeleted` is raised and the success is logged only after the repository delete and
        // all bookkeeping have finished without throwing.
        ItemDeleted(m);
        Log(sender, Level.Verbose, $"{Resources.LOG_REPOSITORY_DELETE_SUCCESS}  {Resources.DATABASE}: {dataProviderModel.Name}  {Resources.HOST}: {m.Host}  {Resources.LOG}: {m.Log}");
    }

    /// <summary>
    /// Tries three matches per item, in order, and returns the first item that matches any of them:
    /// the item name compared case-insensitively, the caption that `GetCaptionFromUnc` derives from
    /// the name compared case-sensitively, or the logical file name compared for exact equality. It
    /// returns null when the template is not a text consolidation or no item matches.
    /// </summary>
    private TextLogConsolidationItemModel GetTextLogItemModelFromLog(TemplateModel templateModel, string log)
    {
        if (templateModel.TypeModel is LogConsolidationModel logConsolidationModel && logConsolidationModel.TypeModel is TextLogConsolidationModel textLogConsolidationModel)
        {
            var items = textLogConsolidationModel.ItemModels;

            foreach (var textLogConsolidationItemModel in items)
            {
                if (string.Compare(textLogConsolidationItemModel.Name, log, StringComparison.CurrentCultureIgnoreCase) == 0)
                {
                    return textLogConsolidationItemModel;
                }

                if (string.Compare(textLogConsolidationItemModel.Name.GetCaptionFromUnc(), log) == 0)
                {
                    return textLogConsolidationItemModel;
                }

                if (textLogConsolidationItemModel.LogicalFileName == log)
                {
                    return textLogConsolidationItemModel;
                }
            }
        }

        return null;
    }

    [ObjectInterface]
    public TableMetaDataModel GetTableMetaData(object sender, LogRepositoryLogModel model)
    {
        var dataProviderModel = DataProvidersObject.Instance.Get(model.DataProviderId, true);
        Log(sender, Level.Verbose, $"{Resources.LOG_REPOSITORY_QUERY_SUMMARY}  {Resources.DATABASE}: {dataProviderModel.Name}  {Resources.HOST}: {model.Host}  {Resources.LOG}: {model.Log}");
        TableMetaDataModel totalRecords;

        // Summaries are supported for event, syslog, text, Graph audit and SNMP trap logs.
        // LogParser, Csv, data row and any other type throw `NotImplementedException`. Each
        // repository is disposed once its summary has been read.
        switch (model.LogType)
        {
            case LogTypes.Event:
                using (var repository = ServerManagerService.EventLogRepositoryFactory.Create(model.Host, model.Log, dataProviderModel, this, cts.Token))
                {
                    totalRecords = repository.GetSummary();
                }

                break;

            case LogTypes.Syslog:
                using (var repository = ServerManagerService.SyslogRepositoryFactory.Create(model.Host, dataProviderModel, this, cts.Token))
                {
                    totalRecords = repository.GetSummary();
                }

                break;

            case LogTypes.Text:
                using (var repository = ServerManagerService.TextLogRepositoryFactory.Create(model.Host, model.Log, dataProviderModel, this, cts.Token))
                {
                    totalRecords = repository.GetSummary();
                }

                break;

            case LogTypes.GraphAudit:
                using (var repository = ServerManagerService.GraphAuditLogRepositoryFactory.Create(model.Host, model.Log, dataProviderModel, this, cts.Token))
                {
                    totalRecords = repository.GetSummary();
                }

                break;

            case LogTypes.SnmpTrap:
                using (var repository = ServerManagerService.SnmpTrapRepositoryFactory.Create(model.Host, dataProviderModel, this, cts.Token))
                {
                    totalRecords = repository.GetSummary();
                }

                break;

            default:
                throw new NotImplementedException();
        }

        return totalRecords;
    }

    [ObjectInterface]
    public TableMetaDataModel GetMonitorMetaData(object sender, LogRepositoryLogModel model, uint templateId)
    {
        var dataProviderModel = DataProvidersObject.Instance.Get(model.DataProviderId, true);
        var templateModel = TemplatesObject.Instance.Get(templateId, true);
        Log(sender, Level.Verbose, $"{Resources.LOG_REPOSITORY_QUERY_SUMMARY}  {Resources.DATABASE}: {dataProviderModel.Name}  {Resources.HOST}: {model.Host}  {Resources.TEMPLATE}: {templateModel}");
        // The host must resolve through `HostsObject`; the summary is for the monitor table that
        // this host and template produce together.
        var monitorModel = new MonitorModel(HostsObject.Instance.Get(model.Host, true), templateModel);
        // The template's type model supplies the column layout. When it has none, no repository is
        // opened and an empty `TableMetaDataModel` is returned.
        var columns = templateModel.TypeModel.GetColumnsModel();

        if (columns != null)
        {
            using (var repository = ServerManagerService.MonitorRepositoryFactory.Create(monitorModel, columns.Columns, dataProviderModel, this, cts.Token))
            {
                return repository.GetSummary();
            }
        }

        return new TableMetaDataModel();
    }
}
