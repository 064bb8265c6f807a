using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using ServerManager.Tests.Service;
using ServerManagerLibrary;
using XPlatformShared;
using XPlatformWindowsShared.Protocols;
using Xunit;

namespace ServerManager.Tests.Console
{
    /// <summary>The service started with a private Mono event-log store (MONO_EVENTLOG_TYPE), which this process writes to too.</summary>
    public class EventLogServiceFixture : StartedServiceFixture
    {
        private static readonly string store = Path.Combine(Path.GetTempPath(), "sms-eventlog-" + Guid.NewGuid().ToString("N").Substring(0, 8));
        private readonly string previous = Environment.GetEnvironmentVariable("MONO_EVENTLOG_TYPE");

        public EventLogServiceFixture() : base(new Dictionary<string, string> { { "MONO_EVENTLOG_TYPE", "local:" + store } })
        {
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + store);
        }

        public override void Dispose()
        {
            base.Dispose();
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", previous);
            if (Directory.Exists(store))
                Directory.Delete(store, true);
        }
    }

    /// <summary>
    /// The console's live event-log document and the entry-pattern test of a text log, against the started service.
    /// </summary>
    [Collection("Service")]
    public class LiveEventLogAndEntryPatternTests : IClassFixture<EventLogServiceFixture>
    {
        private readonly EventLogServiceFixture fixture;

        public LiveEventLogAndEntryPatternTests(EventLogServiceFixture fixture)
        {
            this.fixture = fixture;
        }

        /// <summary>
        /// The real-time event-log document of an application log of "localhost" (a log of a template of the host) shows an
        /// entry written after it opened, with its level, source and event id, and not one of a level it hides (information).
        /// </summary>
        [Fact]
        public async Task RealTimeEventLog_ShowsTheNewEntriesOfTheLevelsItShows()
        {
            var vm = await fixture.SignIn();
            var id = Guid.NewGuid().ToString("N").Substring(0, 8);
            string log = "SmsLive" + id, source = "SmsLiveSource" + id;
            TemplateModel template = null;
            HostModel host = null;
            var hostCreated = false;
            RealTimeEventLogDocViewModel doc = null;
            try
            {
                EventLog.CreateEventSource(source, log);
                var logs = new EventLogConsolidationModel();
                logs.ItemModels.Add(new EventLogConsolidationItemModel(log) { IsApplicationLog = true });
                template = (TemplateModel)await vm.InvokeAsync(TemplatesViewModel.OBJECT_ID, "Create", new TemplateModel(TemplateTypes.LogConsolidation) { Name = log, TypeModel = new LogConsolidationModel { LogType = LogTypes.EventLog, TypeModel = logs } });
                host = ((HostModel[])await vm.InvokeAsync(HostsViewModel.OBJECT_ID, "Read")).FirstOrDefault(h => h.Name == "localhost");
                if (hostCreated = host == null)
                    host = (HostModel)await vm.InvokeAsync(HostsViewModel.OBJECT_ID, "Create", new HostModel("localhost"));
                Assert.True((bool)await vm.InvokeAsync(HostsViewModel.OBJECT_ID, "AssignTemplateToHost", host.Id, template.Id));

                doc = new RealTimeEventLogDocViewModel("localhost", log) { ShowInfo = false };
                vm.ViewDetail(doc, true);
                await doc.StartAsync();
                EventLog.WriteEntry(source, "hidden " + id, EventLogEntryType.Information, 7105);
                EventLog.WriteEntry(source, "live " + id, EventLogEntryType.Error, 7104);

                var rows = await SyslogSnmpTests.Poll(() => Task.FromResult(doc.ItemVMs.ToList()), r => r.Count > 0, "the new entry in the real-time event-log document", 30);
                var message = doc.DataTable.Columns.FindIndex(c => c.Key == "MESSAGE");
                var row = Assert.Single(rows).DisplayValues;
                Assert.Equal("live " + id, row[message].Trim());
                Assert.Equal(EvriVio.EventLogEntryType.Error.ToString(), row[doc.DataTable.Columns.FindIndex(c => c.Key == "LEVEL")]);
                Assert.Equal(source, row[doc.DataTable.Columns.FindIndex(c => c.Key == "SOURCE")]);
                Assert.Equal("7104", row[doc.DataTable.Columns.FindIndex(c => c.Key == "EVENT")]);
            }
            finally
            {
                if (doc != null)
                    await doc.CloseAsync();
                if (template != null)
                    await vm.InvokeAsync(TemplatesViewModel.OBJECT_ID, "Delete", template.Id);
                if (hostCreated)
                    await vm.InvokeAsync(HostsViewModel.OBJECT_ID, "Delete", host.Id);
                await vm.CloseAsync();
            }
        }

        /// <summary>
        /// The entry-pattern test of a text log (the entry pattern window's Test): the service's progress comes back line by
        /// line — the file the mask found, each entry as the pattern splits the lines (an entry starts at a line that begins
        /// with the delimiter) and the count; an empty file ends with the service's warning; a mask that finds no file gives the
        /// service's error.
        /// </summary>
        [Fact]
        public async Task EntryPatternTest_ReportsTheEntriesTheServiceReadsAndItsError()
        {
            var vm = await fixture.SignIn();
            var dir = Path.Combine(Path.GetTempPath(), "entry-pattern-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            HostModel host = null;
            var hostCreated = false;
            try
            {
                Directory.CreateDirectory(dir);
                var file = Path.Combine(dir, "app.log");
                File.WriteAllLines(file, new[] { "ENTRY one", "  detail of one", "ENTRY two", "  detail of two", "  more of two" });
                host = ((HostModel[])await vm.InvokeAsync(HostsViewModel.OBJECT_ID, "Read")).FirstOrDefault(h => h.Name == "localhost");
                if (hostCreated = host == null)
                    host = (HostModel)await vm.InvokeAsync(HostsViewModel.OBJECT_ID, "Create", new HostModel("localhost"));
                var pattern = new EntryPatternModel { DelimitLines = true, DelimiterType = DelimiterTypes.Header, Delimiter = "ENTRY" };

                var progress = new ConcurrentQueue<Tuple<Level, string>>();
                await vm.Test(host, file, false, pattern, (command, level, message, percent) => progress.Enqueue(Tuple.Create(level, message)));
                var lines = progress.ToList();
                Assert.Contains(lines, l => l.Item2.StartsWith(Resources.MASK_RESULTS) && l.Item2.Contains(file));
                Assert.Equal(new[] { "ENTRY one|  detail of one", "ENTRY two|  detail of two|  more of two" },
                    lines.Where(l => l.Item1 == Level.Info).Select(l => string.Join("|", l.Item2.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))).ToArray());
                Assert.Equal(Tuple.Create(Level.Success, Resources.TEXT_LOG_READ.AppendKvp(Resources.COUNT, 2)), lines.Last());

                // An error met while reading the file is the test's last progress line, not an exception.
                var empty = Path.Combine(dir, "empty.log");
                File.WriteAllText(empty, "");
                progress = new ConcurrentQueue<Tuple<Level, string>>();
                await vm.Test(host, empty, false, pattern, (command, level, message, percent) => progress.Enqueue(Tuple.Create(level, message)));
                Assert.Equal(Tuple.Create(Level.Warning, Resources.TEXT_LOG_ERROR_EMPTY_FILE), progress.Last());

                var error = await Assert.ThrowsAnyAsync<Exception>(() => vm.Test(host, Path.Combine(dir, "*.none"), false, pattern, (command, level, message, percent) => { }));
                Assert.Contains(Resources.MASK_TEST_ERROR_NONE, error.Message);
            }
            finally
            {
                if (hostCreated)
                    await vm.InvokeAsync(HostsViewModel.OBJECT_ID, "Delete", host.Id);
                await vm.CloseAsync();
                Directory.Delete(dir, true);
            }
        }
    }
}
