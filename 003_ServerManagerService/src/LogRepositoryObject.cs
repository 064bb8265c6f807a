/*
 * Serves log repository lookups: it builds log indexes for a data provider, either whole or
 * narrowed to one host, and works out which consolidation template applies to a host and log. The
 * index methods get repositories from RepositoryFactory using the data provider model and the
 * inherited cts token. They run each log-kind query on the thread pool and return LogIndexModel
 * arrays in a fixed slot order: event logs, syslog, text logs, graph audit logs, SNMP traps,
 * monitors. The template lookups walk the host's assigned template tree and collect the matches
 * for the requested log type. They return the first enabled match, else the first match, else a
 * null result. The constructor publishes the instance through the static Instance field and calls
 * ClsCryptography.SetKeyes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;

using System.Net.Mail;
using System.Net.Sockets;

using System.IO;

using System.Threading.Tasks;
using System.Security.Policy;
using XPlatformShared.Protocols;
using ServerManagerLibrary;
using XPlatformServer;
using myEvent = System.Diagnostics.Eventing.Reader;
using ServerManagerService;
using ServerManagerService.Hash;

public partial class LogRepositoryObject : ObjectImplementationBase, ILogRepositoryObject
{
    private readonly Dictionary<int, EventLogImporter> runningEVTImporters = new Dictionary<int, EventLogImporter>();

    private const string OBJECT_NAME = "Log Repository Object";
    private const string OBJECT_DESC = "Log repository readers.";
    /// <summary>
    /// Reassigned by every constructor call, so it refers to the most recently constructed
    /// instance.
    /// </summary>
    public static LogRepositoryObject Instance;
    /// <summary>
    /// Passes a fixed identifier string, plus the name and description constants, to the base
    /// class.
    /// </summary>
    public LogRepositoryObject() : base("7A738BDEB9B54565AD2607F7F38BC1D6", OBJECT_NAME, OBJECT_DESC)
    {
        Instance = this;
        // Runs inside the constructor, so it completes before the new instance is published to
        // callers.
        ClsCryptography.SetKeyes();
    }

    [ObjectInterface]
    public LogIndexModel GetEventLogIndex(object sender, uint dataProviderId)
    {
        // Synchronous variant that builds a single repository and returns only the event log
        // index, with no host filtering.
        var repo = RepositoryFactory.Create(DataProvidersObject.Instance.Get(dataProviderId), this, cts.Token);
        var index = repo.GetEventLogs();
        return new LogIndexModel(index);
    }

    [ObjectInterface]
    public async Task<LogIndexModel[]> GetLogIndex(object sender, uint dataProviderId)
    {
        var dm = DataProvidersObject.Instance.Get(dataProviderId);
        var repo = RepositoryFactory.Create(dm, this, cts.Token);

        // Each Task.Run is awaited before the next one starts, so the six queries run one after
        // another on a single repository. The array slots follow the order of the queries. Syslog
        // and SNMP traps use the constructor overload that takes a display label.
        return new LogIndexModel[]
       {
            new LogIndexModel(await Task.Run(() => repo.GetEventLogs())),
            new LogIndexModel(await Task.Run(() => repo.GetSyslogs()), "Syslog"),
            new LogIndexModel(await Task.Run(() => repo.GetTextLogs())),
            new LogIndexModel(await Task.Run(() => repo.GetGraphAuditLogs())),
            new LogIndexModel(await Task.Run(() => repo.GetSnmpTraps()), "SNMP Traps"),
            new LogIndexModel(await Task.Run(() => repo.GetMonitors())),
        };
    }

    [ObjectInterface]
    public LogIndexModel[] GetHostLogIndex(object sender, uint dataProviderId, uint hostId)
    {
        // Host id 0 returns six empty indexes in the usual slot order, without looking up a host
        // or touching the data provider.
        if (hostId == 0)
        {
            return new LogIndexModel[]
            {
                new LogIndexModel(new Dictionary<string, List<string>>()),
                new LogIndexModel(new Dictionary<string, List<string>>()),
                new LogIndexModel(new Dictionary<string, List<string>>()),
                new LogIndexModel(new Dictionary<string, List<string>>()),
                new LogIndexModel(new Dictionary<string, List<string>>()),
                new LogIndexModel(new Dictionary<string, List<string>>()),
            };
        }
        var host = HostsObject.Instance.Get(hostId);
        // Resolves the id to a name and blocks on the async variant; GetAwaiter().GetResult()
        // rethrows a failure directly rather than wrapping it in an AggregateException.
        return GetHostLogIndexEx(sender, dataProviderId, host.Name).GetAwaiter().GetResult();
    }

    [ObjectInterface]
    public async Task<LogIndexModel[]> GetHostLogIndexEx(object sender, uint dataProviderId, string hostName)
    {
        var host = HostsObject.Instance.Get(hostName, false);
        if (host == null)
        {
            // A name not known to HostsObject still gets a transient HostModel, so its
            // DictionaryKey can be used to filter the indexes.
            host = new HostModel(hostName);
        }

        var dm = DataProvidersObject.Instance.Get(dataProviderId);
        //Get parallel indexes
        var eventLogIndex = Task.Run(() => RepositoryFactory.Create(dm, this, cts.Token).GetEventLogs());
        var syslogIndex = Task.Run(() => RepositoryFactory.Create(dm, this, cts.Token).GetSyslogs());
        var textLogIndex = Task.Run(() => RepositoryFactory.Create(dm, this, cts.Token).GetTextLogs());
        var graphAudityLogIndex = Task.Run(() => RepositoryFactory.Create(dm, this, cts.Token).GetGraphAuditLogs());
        var snmpTrapIndex = Task.Run(() => RepositoryFactory.Create(dm, this, cts.Token).GetSnmpTraps());
        var monitorIndex = Task.Run(() => RepositoryFactory.Create(dm, this, cts.Token).GetMonitors());
        await Task.WhenAll(new Task[] { eventLogIndex, syslogIndex, textLogIndex, graphAudityLogIndex, monitorIndex });

        // Each index is cut down to the single entry keyed by host.DictionaryKey. A host missing
        // from an index gets an empty collection in that slot, so the result always has six slots.
        var hostEvtLog = new Dictionary<string, List<string>>();
        if (eventLogIndex.Result.ContainsKey(host.DictionaryKey))
        {
            var hostLogEntry = eventLogIndex.Result[host.DictionaryKey];
            hostEvtLog.Add(host.DictionaryKey, hostLogEntry);
        }
        var hostSyslog = new List<string>();
        // The syslog and SNMP trap indexes are plain collections of host keys, so only the key
        // itself is carried over, not a list of logs.
        if (syslogIndex.Result.Contains(host.DictionaryKey))
        {
            hostSyslog.Add(host.DictionaryKey);
        }
        var hostTextLog = new Dictionary<string, List<string>>();
        if (textLogIndex.Result.ContainsKey(host.DictionaryKey))
        {
            var hostLogEntry = textLogIndex.Result[host.DictionaryKey];
            hostTextLog.Add(host.DictionaryKey, hostLogEntry);
        }
        var hostGraphAuditLog = new Dictionary<string, List<string>>();
        if (graphAudityLogIndex.Result.ContainsKey(host.DictionaryKey))
        {
            var hostLogEntry = graphAudityLogIndex.Result[host.DictionaryKey];
            hostGraphAuditLog.Add(host.DictionaryKey, hostLogEntry);
        }
        var hostSnmpTraps= new List<string>();
        if (snmpTrapIndex.Result.Contains(host.DictionaryKey))
        {
            hostSnmpTraps.Add(host.DictionaryKey);
        }
        var hostMonitor = new Dictionary<string, List<string>>();
        if (monitorIndex.Result.ContainsKey(host.DictionaryKey))
        {
            var hostLogEntry = monitorIndex.Result[host.DictionaryKey];
            hostMonitor.Add(host.DictionaryKey, hostLogEntry);
        }
        return new LogIndexModel[]
        {
             new LogIndexModel(hostEvtLog),
             new LogIndexModel(hostSyslog, "Syslog"),
             new LogIndexModel(hostTextLog),
             new LogIndexModel(hostGraphAuditLog),
             new LogIndexModel(hostSnmpTraps, "SNMP Traps"),
             new LogIndexModel(hostMonitor),
        };
    }

    /// <summary>
    /// A template id of 0 means no template was found, and it maps to a null result here.
    /// </summary>
    public TemplateModel GetLogConsolidationTemplate(object sender, LogRepositoryLogModel model)
    {
        var tmpId = GetTemplateFromHostAndLog(sender, model);
        if (tmpId > 0)
        {
            return TemplatesObject.Instance.Get(tmpId, false);
        }
        return null;
    }

    [ObjectInterface]
    public uint GetTemplateFromHostAndLog(object sender, LogRepositoryLogModel model)
    {
        var template = GetTemplateFromHostAndLogEx(sender, model);
        // Collapses the resolved template to its id, with 0 standing for no match.
        return (template != null ? template.Id : 0);
    }

    public TemplateModel GetTemplateFromHostAndLogEx(object sender, LogRepositoryLogModel model)
    {
        // An unknown host name ends the lookup with null; the item-model lookups below build a
        // transient HostModel instead.
        var host = HostsObject.Instance.dat.GetItem(model.Host);
        if (host == null)
        {
            return null;
        }
        return GetTemplateFromHostAndLogEx(sender, host, model);
    }

    public TemplateModel GetTemplateFromHostAndLogEx(object sender, HostModel h, LogRepositoryLogModel model)
    {
        // Collects every template in the host's tree that matches the requested log type and log
        // name, keeping tree order for the preference pass below.
        List<TemplateModel> templs = new List<TemplateModel>();
        var HostTemplates = HostsObject.Instance.GetAssignedTemplateTree(h);
        foreach (var t in HostTemplates)
        {
            switch (t.Type)
            {
                case TemplateTypes.TemplateLogConsolidation:
                    var logc = (LogConsolidationModel)t.TypeModel;
                    switch (logc.LogType)
                    {
                        case LogTypes.Eventlogs:
                            if (model.LogType == LogTypes.Eventlogs)
                            {
                                if (((EventLogConsolidationModel)logc.TypeModel).ContainsLog(model.Log))
                                {
                                    // A log-consolidation template counts only if it matches the
                                    // log and IsAssignedToTemplate also accepts it for this host.
                                    if (HostsObject.Instance.IsAssignedToTemplate(h, t))
                                    {
                                        templs.Add(t);
                                    }
                                }
                            }
                            break;
                        case LogTypes.Syslog:
                            if (model.LogType == LogTypes.Syslog)
                            {
                                if (HostsObject.Instance.IsAssignedToTemplate(h, t))
                                {
                                    templs.Add(t);
                                }
                            }
                            break;
                        case LogTypes.TextLogs:
                        // Text, file ACL and directory ACL share one branch, so any of those three
                        // request types can match any of those three template types. For example,
                        // a FileAcls request matches a TextLogs template whose items contain the
                        // log.
                        case LogTypes.FileAcls:
                        case LogTypes.DirectoryAcls:
                            if (model.LogType == LogTypes.TextLogs || model.LogType == LogTypes.FileAcls || model.LogType == LogTypes.DirectoryAcls)
                            {
                                if (((TextLogConsolidationModel)logc.TypeModel).ContainsItemModel(model.Log))
                                {
                                    if (HostsObject.Instance.IsAssignedToTemplate(h, t))
                                    {
                                        templs.Add(t);
                                    }
                                }
                            }

                            break;
                        case LogTypes.GraphAuditLog:
                            if (model.LogType == LogTypes.GraphAuditLog)
                            {
                                if (((GraphAuditLogConsolidationModel)logc.TypeModel).ContainsLog(model.Log))
                                {
                                    if (HostsObject.Instance.IsAssignedToTemplate(h, t))
                                    {
                                        templs.Add(t);
                                    }
                                }
                            }

                            break;
                    }
                    break;
                // An SNMP trap template matches any SNMP trap request. There is no log-name check
                // and no IsAssignedToTemplate call here.
                case TemplateTypes.TemplateSnmpTrapConsolidation:
                    if (model.LogType == LogTypes.SnmpTraps)
                    {
                        templs.Add(t);
                    }
                    break;
            }
        }

        // Prefers the first enabled match in tree order. With matches [A disabled, B enabled] the
        // result is B; with [A disabled, C disabled] the loop below returns A.
        foreach (var t in templs)
        {
            if (t.Enabled)
                return t;
        }
        // Returns the first collected template whatever its Enabled state, or falls through to
        // null if nothing matched.
        foreach (var t in templs)
        {
            return t;
        }
        return null;
    }

    public Tuple<TemplateModel, EventLogConsolidationItemModel> GetEventLogConsolidationTemplateItemModel(LogRepositoryLogModel model)
    {
        // A request with data provider id 0 and no host name yields a pair of nulls, without
        // touching the host tree.
        if(model.DataProviderId == 0 && string.IsNullOrEmpty(model.Host))
        {
            return new Tuple<TemplateModel, EventLogConsolidationItemModel>(null, null);
        }
        var host = HostsObject.Instance.dat.GetItem(model.Host);
        if (host == null)
        {
            // An unregistered host name still gets a HostModel, so its template tree can be
            // queried.
            host = new HostModel(model.Host);
        }
        List<Tuple<TemplateModel, EventLogConsolidationItemModel>> templs = new List<Tuple<TemplateModel, EventLogConsolidationItemModel>>();
        var HostTemplates = HostsObject.Instance.GetAssignedTemplateTree(host);
        foreach (var t in HostTemplates)
        {
            if (t.Type == TemplateTypes.TemplateLogConsolidation)
            {
                var logc = (LogConsolidationModel)t.TypeModel;
                if (logc.LogType == LogTypes.Eventlogs && model.LogType == LogTypes.Eventlogs)
                {
                    // GetLog yields the consolidation item for this log name, or null; only
                    // templates that hold an item for the log are kept.
                    var item = ((EventLogConsolidationModel)logc.TypeModel).GetLog(model.Log);
                    if (item != null)
                    {
                        templs.Add(new Tuple<TemplateModel, EventLogConsolidationItemModel>(t, item));
                    }
                    
                }
            }
        }

        foreach (var t in templs)
        {
            if (t.Item1.Enabled)
                return t;
        }
        foreach (var t in templs)
        {
            return t;
        }
        // No match gives a tuple of nulls rather than a null tuple, so callers can read Item1 and
        // Item2 directly.
        return new Tuple<TemplateModel, EventLogConsolidationItemModel>(null, null);
    }

    public Tuple<TemplateModel, GraphAuditLogConsolidationItemModel> GetGraphAuditLogConsolidationTemplateItemModel(LogRepositoryLogModel model)
    {
        // Unlike the event log lookup, there is no early exit for an empty request; every request
        // goes through the host's template tree.
        var host = HostsObject.Instance.dat.GetItem(model.Host);
        if (host == null)
        {
            host = new HostModel(model.Host);
        }
        List<Tuple<TemplateModel, GraphAuditLogConsolidationItemModel>> templs = new List<Tuple<TemplateModel, GraphAuditLogConsolidationItemModel>>();
        var HostTemplates = HostsObject.Instance.GetAssignedTemplateTree(host);
        foreach (var t in HostTemplates)
        {
            if (t.Type == TemplateTypes.TemplateLogConsolidation)
            {
                var logc = (LogConsolidationModel)t.TypeModel;
                if (logc.LogType == LogTypes.GraphAuditLog)
                {
                    // The log name selects one of three sub-models by exact, case-sensitive
                    // comparison. Any other name adds nothing, so the result ends up as a pair of
                    // nulls.
                    var item = (GraphAuditLogConsolidationModel)logc.TypeModel;
                    if(model.Log == "Audit")
                    {
                        // This branch does not check model.LogType; only the template's log type
                        // and the log name decide the match.
                        templs.Add(new Tuple<TemplateModel, GraphAuditLogConsolidationItemModel>(t, item.AuditLogsModel));
                    }
                    else if (model.Log == "Identity Risk Events")
                    {
                        templs.Add(new Tuple<TemplateModel, GraphAuditLogConsolidationItemModel>(t, item.IdentityRiskModel));
                    }
                    else if (model.Log == "SignIns")
                    {
                        templs.Add(new Tuple<TemplateModel, GraphAuditLogConsolidationItemModel>(t, item.SignInsModel));
                    }

                }
            }
        }

        foreach (var t in templs)
        {
            if (t.Item1.Enabled)
                return t;
        }
        foreach (var t in templs)
        {
            return t;
        }
        return new Tuple<TemplateModel, GraphAuditLogConsolidationItemModel>(null, null);
    }

    public Tuple<TemplateModel, TextLogConsolidationItemModel> GetTextLogConsolidationTemplateItemModel(LogRepositoryLogModel model)
    {
        var host = HostsObject.Instance.dat.GetItem(model.Host);
        if (host == null)
        {
            host = new HostModel(model.Host);
        }

        List<Tuple<TemplateModel, TextLogConsolidationItemModel>> templs = new List<Tuple<TemplateModel, TextLogConsolidationItemModel>>();
        var HostTemplates = HostsObject.Instance.GetAssignedTemplateTree(host);
        foreach (var t in HostTemplates)
        {
            if (t.Type == TemplateTypes.TemplateLogConsolidation)
            {
                var logc = (LogConsolidationModel)t.TypeModel;
                switch (logc.LogType)
                {
                    // A FileAcls template accepts TextLogs or FileAcls requests, and a
                    // DirectoryAcls template accepts TextLogs or DirectoryAcls. A TextLogs
                    // template accepts only TextLogs. So a TextLogs request can match any of the
                    // three template types.
                    case LogTypes.FileAcls:
                        if (model.LogType == LogTypes.TextLogs || model.LogType == LogTypes.FileAcls)
                        {
                            var item = ((TextLogConsolidationModel)logc.TypeModel).GetItemModel(model.Log);
                            if (item != null)
                            {
                                templs.Add(new Tuple<TemplateModel, TextLogConsolidationItemModel>(t, item));
                            }

                        }
                        break;
                    case LogTypes.DirectoryAcls:
                        if (model.LogType == LogTypes.TextLogs || model.LogType == LogTypes.DirectoryAcls)
                        {
                            var item = ((TextLogConsolidationModel)logc.TypeModel).GetItemModel(model.Log);
                            if (item != null)
                            {
                                templs.Add(new Tuple<TemplateModel, TextLogConsolidationItemModel>(t, item));
                            }

                        }
                        break;
                    case LogTypes.TextLogs:
                        if (model.LogType == LogTypes.TextLogs)
                        {
                            var item = ((TextLogConsolidationModel)logc.TypeModel).GetItemModel(model.Log);
                            if (item != null)
                            {
                                templs.Add(new Tuple<TemplateModel, TextLogConsolidationItemModel>(t, item));
                            }

                        }

                        break;
                }
            }
        }

        // Same preference as the other lookups: the first enabled template wins, otherwise the
        // first match of any state.
        foreach (var t in templs)
        {
            if (t.Item1.Enabled)
                return t;
        }
        foreach (var t in templs)
        {
            return t;
        }
        return new Tuple<TemplateModel, TextLogConsolidationItemModel>(null, null);
    }

    public Tuple<TemplateModel, SyslogConsolidationModel> GetSyslogConsolidationTemplateItemModel(LogRepositoryLogModel model)
    {
        var host = HostsObject.Instance.dat.GetItem(model.Host);
        if (host == null)
        {
            host = new HostModel(model.Host);
        }
        List<Tuple<TemplateModel, SyslogConsolidationModel>> templs = new List<Tuple<TemplateModel, SyslogConsolidationModel>>();
        var HostTemplates = HostsObject.Instance.GetAssignedTemplateTree(host);
        foreach (var t in HostTemplates)
        {
            if (t.Type == TemplateTypes.TemplateLogConsolidation)
            {
                var logc = (LogConsolidationModel)t.TypeModel;
                // Syslog templates match on log type alone and return their whole consolidation
                // model, with no log-name check.
                if (logc.LogType == LogTypes.Syslog && model.LogType == LogTypes.Syslog)
                {
                    templs.Add(new Tuple<TemplateModel, SyslogConsolidationModel>(t, (SyslogConsolidationModel)logc.TypeModel));
                }
            }
        }

        foreach (var t in templs)
        {
            if (t.Item1.Enabled)
                return t;
        }
        foreach (var t in templs)
        {
            return t;
        }
        return new Tuple<TemplateModel, SyslogConsolidationModel>(null, null);
    }

    public Tuple<TemplateModel, SnmpTrapConsolidationModel> GetSnmpTrapConsolidationTemplateItemModel(LogRepositoryLogModel model)
    {
        var host = HostsObject.Instance.dat.GetItem(model.Host);
        if (host == null)
        {
            host = new HostModel(model.Host);
        }
        List<Tuple<TemplateModel, SnmpTrapConsolidationModel>> templs = new List<Tuple<TemplateModel, SnmpTrapConsolidationModel>>();
        var HostTemplates = HostsObject.Instance.GetAssignedTemplateTree(host);
        foreach (var t in HostTemplates)
        {
            // Every SNMP trap template in the tree matches, whatever model.LogType and model.Log
            // hold.
            if (t.Type == TemplateTypes.TemplateSnmpTrapConsolidation)
            {
                var templ = (SnmpTrapConsolidationModel)t.TypeModel;
                templs.Add(new Tuple<TemplateModel, SnmpTrapConsolidationModel>(t, templ));
            }
        }

        // The first enabled SNMP trap template in tree order wins; otherwise the first one found,
        // or a pair of nulls if the tree has none.
        foreach (var t in templs)
        {
            if (t.Item1.Enabled)
                return t;
        }
        foreach (var t in templs)
        {
            return t;
        }
        return new Tuple<TemplateModel, SnmpTrapConsolidationModel>(null, null);
    }
}
