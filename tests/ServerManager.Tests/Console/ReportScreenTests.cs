/*
 * Runs reports from the console's explorer against the shared started service and checks the
 * documents that open. Each test stores a host and a report through InvokeAsync, plus a monitor
 * template or log entries where needed. It then assigns the report to the host, reloads the
 * explorer, and executes the report node's Run menu item. The report document that opens is
 * finished with InitializationComplete, and its tabs, columns and rows are checked. Created
 * objects, the temp folder and the log stores are removed in the finally blocks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ServerManagerLibrary;
using XPlatformShared;
using XPlatformShared.Data;
using Xunit;

namespace ServerManager.Tests.Console
{
    /// <summary>
    /// The console's report screens, from the explorer's command to the reports object of the started service and back
    /// into the report document's view model.
    /// </summary>
    [Collection("Service")]
    public class ReportScreenTests : IClassFixture<StartedServiceFixture>
    {
        /// <summary>
        /// Shared across the class by xUnit; each test signs in for its own view model and closes
        /// it.
        /// </summary>
        private readonly StartedServiceFixture fixture;

        public ReportScreenTests(StartedServiceFixture fixture)
        {
            this.fixture = fixture;
        }

        /// <summary>
        /// Builds a duplicate-files report over one folder, searched recursively and matched by
        /// content hash. Files with the same name but different contents therefore do not count.
        /// Its columns are keyed FILENAME, DIRECTORY and SIZE, the last typed as a file system
        /// size. Both callers pass false for ignoreMissing, and the run over a missing folder is
        /// expected to fail.
        /// </summary>
        private static ReportModel DuplicateFilesReport(string folder, bool ignoreMissing)
        {
            var typeModel = new DuplicateFilesReportModel { MatchContentsHash = true, IgnoreFileSystemNotFoundErrors = ignoreMissing };
            typeModel.ItemModels.Add(new DirectoryItemModel(folder) { Recurse = true });
            foreach (var key in new[] { "FILENAME", "DIRECTORY" })
                typeModel.ColumnsModel.Columns.Add(new ColumnModel(key, DataTableDataTypes.Text, true) { Name = key });
            typeModel.ColumnsModel.Columns.Add(new ColumnModel("SIZE", DataTableDataTypes.FileSystemSize, true) { Name = "SIZE" });
            // Each call gets a fresh unique name, so two reports built here never collide.
            return new ReportModel(ReportTypes.DuplicateFiles) { Name = "Report screen " + Guid.NewGuid().ToString("N").Substring(0, 8), TypeModel = typeModel };
        }

        /// <summary>
        /// A report's Run command in the explorer runs it in the service and opens a report document whose tab shows the
        /// table the report produced (only the duplicates); a run that ends in error gives the service's error and opens
        /// no document.
        /// </summary>
        [Fact]
        public async Task RunReport_ShowsTheTableTheServiceProducedInTheReportDocument()
        {
            var vm = await fixture.SignIn();
            // A fresh folder under the temp path for each run, deleted recursively in the finally
            // block.
            var folder = Path.Combine(Path.GetTempPath(), $"screens-{Guid.NewGuid():N}");
            HostModel host = null;
            ReportModel duplicates = null, missing = null;
            try
            {
                Directory.CreateDirectory(Path.Combine(folder, "a"));
                Directory.CreateDirectory(Path.Combine(folder, "b"));
                // The twin.txt pair shares contents across a and b while the lookalike.txt pair
                // differs, so with content hashing only the twins are duplicates.
                File.WriteAllText(Path.Combine(folder, "a", "twin.txt"), "same contents");
                File.WriteAllText(Path.Combine(folder, "b", "twin.txt"), "same contents");
                File.WriteAllText(Path.Combine(folder, "a", "lookalike.txt"), "contents one");
                File.WriteAllText(Path.Combine(folder, "b", "lookalike.txt"), "contents two");
                host = (HostModel)await vm.InvokeAsync(HostsViewModel.OBJECT_ID, "Create", new HostModel("screens-" + Guid.NewGuid().ToString("N").Substring(0, 8)));
                duplicates = (ReportModel)await vm.InvokeAsync(ReportsViewModel.OBJECT_ID, "Create", DuplicateFilesReport(folder, false));
                // This report points at a folder never created, so its run ends in error.
                missing = (ReportModel)await vm.InvokeAsync(ReportsViewModel.OBJECT_ID, "Create", DuplicateFilesReport(folder + "-missing", false));
                // Both reports are assigned to the host, then the explorer is reloaded so their
                // nodes can be found.
                foreach (var report in new[] { duplicates, missing })
                    await vm.InvokeAsync(HostsViewModel.OBJECT_ID, "AssignReportToHost", host.Id, report.Id);
                await vm.LoadExplorerAsync();
                var reports = vm.ReportVMs.Children.OfType<ReportViewModel>().ToList();

                // Executes the Run item found by its resource header; the document it opens must
                // be the only table report document.
                await reports.Single(r => r.Id == duplicates.Id).MenuItemVMs.Single(m => m.Header == Resources.RUN).Execute();
                var doc = vm.DocumentVMs.OfType<TableReportContentViewModel>().Single();
                Assert.Equal(duplicates.Name, doc.ToString());
                var completed = false;
                // OnComplete is set before InitializationComplete, and completed is true right
                // after, so the callback runs within that call.
                doc.OnComplete = () => completed = true;
                doc.InitializationComplete();
                Assert.True(completed);
                Assert.Same(doc.TabVMs[0], doc.SelectedTabVM);
                Assert.Contains(doc.DataTable.Columns, c => c.ColumnName == "FILENAME");
                // Flattens every row's display values: the twins give two twin.txt values, one per
                // directory, and no lookalike appears.
                var names = doc.ItemVMs.SelectMany(r => r.DisplayValues).ToList();
                Assert.Equal(2, names.Count(v => v == "twin.txt"));
                Assert.DoesNotContain("lookalike.txt", names);

                // The failing run throws with a non-empty message, and the count of table report
                // documents stays at one, the first run's, so no document opened for it.
                var error = await Assert.ThrowsAnyAsync<Exception>(() => reports.Single(r => r.Id == missing.Id).MenuItemVMs.Single(m => m.Header == Resources.RUN).Execute());
                Assert.False(string.IsNullOrEmpty(error.Message));
                Assert.Single(vm.DocumentVMs.OfType<TableReportContentViewModel>());
            }
            finally
            {
                // Deletes whichever reports were created, then the host.
                foreach (var report in new[] { duplicates, missing }.Where(r => r != null))
                    await vm.InvokeAsync(ReportsViewModel.OBJECT_ID, "Delete", report.Id);
                if (host != null)
                    await vm.InvokeAsync(HostsViewModel.OBJECT_ID, "Delete", host.Id);
                // Removes the test files; the missing folder was never created, so nothing else
                // needs deleting.
                Directory.Delete(folder, true);
                await vm.CloseAsync();
            }
        }

        /// <summary>
        /// A summary report's Run command: the service runs the host's monitor (a TCP port that is closed) and the report
        /// document shows one tab per host with the monitor's row, critical.
        /// </summary>
        [Fact]
        public async Task RunSummaryReport_ShowsEachHostsMonitorsInTheReportDocument()
        {
            var vm = await fixture.SignIn();
            string name = "Summary screen " + Guid.NewGuid().ToString("N").Substring(0, 8);
            HostModel host = null;
            TemplateModel template = null;
            ReportModel report = null;
            try
            {
                // The host is named by an address, which the single tab's title is checked against
                // below.
                host = (HostModel)await vm.InvokeAsync(HostsViewModel.OBJECT_ID, "Create", new HostModel("127.0.0.3"));
                // A TCP port monitor on port 31801 with a 5000 timeout; the test expects that port
                // closed, so the result is critical.
                template = (TemplateModel)await vm.InvokeAsync(TemplatesViewModel.OBJECT_ID, "Create", new TemplateModel(TemplateTypes.TCPPortMonitor) { Name = name, TypeModel = new TcpPortMonitorModel { Port = 31801, Timeout = 5000 } });
                await vm.InvokeAsync(HostsViewModel.OBJECT_ID, "AssignTemplateToHost", host.Id, template.Id);
                // Execute true with GroupBy Host: the report runs the template's monitor when run
                // and groups its rows by host.
                var typeModel = new SummaryReportModel { Execute = true, GroupBy = SummaryReportGroupByTypes.Host };
                typeModel.TemplatesModel.AddId(template.Id);
                report = (ReportModel)await vm.InvokeAsync(ReportsViewModel.OBJECT_ID, "Create", new ReportModel(ReportTypes.Summary) { Name = name, TypeModel = typeModel });
                await vm.InvokeAsync(HostsViewModel.OBJECT_ID, "AssignReportToHost", host.Id, report.Id);
                await vm.LoadExplorerAsync();

                await vm.ReportVMs.Children.OfType<ReportViewModel>().Single(r => r.Id == report.Id).MenuItemVMs.Single(m => m.Header == Resources.RUN).Execute();
                var doc = vm.DocumentVMs.OfType<SummaryReportContentViewModel>().Single();
                // InitializationComplete fills the tabs; one host gives exactly one tab, titled
                // with the host's name.
                doc.InitializationComplete();
                Assert.Equal("127.0.0.3", Assert.Single(doc.TabVMs).ToString());
                // Exactly one row carries the template's name, and one of its values is the
                // Critical state's text.
                var row = Assert.Single(doc.ItemVMs, r => r.DisplayValues.Contains(name)).DisplayValues;
                Assert.Contains(row, v => v == ResultState.Critical.ToString());
            }
            finally
            {
                if (report != null)
                    await vm.InvokeAsync(ReportsViewModel.OBJECT_ID, "Delete", report.Id);
                if (template != null)
                    await vm.InvokeAsync(TemplatesViewModel.OBJECT_ID, "Delete", template.Id);
                if (host != null)
                    await vm.InvokeAsync(HostsViewModel.OBJECT_ID, "Delete", host.Id);
                await vm.CloseAsync();
            }
        }

        /// <summary>
        /// An event-log report's Run command: the report document's table holds the entries of the host's System log in
        /// the service's log store (in the report's columns), and not those of another log.
        /// </summary>
        [Fact]
        public async Task RunEventLogReport_ShowsTheStoredEntriesInTheReportDocument()
        {
            var vm = await fixture.SignIn();
            // A unique host name and source per run, so this run's entries are told apart in the
            // shared log store.
            string hostName = "screens-" + Guid.NewGuid().ToString("N").Substring(0, 8), source = "source-" + Guid.NewGuid().ToString("N").Substring(0, 8);
            // Points at a SQLite log database under the common application data path; the same
            // model opens the stores for writing and for cleanup.
            var primary = new SqliteDataProviderModel { Path = Path.Combine(CBPath.CommonApplicationDataPath, "Log Databases", "seltania.db") };
            HostModel host = null;
            ReportModel report = null;
            try
            {
                host = (HostModel)await vm.InvokeAsync(HostsViewModel.OBJECT_ID, "Create", new HostModel(hostName));
                // Two System entries and one Application entry, each written through its own store
                // for that host and log, dated a minute in the past.
                foreach (var (log, id) in new[] { ("System", 7036u), ("System", 7040u), ("Application", 1000u) })
                {
                    var entry = new CBEventLogEntry { Host = hostName, EventIdentifier = id, Level = EvriVio.EventLogEntryType.Information, Source = source, InsertionStrings = new string[0] };
                    entry.SetDateTime(DateTime.Now.AddMinutes(-1));
                    using (var store = new ServerManagerService.SqliteEventLogDatabase(hostName, log, primary, new Logger(), CancellationToken.None))
                        await store.AppendAsync(new List<CBEventLogEntry> { entry });
                }
                var typeModel = new EventLogReportModel();
                // The report reads only the System log.
                typeModel.EventLogItemsReportModel.AddLog("System", false);
                // Columns keyed Source then EventIdentifier; that order is the table's column
                // order checked below.
                foreach (var key in new[] { "Source", "EventIdentifier" })
                    typeModel.ColumnsModel.Columns.Add(new ColumnModel(key, DataTableDataTypes.Text, true) { Name = key });
                report = (ReportModel)await vm.InvokeAsync(ReportsViewModel.OBJECT_ID, "Create", new ReportModel(ReportTypes.EventLog) { Name = "Event log screen " + hostName, TypeModel = typeModel });
                await vm.InvokeAsync(HostsViewModel.OBJECT_ID, "AssignReportToHost", host.Id, report.Id);
                await vm.LoadExplorerAsync();

                await vm.ReportVMs.Children.OfType<ReportViewModel>().Single(r => r.Id == report.Id).MenuItemVMs.Single(m => m.Header == Resources.RUN).Execute();
                var doc = vm.DocumentVMs.OfType<TableReportContentViewModel>().Single();
                doc.InitializationComplete();
                Assert.Equal(new[] { "Source", "EventIdentifier" }, doc.DataTable.Columns.Select(c => c.ColumnName));
                // Filters rows to this run's source and takes the second value, EventIdentifier,
                // sorted: 7036 and 7040 from System, with 1000 from Application absent.
                Assert.Equal(new[] { "7036", "7040" }, doc.ItemVMs.Where(r => r.DisplayValues[0] == source).Select(r => r.DisplayValues[1]).OrderBy(v => v));
            }
            finally
            {
                if (report != null)
                    await vm.InvokeAsync(ReportsViewModel.OBJECT_ID, "Delete", report.Id);
                if (host != null)
                    await vm.InvokeAsync(HostsViewModel.OBJECT_ID, "Delete", host.Id);
                // Deletes this host's entries in both logs from the log store.
                foreach (var log in new[] { "System", "Application" })
                    using (var store = new ServerManagerService.SqliteEventLogDatabase(hostName, log, primary, new Logger(), CancellationToken.None))
                        store.Delete();
                await vm.CloseAsync();
            }
        }
    }
}
