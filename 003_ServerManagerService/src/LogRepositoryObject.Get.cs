/*
 * Builds the log index of one data provider from six independent lookups that run in parallel on
 * the thread pool: event logs, syslog hosts, SQL logs, file logs, SNMP traps and custom logs. Once
 * all six finish, their results become LogIndexModels in a fixed slot order, so a slot's position
 * tells which kind of log it holds. Event-log and SQL entries are keys built by
 * BaseModel.CreateKeyString from an ordered list of field names. Any failure inside the try
 * reaches the caller as a new Exception that carries only the original message, with the data
 * provider appended.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ServerManagerLibrary;
using ServerManagerService;
using XPlatformServer;
using XPlatformShared;
using XPlatformShared.Extensions;
using XPlatformShared.Protocols.Seltania.Network;
using XPlatformShared.Protocols.FTPL;
using XPlatformShared.Protocols.Http;
using XPlatformShared.Protocols.Roap;
using XPlatformShared.Protocols.RoapMui;
using XPlatformWindows.Protocols.Roap;
using Level = XPlatformShared.Level;
using Resources = ServerManagerLibrary.Resources;

// Get(uint dataProviderId) that LogRepositoryObject.Reseed.cs carried: a second build of the log index of a data
// provider, in the slot order of GetLogIndex (LogRepositoryObject.cs), but read through EventLogMonitorsObject,
// HostClient, SQLEngine, SQLDatabases, MajorVersions and MessageType, which exist nowhere in this code, and
// helpers (GetSyslogHosts, GetServerSQLandSyslog, GetSQLdata, GetFileLogIndex, GetSnmpTrapIndex,
// GetCustomLogIndex, GetTemplate) that no piece of the class has. GetLogIndex is the one that is built; this
// file is left out of the build.
public partial class LogRepositoryObject : ObjectImplementationBase, ILogRepositoryObject
{
    //*** Get
    public async Task<LogIndexModel[]> Get(uint dataProviderId)
    {
        // This read sits before the try, so a failure here is not wrapped with the data provider.
        var dataProviderModel = DataProvidersObject.Instance.Get(dataProviderId, true);

        try
        {
            // eventLogTask
            var eventLogTask = Task.Run(() =>
            {
                // The order of these names must match the order of the values passed to
                // CreateKeyString below: data provider name, host, log, template.
                var keys = new List<string> { Resources.DATA_PROVIDER, Resources.HOST, Resources.LOG, Resources.TEMPLATE };

                // Matches monitors with no data provider or this one, and with no monitor class or
                // one of the two listed classes.
                var items =
                    EventLogMonitorsObject.Instance.GetItems(
                        filter =>
                            filter.DataProviderId.In(null, dataProviderModel.Id) &&
                            filter.MonitorClass.InIgnoreCase(null, ServerManagerWindowsLibrary.Resources.EventLogMonitorClass3, MajorVersions.VER_20));

                // Every value stays an empty list, so the dictionary acts as a set of unique keys.
                var dictionary = new Dictionary<string, List<string>>();

                foreach (var item in items)
                {
                    // Each monitor has its own try, so one unreachable host is logged and the
                    // remaining monitors are still indexed.
                    try
                    {
                        var dataProvider = DataProvidersObject.Instance.Get(item.DataProviderId);
                        // A host with a non-blank connection string has its logs read through the
                        // host; otherwise they are read locally through the data provider.
                        var host = HostsObject.Instance.Get(item.Host);

                        // get logs
                        var logs = !string.IsNullOrWhiteSpace(host.ConnectionString)
                            ? HostClient.Instance.GetTraceLogs(host)
                            : HostClient.Instance.GetTraceLogsLocal(dataProvider);

                        foreach (var log in logs)
                        {
                            var template = GetTemplate(item.DataProviderId, item.Host, log);
                            var key = BaseModel.CreateKeyString(keys, dataProvider.Name, host, log, template);

                            // The same key coming from two monitors is added once; a plain Add
                            // would throw on the second.
                            if (!dictionary.TryGetValue(key, out var list))
                            {
                                list = new List<string>();
                                dictionary.Add(key, list);
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        Log(MessageType.Error, this, e);
                    }
                }

                return dictionary;
            });

            // syslogTask
            var syslogTask = Task.Run(() =>
            {
                // One entry per syslog host, each a host key-value pair on an empty string.
                var result = new List<string>();

                foreach (var host in LogRepositoryObject.Instance.GetSyslogHosts())
                {
                    result.Add(string.Empty.AppendKvp(Resources.HOST, host));
                }

                return result;
            });

            // sqlTask
            var sqlTask = Task.Run(() =>
            {
                var keys = new List<string> { Resources.DATA_PROVIDER, Resources.HOST, Resources.LOG, Resources.DATABASE };

                var itemsM = EventLogMonitorsObject.Instance.GetItems(
                    filter =>
                        filter.DataProviderId.In(null, dataProviderModel.Id) &&
                        filter.MonitorClass.InIgnoreCase(null, ServerManagerWindowsLibrary.Resources.EventLogMonitorClass3, MajorVersions.VER_20));

                // These caches fetch each distinct host, and each distinct Log value, only once
                // when several monitors share it.
                var hosts = new Dictionary<string, HostModel>();
                var dataProviders = new Dictionary<string, DataProviderModel>();

                // This first pass fills the caches so the second pass can index hosts and
                // dataProviders directly without a missing key.
                foreach (var item in itemsM)
                {
                    if (!hosts.TryGetValue(item.Host, out var host))
                    {
                        host = HostsObject.Instance.Get(item.Host);
                        hosts.Add(item.Host, host);
                    }

                    if (!dataProviders.TryGetValue(item.Log, out var dataProvider))
                    {
                        dataProvider = DataProvidersObject.Instance.Get(item.Log);
                        dataProviders.Add(item.Log, dataProvider);
                    }
                }

                var dictionary = new Dictionary<string, List<string>>();

                foreach (var item in itemsM)
                {
                    // Server databases go to GetServerSQLandSyslog, Host and Sentinel databases
                    // list database names through GetSQLdata, and any other value adds one entry
                    // named after the database.
                    switch (item.Database.ToEnum<SQLDatabases>()) 
                    {
                        case SQLDatabases.Server:
                            GetServerSQLandSyslog(
                                item.DataProviderId,
                                item.Host,
                                keys,
                                hosts[item.Host],
                                item.Log,
                                dictionary);
                            // Inside this switch, continue moves to the next monitor, so no case
                            // falls through to the one after.
                            continue;
                        case SQLDatabases.Host:
                        case SQLDatabases.Sentinel:
                            GetSQLdata(
                                keys, 
                                item.Host,
                                hosts[item.Host], 
                                engine => SQLEngine.GetDatabaseNames(engine.DatabaseModel), 
                                null, 
                                s => s,
                                dictionary);
                            continue;
                        default:
                            dictionary.AddNewKeyPair(
                                item.Database, 
                                BaseModel.CreateKeyString(keys, dataProviders[item.Log], hosts[item.Host], item.Log, item.Database));   
                            continue;
                    }
                }

                return dictionary;
            });

            // fileLogTask
            var fileLogTask = Task.Run(() => GetFileLogIndex(dataProviderModel));

            // snmpTrapTask
            var snmpTrapTask = Task.Run(() => GetSnmpTrapIndex());

            // customLogTask
            var customLogTask = Task.Run(() => GetCustomLogIndex(dataProviderModel));

            // If any task fails, the await throws and the catch below wraps it; otherwise every
            // Result below is already complete and does not block.
            await Task.WhenAll(eventLogTask, syslogTask, sqlTask, fileLogTask, snmpTrapTask, customLogTask);

            // Slots 0 to 5 follow the task order; only syslog and SNMP traps get a fixed display
            // name.
            return new[]
            {
                new LogIndexModel(eventLogTask.Result), //0
                new LogIndexModel(syslogTask.Result, "Syslog"),  // 1
                new LogIndexModel(sqlTask.Result), // 2
                new LogIndexModel(fileLogTask.Result), // 3
                new LogIndexModel(snmpTrapTask.Result, "SNMP Traps"), // 4
                new LogIndexModel(customLogTask.Result), // 5
            };
        }
        catch (Exception e)
        {
            throw new Exception(e.Message.AppendKvp(Resources.DATA_PROVIDER, dataProviderModel));
        }
    }
}
