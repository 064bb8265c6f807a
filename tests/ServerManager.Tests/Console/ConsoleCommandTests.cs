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
    /// Console commands against the started service: a host inventory report's Run, the running reports
    /// document (opened at start-up), the explorer's selection and Delete, Tools > Configuration > Clear and the merge
    /// document of a log node (Ctrl+M in the explorer).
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
        /// The explorer's selection and Delete: a monitor (a host under a template) clicked again after another node is the
        /// selected node again, and deleting it removes that host's link to the template in the service; the template stays.
        /// </summary>
        [Fact]
        public async Task Explorer_MonitorSelectedAgainAndDeleted_LosesItsLinkOnly()
        {
            var vm = await fixture.SignIn();
            HostModel host = null;
            TemplateModel template = null;
            Commands.AskQuestion = question => true;
            // What TreeViewEx does when the user clicks a node.
            void Click(TreeNodeViewModel node)
            {
                if (!node.IsSelected)
                    node.IsSelected = true;
            }
            try
            {
                host = (HostModel)await vm.InvokeAsync(HostsViewModel.OBJECT_ID, "Create", new HostModel(Unique("delete-")));
                template = (TemplateModel)await vm.InvokeAsync(TemplatesViewModel.OBJECT_ID, "Create", new TemplateModel(TemplateTypes.DirectorySize) { Name = Unique("Delete screen ") });
                await vm.InvokeAsync(HostsViewModel.OBJECT_ID, "AssignTemplateToHost", host.Id, template.Id);
                await vm.LoadExplorerAsync();
                var monitor = vm.ExplorerNodes.OfType<TemplateViewModel>().Single(t => t.Id == template.Id).Children.OfType<HostViewModel>().Single();

                Click(monitor);
                Click(vm.HostVMs);
                Click(monitor);
                Assert.Same(monitor, vm.ExplorerViewModel.SelectedItem);

                await vm.DeletePrompt(vm.ExplorerViewModel.SelectedItem);
                var links = (AssignmentsModel)await vm.InvokeAsync(HostsViewModel.OBJECT_ID, "ReadHostTemplateLinks");
                Assert.DoesNotContain(template.Id, links.Links.TryGetValue(host.Id, out var ids) ? ids : new List<uint>());
                Assert.Contains((TemplateModel[])await vm.InvokeAsync(TemplatesViewModel.OBJECT_ID, "Read"), t => t.Id == template.Id);
            }
            finally
            {
                Commands.AskQuestion = value => false;
                if (template != null)
                    await vm.InvokeAsync(TemplatesViewModel.OBJECT_ID, "Delete", template.Id);
                if (host != null)
                    await vm.InvokeAsync(HostsViewModel.OBJECT_ID, "Delete", host.Id);
                await vm.CloseAsync();
            }
        }

        /// <summary>
        /// Tools > Configuration > Clear calls Clear on the service object of every root of the explorer: each has one, and
        /// the monitor hierarchy's deletes the monitors assigned to its groups. (The whole Clear is not run here: it would
        /// empty the service's configuration, which the other tests share.)
        /// </summary>
        [Fact]
        public async Task ClearConfiguration_EveryRootsObjectClears()
        {
            var vm = await fixture.SignIn();
            var (client, roap, _) = ServiceStartTests.SignIn(fixture.User, fixture.Password);
            HostModel host = null;
            TemplateModel template = null;
            var group = new GroupModel(ExplorerObjectTypes.MonitorHierarchyGroup, Unique("Clear screen "));
            try
            {
                var definitions = roap.GetInterfaceDefinitions();
                Assert.All(vm.ExplorerViewModel.Children.Cast<IObjectViewModels>(), root => Assert.NotNull(definitions.Single(d => d.ObjectInterface.Id == root.ObjectId).GetMethod("Clear")));

                host = (HostModel)await vm.InvokeAsync(HostsViewModel.OBJECT_ID, "Create", new HostModel(Unique("clear-")));
                template = (TemplateModel)await vm.InvokeAsync(TemplatesViewModel.OBJECT_ID, "Create", new TemplateModel(TemplateTypes.DirectorySize) { Name = Unique("Clear screen ") });
                await vm.UpdateModel(group);
                await vm.InvokeAsync(MonitorHierarchysViewModel.OBJECT_ID, "Assign", host.Id, template.Id, group.Id);
                Assert.NotEmpty((MonitorHierarchyModel[])await vm.InvokeAsync(MonitorHierarchysViewModel.OBJECT_ID, "Read"));
                await vm.InvokeAsync(MonitorHierarchysViewModel.OBJECT_ID, "Clear");
                Assert.Empty((MonitorHierarchyModel[])await vm.InvokeAsync(MonitorHierarchysViewModel.OBJECT_ID, "Read"));
            }
            finally
            {
                client.Close();
                if (group.Id != 0)
                    await vm.InvokeAsync(MainViewModel.GROUPS_OBJECT_ID, "Delete", group.Id);
                if (template != null)
                    await vm.InvokeAsync(TemplatesViewModel.OBJECT_ID, "Delete", template.Id);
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

                object reported = null;
                Commands.DisplayException = e => reported = e;
                vm.ViewMergeDoc(provider);
                Assert.IsType<NotSupportedException>(reported);
            }
            finally
            {
                Commands.DisplayException = value => { };
                Commands.GetEventLogViewerOptionsViewModel = null;
                using (var store = new ServerManagerService.SqliteEventLogDatabase(hostName, "System", primary, new Logger(), CancellationToken.None))
                    store.Delete();
                await vm.CloseAsync();
            }
        }
    }
}
