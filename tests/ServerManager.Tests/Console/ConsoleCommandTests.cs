using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ServerManager.Tests.Service;
using ServerManagerLibrary;
using XPlatformShared;
using Xunit;

namespace ServerManager.Tests.Console
{
    /// <summary>
    /// Console commands of issue 16 against the started service: a host inventory report's Run, the running reports
    /// document (opened at start-up) and the merge document of a log node (Ctrl+M in the explorer).
    /// </summary>
    [Collection("Service")]
    public class ConsoleCommandTests : IClassFixture<StartedServiceFixture>
    {
        private readonly StartedServiceFixture fixture;

        public ConsoleCommandTests(StartedServiceFixture fixture)
        {
            this.fixture = fixture;
        }

        private static string Unique(string prefix) => prefix + Guid.NewGuid().ToString("N").Substring(0, 8);

        /// <summary>
        /// A host inventory report's Run opens its document on the hosts the run gave (the report's host), not on every
        /// host of the service as the dashboard's tab reads them.
        /// </summary>
        [Fact]
        public async Task RunHostInventoryReport_ShowsTheReportsHostsInItsDocument()
        {
            var vm = await fixture.SignIn();
            HostModel host = null, other = null;
            ReportModel report = null;
            try
            {
                host = (HostModel)await vm.InvokeAsync(HostsViewModel.OBJECT_ID, "Create", new HostModel(Unique("inventory-")));
                other = (HostModel)await vm.InvokeAsync(HostsViewModel.OBJECT_ID, "Create", new HostModel(Unique("inventory-")));
                report = (ReportModel)await vm.InvokeAsync(ReportsViewModel.OBJECT_ID, "Create", new ReportModel(ReportTypes.HostInventory) { Name = Unique("Inventory screen "), TypeModel = new HostInventoryReportModel() });
                await vm.InvokeAsync(HostsViewModel.OBJECT_ID, "AssignReportToHost", host.Id, report.Id);
                await vm.LoadExplorerAsync();

                await vm.ReportVMs.Children.OfType<ReportViewModel>().Single(r => r.Id == report.Id).MenuItemVMs.Single(m => m.Header == Resources.RUN).Execute();
                var doc = vm.DocumentVMs.OfType<HostInventoryReportContentViewModel>().Single();
                Assert.Equal(report.Name, doc.ToString());
                await doc.RefreshAsync();
                var column = doc.DataTable.Columns.FindIndex(c => c.ColumnName == Resources.HOST);
                Assert.Equal(new[] { host.Name }, doc.ItemVMs.Select(r => r.DisplayValues[column]));
            }
            finally
            {
                if (report != null)
                    await vm.InvokeAsync(ReportsViewModel.OBJECT_ID, "Delete", report.Id);
                foreach (var h in new[] { host, other }.Where(h => h != null))
                    await vm.InvokeAsync(HostsViewModel.OBJECT_ID, "Delete", h.Id);
                await vm.CloseAsync();
            }
        }

        /// <summary>
        /// The running reports document (opened once) shows a report the service runs, with its running status. (That it
        /// goes when the run ends is not checked: the service sends each state change from a task of its own.)
        /// </summary>
        [Fact]
        public async Task OpenReports_ShowsAReportWhileTheServiceRunsIt()
        {
            var vm = await fixture.SignIn();
            HostModel host = null;
            ReportModel report = null;
            try
            {
                host = (HostModel)await vm.InvokeAsync(HostsViewModel.OBJECT_ID, "Create", new HostModel(Unique("running-")));
                report = (ReportModel)await vm.InvokeAsync(ReportsViewModel.OBJECT_ID, "Create", new ReportModel(ReportTypes.HostInventory) { Name = Unique("Running screen "), TypeModel = new HostInventoryReportModel() });
                await vm.InvokeAsync(HostsViewModel.OBJECT_ID, "AssignReportToHost", host.Id, report.Id);
                await vm.LoadExplorerAsync();

                vm.OpenReports();
                vm.OpenReports();
                var running = Assert.Single(vm.DocumentVMs.OfType<RunningReportsDocViewModel>());
                var started = new ConcurrentQueue<BaseExecutableStatusTabViewModel>();
                running.ItemVMs.CollectionChanged += (o, e) => { foreach (var item in e.NewItems?.Cast<BaseExecutableStatusTabViewModel>() ?? new BaseExecutableStatusTabViewModel[0]) started.Enqueue(item); };
                await running.StartAsync();
                await vm.InvokeAsync(ReportsViewModel.OBJECT_ID, "Execute", new[] { report.Id });
                var run = await SyslogSnmpTests.Poll(() => Task.FromResult(started.FirstOrDefault(i => i.ExecutableVM.Id == report.Id)), i => i != null, "the report among the running ones", 20);
                Assert.Equal(report.Name, run.ExecutableVM.Name);
                Assert.True(run.StatusModel.IsRunning);
                running.Dispose();
            }
            finally
            {
                if (report != null)
                    await vm.InvokeAsync(ReportsViewModel.OBJECT_ID, "Delete", report.Id);
                if (host != null)
                    await vm.InvokeAsync(HostsViewModel.OBJECT_ID, "Delete", host.Id);
                await vm.CloseAsync();
            }
        }

        /// <summary>
        /// Ctrl+M on an event log's node under the primary data provider opens the merge document (once) with event-log
        /// viewer options; its OK closes it and opens the log's table document with those options (a page of one entry)
        /// without asking the console for others. A node that holds no log has nothing to merge.
        /// </summary>
        [Fact]
        public async Task MergeDoc_OfALogNode_OpensTheLogWithTheOptionsChosen()
        {
            var vm = await fixture.SignIn();
            string hostName = Unique("merge-"), source = Unique("source-");
            var primary = new SqliteDataProviderModel { Path = Path.Combine(CBPath.CommonApplicationDataPath, "Log Databases", "seltania.db") };
            var asked = 0;
            Commands.GetEventLogViewerOptionsViewModel = sender => { asked++; return null; };
            try
            {
                foreach (var id in new[] { 7036u, 7040u })
                {
                    var entry = new CBEventLogEntry { Host = hostName, EventIdentifier = id, Level = EvriVio.EventLogEntryType.Information, Source = source, InsertionStrings = new string[0] };
                    entry.SetDateTime(DateTime.Now.AddMinutes(-1));
                    using (var store = new ServerManagerService.SqliteEventLogDatabase(hostName, "System", primary, new Logger(), CancellationToken.None))
                        await store.AppendAsync(new List<CBEventLogEntry> { entry });
                }
                await vm.LoadExplorerAsync();
                var provider = vm.DataProviderVMs.Children.OfType<DataProviderViewModel>().Single(p => p.Model.TypeModel.Role == DataProviderRoleTypes.Primary);
                await provider.LoadLogsAsync();
                var node = provider.Children.OfType<LogRepositoryLogViewModel>().Single(n => n.Model.LogType == LogTypes.EventLog && string.Equals(n.Model.Host, hostName, StringComparison.OrdinalIgnoreCase) && n.Model.Log == "System");

                vm.ViewMergeDoc(node);
                vm.ViewMergeDoc(node);
                var merge = Assert.Single(vm.DocumentVMs.OfType<MergeDocViewModel>());
                var options = Assert.IsType<EventLogViewerOptionsViewModel>(merge.OptionsVM);
                options.PageSize = 1;
                merge.OK(null);

                Assert.Empty(vm.DocumentVMs.OfType<MergeDocViewModel>());
                var doc = Assert.IsType<EventLogTableDocViewModel>(Assert.Single(vm.DocumentVMs, d => d.Node == node));
                Assert.Same(options, doc.OptionsVM);
                Assert.Equal(0, asked);
                await doc.RefreshAsync();
                Assert.Null(doc.Error);
                Assert.Equal(2, doc.TotalEntryCount);
                Assert.Single(doc.ItemVMs);

                Assert.Throws<NotSupportedException>(() => vm.ViewMergeDoc(provider));
            }
            finally
            {
                Commands.GetEventLogViewerOptionsViewModel = null;
                using (var store = new ServerManagerService.SqliteEventLogDatabase(hostName, "System", primary, new Logger(), CancellationToken.None))
                    store.Delete();
                await vm.CloseAsync();
            }
        }
    }
}
