using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using ServerManagerLibrary;
using XPlatform.Client;
using XPlatformShared.Protocols;
using XPlatformWindowsShared.Protocols;
using Xunit;

namespace ServerManager.Tests.Service
{
    /// <summary>
    /// The event logs of this machine (Mono's file-backed store, read through the
    /// stand-in of System.Diagnostics.Eventing.Reader), consolidated into the repository and watched live.
    /// </summary>
    [Collection("Service")]
    public class EventLogTests
    {
        private const string HOSTS_OBJECT_ID = "5B0E60D6C1A94B0C9B1B3F8E2A7D4C11";
        private const string MONITORS_OBJECT_ID = "CD56E278DCDF43A692AD9E20C383F192";
        private const string DATA_PROVIDERS_OBJECT_ID = "C76BED8F7B7A4011AC6029E12B32A9B9";
        private const string LOG_REPOSITORY_OBJECT_ID = "7A738BDEB9B54565AD2607F7F38BC1D6";
        private const string EVENT_LOG_WATCHER_OBJECT_ID = "86C375BA7A46469FB129383D275F3818";
        private const string TEMPLATES_OBJECT_ID = "1F42B579F1ED4B59B91A56D975086957";
        private const string FILTERS_OBJECT_ID = "830F946ACE34415780100A5DE63D2F4D";
        private const string SCHEDULES_OBJECT_ID = "E7372729096D4D80A2BDAB93E1C830EE";

        /// <summary>
        /// Entries written to an application log of this machine are consolidated by an event-log
        /// consolidation template of the host "localhost" and read back from the primary store
        /// through the log repository with a filter on their event id.
        /// </summary>
        [Fact]
        public async Task EventLogEntriesAreConsolidatedAndReadBackWithAFilter()
        {
            await WithEventLogTemplate(async (roap, host, template, write) =>
            {
                var log = template.Name;
                write("quiet " + log, EventLogEntryType.Information, 7001);
                write("alert " + log, EventLogEntryType.Warning, 7002);
                var monitors = Object(roap, MONITORS_OBJECT_ID);
                var repository = Object(roap, LOG_REPOSITORY_OBJECT_ID);
                var primary = ((DataProviderModel[])await roap.InvokeMethodAsync(Object(roap, DATA_PROVIDERS_OBJECT_ID), "Read", new object[] { this })).Single(p => p.TypeModel.Role == DataProviderRoleTypes.Primary);
                try
                {
                    await roap.InvokeMethodAsync(monitors, "Execute", new object[] { this, new[] { host.Id, template.Id } });
                    var filter = new FilterModel(FilterTypes.EventLog);
                    var criteria = new EventLogFilterCriteriaModel { Events = "7002", Info = true, Warning = true, Error = true };
                    ((EventLogSimpleFilterModel)((BaseSubTypeFilterModel)filter.TypeModel).TypeModel).CriteriaModels.Add(criteria, true);
                    var response = await SyslogSnmpTests.Poll(async () => (TableReadResponse)await roap.InvokeMethodAsync(repository, "GetEventLogTable", new object[] { this, primary.Id, "localhost", log,
                        new EventLogReaderParams { PageType = LogViewerPageTypes.Entries, XPerPage = 10, MoveToPage = 1, ShowInfo = true, ShowWarning = true, ShowCritical = true, FilterModel = filter }, false }),
                        r => r.DataTable?.Rows.Count > 0, "the consolidated entries", 30);
                    var table = response.DataTable;
                    Assert.Equal(new[] { "alert " + log }, table.Rows.Select(r => r[table.GetColumnIndexFromKey("MESSAGE")]?.ToString().Trim()).ToArray());
                    Assert.Equal("7002", table.Rows[0][table.GetColumnIndexFromKey("EVENT")]?.ToString());

                    // With no level shown, an auto-advancing read of one entry a page reads on past the newest
                    // entry to the older one the filter keeps.
                    criteria.Events = "7001";
                    var older = roap.InvokeMethodAsync(repository, "GetEventLogTable", new object[] { this, primary.Id, "localhost", log,
                        new EventLogReaderParams { PageType = LogViewerPageTypes.Entries, XPerPage = 1, MoveToPage = 1, AutoAdvance = true, FilterModel = filter }, false });
                    Assert.True(await Task.WhenAny(older, Task.Delay(TimeSpan.FromSeconds(30))) == older, "GetEventLogTable with no level did not return");
                    table = ((TableReadResponse)await older).DataTable;
                    Assert.Equal(new[] { "quiet " + log }, table.Rows.Select(r => r[table.GetColumnIndexFromKey("MESSAGE")]?.ToString().Trim()).ToArray());
                }
                finally
                {
                    await roap.InvokeMethodAsync(repository, "DeleteLog", new object[] { this, new LogRepositoryLogModel(primary.Id, LogTypes.EventLog, "localhost", log) });
                }
            });
        }

        /// <summary>
        /// A subscriber of the live event log of an application log (the event-log watcher object,
        /// subscribed as the console does: event subscription, SubscribeToEventLog, then the levels
        /// it shows) receives an entry written after it subscribed, and not one of a level it hides.
        /// </summary>
        [Fact]
        public async Task LiveEventLogSubscriberReceivesANewEntry()
        {
            await WithEventLogTemplate(async (roap, host, template, write) =>
            {
                var log = template.Name;
                write("before " + log, EventLogEntryType.Information, 7003);
                var watcher = Object(roap, EVENT_LOG_WATCHER_OBJECT_ID);
                var received = new BlockingCollection<CBEventLogEntry>();
                var subscriptionId = await roap.SubscribeAsync(watcher, "EntriesReceivedEvent", (oid, e, p) => { foreach (var entry in (CBEventLogEntry[])p[1]) received.Add(entry); });
                await roap.InvokeMethodAsync(watcher, "SubscribeToEventLog", new object[] { this, subscriptionId, "localhost", log });
                await roap.InvokeMethodAsync(watcher, "ReadSetFilter", new object[] { this, subscriptionId, false, true, true, true, true, null });
                write("hidden " + log, EventLogEntryType.Information, 7005);
                write("live " + log, EventLogEntryType.Error, 7004);

                Assert.True(received.TryTake(out var first, TimeSpan.FromSeconds(30)), "No entry reached the subscriber");
                Assert.Equal("live " + log, first.Message.Trim());
                Assert.Equal(7004u, first.EventIdentifier);
                Assert.Equal(EvriVio.EventLogEntryType.Error, first.Level);
                Assert.Empty(received);
                await roap.InvokeMethodAsync(watcher, "UnSubscribeFromEventLog", new object[] { this, subscriptionId });
            });
        }

        /// <summary>
        /// A log this machine does not have, beside one it has: the download of the missing log
        /// reports it in its item's result while the other log is read; with IgnoreNotFoundErrors
        /// the missing log is left out of the result.
        /// </summary>
        [Fact]
        public async Task MissingEventLogIsReportedUnlessIgnored()
        {
            await WithEventLogTemplate(async (roap, host, template, write) =>
            {
                var missing = template.Name + "Missing";
                var logs = (EventLogConsolidationModel)((LogConsolidationModel)template.TypeModel).TypeModel;
                logs.ItemModels.Add(new EventLogConsolidationItemModel(missing) { IsApplicationLog = true });
                var templates = Object(roap, TEMPLATES_OBJECT_ID);
                var monitors = Object(roap, MONITORS_OBJECT_ID);
                // The results of a run are those of its logs (items) that started after it was asked for.
                async Task<Dictionary<string, EventLogConsolidationItemResultModel>> Run(params string[] read)
                {
                    await roap.InvokeMethodAsync(templates, "Update", new object[] { this, template });
                    var started = DateTime.Now;
                    await roap.InvokeMethodAsync(monitors, "Execute", new object[] { this, new[] { host.Id, template.Id } });
                    var results = await SyslogSnmpTests.Poll(async () => ((SResultModel[])await roap.InvokeMethodAsync(monitors, "GetResultModels", new object[] { this, host.Id, template.Id }))
                        .Select(r => r.ResultModel).OfType<EventLogConsolidationItemResultModel>().Where(i => i.StartTime >= started).ToDictionary(i => i.Key),
                        r => read.All(r.ContainsKey), "the consolidation's result", 30);
                    return results;
                }

                var items = await Run(template.Name, missing);
                Assert.Null(items[template.Name].Exception);
                Assert.Contains("could not be found", items[missing].Exception?.Message);
                logs.IgnoreNotFoundErrors = true;
                items = await Run(template.Name);
                Assert.Equal(new[] { template.Name }, items.Keys.ToArray());
            });
        }

        /// <summary>
        /// A scheduled event-log monitor of an application log with a filter on an event id, run on
        /// request (its daily schedule keeps the scheduler's own runs out of the test): an entry of
        /// another id is read and fires nothing; an entry of that id fires the filter's warning, which stays
        /// the monitor's last triggered result after a clean run.
        /// </summary>
        [Fact]
        public async Task EventLogMonitorFiresOnMatchingEntriesOnly()
        {
            await WithEventLogTemplate(async (roap, host, consolidation, write) =>
            {
                var log = consolidation.Name;
                var templates = Object(roap, TEMPLATES_OBJECT_ID);
                var filters = Object(roap, FILTERS_OBJECT_ID);
                var schedules = Object(roap, SCHEDULES_OBJECT_ID);
                var monitors = Object(roap, MONITORS_OBJECT_ID);
                var filter = new FilterModel(FilterTypes.EventLog) { Name = log };
                ((EventLogSimpleFilterModel)((BaseSubTypeFilterModel)filter.TypeModel).TypeModel).CriteriaModels.Add(
                    new EventLogFilterCriteriaModel { Events = "7012", Info = true, Warning = true, Error = true }, true);
                filter = (FilterModel)await roap.InvokeMethodAsync(filters, "Create", new object[] { this, filter });
                var schedule = (ScheduleModel)await roap.InvokeMethodAsync(schedules, "Create", new object[] { this, new ScheduleModel { Name = log, FixedModel = new FixedScheduleModel { FrequencyType = FrequencyTypes.Daily } } });
                TemplateModel template = null;
                try
                {
                    var item = new EventLogMonitorItemModel(log) { IsApplicationLog = true };
                    item.FilterActionModels.Add(new FilterActionModel { FilterId = filter.Id, TriggerLevel = TriggerLevelTypes.Warning });
                    var logs = new EventLogMonitorModel();
                    logs.ItemModels.Add(item);
                    template = new TemplateModel(TemplateTypes.TextLogMonitor) { Name = log + "Monitor", TypeModel = new LogMonitorModel { LogType = LogTypes.EventLog, TypeModel = logs } };
                    template.SchedulesModel.ScheduleId = schedule.Id;
                    template = (TemplateModel)await roap.InvokeMethodAsync(templates, "Create", new object[] { this, template });
                    Assert.True((bool)await roap.InvokeMethodAsync(Object(roap, HOSTS_OBJECT_ID), "AssignTemplateToHost", new object[] { this, host.Id, template.Id }));

                    // A run on request, read back once it has saved its result (null when one was
                    // running already); the log's result keeps the entries read so far, and the
                    // monitor's status the last result that fired.
                    async Task<EventLogMonitorItemResultModel> Run()
                    {
                        var started = DateTime.Now;
                        try { await roap.InvokeMethodAsync(monitors, "Execute", new object[] { this, new[] { host.Id, template.Id } }); }
                        catch (Exception e) when (e.Message.Contains("Already running")) { return null; }
                        var status = await SyslogSnmpTests.Poll(async () => (MonitorStatusModel)await roap.InvokeMethodAsync(monitors, "GetStatus", new object[] { this, new[] { host.Id, template.Id } }),
                            s => s.LastTimeExecuted >= started, "the monitor's run", 30);
                        return (status.SResultModel.ResultModel as BaseCollectionResultModel)?.ResultItems.Select(i => i.ResultModel).OfType<EventLogMonitorItemResultModel>().SingleOrDefault();
                    }
                    Task<EventLogMonitorItemResultModel> RunUntil(Func<EventLogMonitorItemResultModel, bool> done, string what) => SyslogSnmpTests.Poll(Run, r => r != null && done(r), what, 30);
                    async Task<EventLogMonitorItemResultModel> Fired() => (((MonitorStatusModel)await roap.InvokeMethodAsync(monitors, "GetStatus", new object[] { this, new[] { host.Id, template.Id } }))
                        .LastTriggeredResultModel?.ResultModel as BaseCollectionResultModel)?.ResultItems.Select(i => i.ResultModel).OfType<EventLogMonitorItemResultModel>().SingleOrDefault(i => i.TriggerMessage != null);
                    Func<EventLogMonitorItemResultModel, bool> Read(string message) => r => r.LastEntries?.Any(e => e.Message?.Trim() == message) == true;

                    var first = await RunUntil(r => r.DownloadFromDT > DateTime.MinValue, "the monitor's first run");
                    Assert.Null(first.Exception);
                    // The assignment asks the scheduler for a timer pass (within a second) of the monitor
                    // state the first run made; the pass holds that state for a moment, and a run asked
                    // for meanwhile fails with "Already running" and reads on from its own time, past
                    // an entry written before it. The entries are written once that pass is over.
                    await Task.Delay(TimeSpan.FromSeconds(3));
                    write("quiet " + log, EventLogEntryType.Information, 7011);
                    await RunUntil(Read("quiet " + log), "the quiet entry to be read");
                    Assert.Null(await Fired());
                    write("alarm " + log, EventLogEntryType.Information, 7012);
                    await RunUntil(Read("alarm " + log), "the matching entry to be read");
                    var fired = await SyslogSnmpTests.Poll(Fired, t => t != null, "the monitor to fire", 30);
                    Assert.Equal(ResultState.Warning, fired.State);
                    // A clean run after it leaves the result that fired as it was.
                    write("after " + log, EventLogEntryType.Information, 7011);
                    Assert.Null((await RunUntil(Read("after " + log), "the entry after the alarm to be read")).TriggerMessage);
                    Assert.Equal(fired.TriggerMessage, (await Fired())?.TriggerMessage);
                }
                finally
                {
                    if (template != null)
                        await roap.InvokeMethodAsync(templates, "Delete", new object[] { this, template.Id });
                    await roap.InvokeMethodAsync(filters, "Delete", new object[] { this, filter.Id });
                    await roap.InvokeMethodAsync(schedules, "Delete", new object[] { this, schedule.Id });
                }
            });
        }

        /// <summary>
        /// An event-log backup that clears an application log first consolidates it through the
        /// host's consolidation template of that log; the export, which this machine cannot write,
        /// is then reported in the log's result and the log is kept. A consolidation that clears
        /// the log leaves that to the backup template of the log, so the log is kept then too.
        /// </summary>
        [Fact]
        public async Task EventLogBackupReportsTheExportErrorAndKeepsTheLog()
        {
            await WithEventLogTemplate(async (roap, host, consolidation, write) =>
            {
                var log = consolidation.Name;
                write("kept " + log, EventLogEntryType.Information, 7021);
                var templates = Object(roap, TEMPLATES_OBJECT_ID);
                var monitors = Object(roap, MONITORS_OBJECT_ID);
                var repository = Object(roap, LOG_REPOSITORY_OBJECT_ID);
                var primary = ((DataProviderModel[])await roap.InvokeMethodAsync(Object(roap, DATA_PROVIDERS_OBJECT_ID), "Read", new object[] { this })).Single(p => p.TypeModel.Role == DataProviderRoleTypes.Primary);
                var directory = Path.Combine(Path.GetTempPath(), "sms-evtbackup-" + log);
                var backups = new EventLogBackupModel();
                backups.ItemModels.Add(new EventLogBackupItemModel(log) { IsApplicationLog = true, Clear = true, DirectoryName = Path.Combine(directory, "{LOG}") });
                // The backup's own runs would consolidate (and, once the consolidation clears, clear)
                // the log: its daily schedule keeps them out of the test.
                var schedules = Object(roap, SCHEDULES_OBJECT_ID);
                var schedule = (ScheduleModel)await roap.InvokeMethodAsync(schedules, "Create", new object[] { this, new ScheduleModel { Name = log, FixedModel = new FixedScheduleModel { FrequencyType = FrequencyTypes.Daily } } });
                TemplateModel template = null;
                try
                {
                    template = new TemplateModel(TemplateTypes.TextLogBackup) { Name = log + "Backup", TypeModel = new LogBackupModel { LogType = LogTypes.EventLog, TypeModel = backups } };
                    template.SchedulesModel.ScheduleId = schedule.Id;
                    template = (TemplateModel)await roap.InvokeMethodAsync(templates, "Create", new object[] { this, template });
                    Assert.True((bool)await roap.InvokeMethodAsync(Object(roap, HOSTS_OBJECT_ID), "AssignTemplateToHost", new object[] { this, host.Id, template.Id }));
                    // The consolidation template has no schedule and also runs on the scheduler's own:
                    // a run may be going already.
                    async Task Execute(uint id)
                    {
                        try { await roap.InvokeMethodAsync(monitors, "Execute", new object[] { this, new[] { host.Id, id } }); }
                        catch (Exception e) when (e.Message.Contains("Already running")) { }
                    }
                    var started = DateTime.Now;
                    await Execute(template.Id);
                    var result = await SyslogSnmpTests.Poll(async () => ((SResultModel[])await roap.InvokeMethodAsync(monitors, "GetResultModels", new object[] { this, host.Id, template.Id }))
                        .Select(r => r.ResultModel).OfType<BaseKeyResultModel>().SingleOrDefault(r => r.Key == log && r.StartTime >= started), r => r != null, "the backup's result", 30);
                    Assert.Contains("not available here", result.Exception?.Message);
                    var table = (await roap.InvokeMethodAsync(repository, "GetEventLogTable", new object[] { this, primary.Id, "localhost", log,
                        new EventLogReaderParams { PageType = LogViewerPageTypes.Entries, XPerPage = 10, MoveToPage = 1, ShowInfo = true, ShowWarning = true, ShowCritical = true }, false }) as TableReadResponse)?.DataTable;
                    Assert.Equal(new[] { "kept " + log }, table.Rows.Select(r => r[table.GetColumnIndexFromKey("MESSAGE")]?.ToString().Trim()).ToArray());
                    using (var eventLog = new EventLog(log))
                        Assert.Equal(1, eventLog.Entries.Count);

                    var item = ((EventLogConsolidationModel)((LogConsolidationModel)consolidation.TypeModel).TypeModel).ItemModels.Items.Single();
                    item.Clear = true;
                    await roap.InvokeMethodAsync(templates, "Update", new object[] { this, consolidation });
                    write("later " + log, EventLogEntryType.Information, 7022);
                    started = DateTime.Now;
                    await Execute(consolidation.Id);
                    await SyslogSnmpTests.Poll(async () => ((SResultModel[])await roap.InvokeMethodAsync(monitors, "GetResultModels", new object[] { this, host.Id, consolidation.Id }))
                        .Select(r => r.ResultModel).OfType<EventLogConsolidationItemResultModel>().Any(r => r.StartTime >= started), r => r, "the consolidation's result", 30);
                    using (var eventLog = new EventLog(log))
                        Assert.Equal(2, eventLog.Entries.Count);
                }
                finally
                {
                    if (template != null)
                        await roap.InvokeMethodAsync(templates, "Delete", new object[] { this, template.Id });
                    await roap.InvokeMethodAsync(repository, "DeleteLog", new object[] { this, new LogRepositoryLogModel(primary.Id, LogTypes.EventLog, "localhost", log) });
                    await roap.InvokeMethodAsync(schedules, "Delete", new object[] { this, schedule.Id });
                    if (Directory.Exists(directory))
                        Directory.Delete(directory, true);
                }
            });
        }

        private static ObjectInterfaceDefinition Object(RemoteObjectAccessProtocolClient roap, string id) => roap.GetInterfaceDefinitions().Single(d => d.ObjectInterface.Id == id);

        /// <summary>
        /// Makes an application log of this machine in a store of its own (MONO_EVENTLOG_TYPE for
        /// this process and the service), starts the service, and assigns an event-log
        /// consolidation template of that log (named as the log) to the host "localhost"; runs the
        /// check with a writer of entries to the log, then deletes all it made.
        /// </summary>
        private async Task WithEventLogTemplate(Func<RemoteObjectAccessProtocolClient, HostModel, TemplateModel, Action<string, EventLogEntryType, int>, Task> check)
        {
            var id = Guid.NewGuid().ToString("N").Substring(0, 8);
            string user = "evt" + id, password = Guid.NewGuid().ToString("N"), log = "SmsEvt" + id, source = "SmsEvtSource" + id;
            WinAuthUserStore.SetUser(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "EvriVio", "Server Manager 2022", "Users.xml"), user, null, password, "Administrators");
            var store = Path.Combine(Path.GetTempPath(), "sms-eventlog-" + id);
            var eventLogType = "local:" + store;
            var previous = Environment.GetEnvironmentVariable("MONO_EVENTLOG_TYPE");
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", eventLogType);
            var lockFile = Path.Combine(Path.GetTempPath(), $"sms-test-{Guid.NewGuid():N}.lock");
            Process process = null;
            try
            {
                EventLog.CreateEventSource(source, log);
                process = ServiceStartTests.Start(lockFile, new StringBuilder(), new Dictionary<string, string> { { "MONO_EVENTLOG_TYPE", eventLogType } });
                var (client, roap, templates) = ServiceStartTests.SignIn(user, password);
                var hosts = Object(roap, HOSTS_OBJECT_ID);
                TemplateModel template = null;
                HostModel host = null;
                var hostCreated = false;
                try
                {
                    var logs = new EventLogConsolidationModel();
                    logs.ItemModels.Add(new EventLogConsolidationItemModel(log) { IsApplicationLog = true });
                    template = (TemplateModel)await roap.InvokeMethodAsync(templates, "Create", new object[] { this, new TemplateModel(TemplateTypes.LogConsolidation) { Name = log, TypeModel = new LogConsolidationModel { LogType = LogTypes.EventLog, TypeModel = logs } } });
                    host = ((HostModel[])await roap.InvokeMethodAsync(hosts, "Read", new object[] { this })).FirstOrDefault(h => h.Name == "localhost");
                    if (hostCreated = host == null)
                        host = (HostModel)await roap.InvokeMethodAsync(hosts, "Create", new object[] { this, new HostModel("localhost") });
                    Assert.True((bool)await roap.InvokeMethodAsync(hosts, "AssignTemplateToHost", new object[] { this, host.Id, template.Id }));

                    await check(roap, host, template, (message, type, eventId) => EventLog.WriteEntry(source, message, type, eventId));
                }
                finally
                {
                    if (template != null)
                        await roap.InvokeMethodAsync(templates, "Delete", new object[] { this, template.Id });
                    if (hostCreated)
                        await roap.InvokeMethodAsync(hosts, "Delete", new object[] { this, host.Id });
                    client.Close();
                }
            }
            finally
            {
                if (process != null)
                    ServiceStartTests.Stop(process, lockFile);
                Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", previous);
                if (Directory.Exists(store))
                    Directory.Delete(store, true);
            }
        }
    }
}
