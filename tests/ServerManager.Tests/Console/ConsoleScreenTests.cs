using System;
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
    /// <summary>Starts the service once for the console screen tests and signs a user of its own in to it.</summary>
    public class StartedServiceFixture : IDisposable
    {
        public readonly string User = "screens" + Guid.NewGuid().ToString("N").Substring(0, 8);
        public readonly string Password = Guid.NewGuid().ToString("N");
        private readonly string lockFile = Path.Combine(Path.GetTempPath(), $"sms-test-{Guid.NewGuid():N}.lock");
        private readonly Process process;

        public StartedServiceFixture() : this(null) { }

        /// <summary>The service started with these environment variables set.</summary>
        protected StartedServiceFixture(IDictionary<string, string> environment)
        {
            WinAuthUserStore.SetUser(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "EvriVio", "Server Manager 2022", "Users.xml"), User, null, Password, "Administrators");
            process = Service.ServiceStartTests.Start(lockFile, new StringBuilder(), environment);
        }

        /// <summary>The console's view model, signed in to the started service as the fixture's user.</summary>
        public async Task<MainViewModel> SignIn()
        {
            var vm = MainViewModel.CreateInstance(new string[0], new Logger());
            await vm.Connect(new IpcServerModel { Name = "local", Host = "127.0.0.1", Port = 21843, User = User, Pswd = Password });
            return vm;
        }

        public virtual void Dispose() => Service.ServiceStartTests.Stop(process, lockFile);
    }

    /// <summary>
    /// The console's screens, read from the command that opens them to the service object they call and back, against
    /// the started service: the history tool, the text-log viewer and the dashboard's host inventory.
    /// </summary>
    [Collection("Service")]
    public class ConsoleScreenTests : IClassFixture<StartedServiceFixture>
    {
        private readonly StartedServiceFixture fixture;

        public ConsoleScreenTests(StartedServiceFixture fixture)
        {
            this.fixture = fixture;
        }

        private static IEnumerable<TreeNodeViewModel> Nodes(TreeNodeViewModel node) => new[] { node }.Concat(node.Children.SelectMany(Nodes));

        /// <summary>Selecting a report in the explorer shows its history, a page read through the reports object; other nodes have none.</summary>
        [Fact]
        public async Task HistoryTool_ShowsTheSelectedReportsHistoryFromTheService()
        {
            var vm = await fixture.SignIn();
            string name = "History test " + Guid.NewGuid().ToString("N").Substring(0, 8);
            ReportModel created = null;
            try
            {
                created = (ReportModel)await vm.InvokeAsync(ReportsViewModel.OBJECT_ID, "Create", new ReportModel(ReportTypes.HostInventory) { Name = name });
                await vm.LoadExplorerAsync();
                var history = vm.ToolViewModels.OfType<HistoryToolItemViewModel>().Single();

                vm.HostVMs.IsSelected = true;
                Assert.Null(history.HistoryVM);

                Nodes(vm.ReportVMs).OfType<ReportViewModel>().Single(r => r.Name == name).IsSelected = true;
                Assert.Equal(new[] { created.Id }, history.HistoryVM.KeyIds);
                var completed = false;
                history.HistoryVM.OnComplete = () => completed = true;
                await history.HistoryVM.LoadAsync();
                Assert.True(completed);
                Assert.NotEmpty(history.HistoryVM.DataTable.Columns);
                Assert.Equal(history.HistoryVM.DataTable.Rows.Count, history.HistoryVM.ItemVMs.Count);
            }
            finally
            {
                if (created != null)
                    await vm.InvokeAsync(ReportsViewModel.OBJECT_ID, "Delete", created.Id);
                await vm.CloseAsync();
            }
        }

        /// <summary>
        /// File, Watch Text Log: the service's file system object reads the log and sends its entries, one per line, which
        /// the viewer shows; a log that is not there gives the service's error instead of rows.
        /// </summary>
        [Fact]
        public async Task TextLogViewer_ShowsTheLinesOfTheLogTheServiceReads()
        {
            var vm = await fixture.SignIn();
            var log = Path.Combine(Path.GetTempPath(), $"screens-{Guid.NewGuid():N}.log");
            try
            {
                File.WriteAllLines(log, new[] { "first entry", "second entry", "third entry" });
                vm.WatchTextLog(new FileInfo(log), new EntryPatternModel(), false);
                var doc = vm.DocumentVMs.OfType<RealTimeTextLogDocViewModel>().Single();
                await doc.StartAsync();
                await SyslogSnmpTests.Poll(() => Task.FromResult(doc), d => d.ItemVMs.Count == 3, "the three lines (error: " + doc.Error + ")", 20);
                Assert.Equal(new[] { "first entry", "second entry", "third entry" }, doc.ItemVMs.Select(r => r.DisplayValues[1]));
                Assert.Equal(3, doc.TotalEntryCount);
                await doc.CloseAsync();

                var missing = new RealTimeTextLogDocViewModel(Environment.MachineName, log + ".missing", new EntryPatternModel(), false);
                await missing.StartAsync();
                await SyslogSnmpTests.Poll(() => Task.FromResult(missing.Error), e => e != null, "an error for a log that is not there", 20);
                Assert.Empty(missing.ItemVMs);
                await missing.CloseAsync();
            }
            finally
            {
                File.Delete(log);
                await vm.CloseAsync();
            }
        }

        /// <summary>
        /// A watched text log's document told again that its view has loaded when its pane reloads has the service read the
        /// log once still: a line added comes as one page. Closing the document (the dock site disposes it) stops that
        /// reading, so a document opened on the log again gets one page too.
        /// </summary>
        [Fact]
        public async Task TextLogViewer_LoadedAgainAndClosed_ReadsTheLogOnce()
        {
            var vm = await fixture.SignIn();
            var log = Path.Combine(Path.GetTempPath(), $"screens-{Guid.NewGuid():N}.log");
            // The pages the document gets, once the first ones are in, for a line added to the log (the service looks at it
            // every second).
            async Task<int> PagesOfALineAdded(RealTimeTextLogDocViewModel doc, string line)
            {
                await Task.Delay(2000);
                var pages = 0;
                doc.PropertyChanged += (s, e) => { if (e.PropertyName == nameof(doc.Error)) pages++; };
                File.AppendAllLines(log, new[] { line });
                await Task.Delay(3000);
                return pages;
            }
            try
            {
                File.WriteAllLines(log, new[] { "first entry" });
                var doc = new RealTimeTextLogDocViewModel(Environment.MachineName, log, new EntryPatternModel(), true);
                doc.InitializationComplete();
                await SyslogSnmpTests.Poll(() => Task.FromResult(doc.ItemVMs.Count), n => n == 1, "the first line (error: " + doc.Error + ")", 20);
                doc.InitializationComplete();
                Assert.Equal(1, await PagesOfALineAdded(doc, "second entry"));
                Assert.IsAssignableFrom<IDisposable>(doc).Dispose();
                await Task.Delay(1000);

                var again = new RealTimeTextLogDocViewModel(Environment.MachineName, log, new EntryPatternModel(), true);
                await again.StartAsync();
                await SyslogSnmpTests.Poll(() => Task.FromResult(again.ItemVMs.Count), n => n == 2, "the two lines (error: " + again.Error + ")", 20);
                Assert.Equal(1, await PagesOfALineAdded(again, "third entry"));
                await again.CloseAsync();
            }
            finally
            {
                File.Delete(log);
                await vm.CloseAsync();
            }
        }

        /// <summary>
        /// The dashboard's host inventory lists the service's hosts with the columns its report turns on; hiding the results
        /// without an error leaves out a host that has none.
        /// </summary>
        [Fact]
        public async Task DashboardHostInventory_ListsTheServicesHosts()
        {
            var vm = await fixture.SignIn();
            // A host of this machine, whose inventory the service takes without an error.
            string name = System.Net.Dns.GetHostName() + ".inventory-" + Guid.NewGuid().ToString("N").Substring(0, 8);
            HostModel created = null;
            try
            {
                created = (HostModel)await vm.InvokeAsync(HostsViewModel.OBJECT_ID, "Create", new HostModel(name));
                // The service inventories the new host in the background; the tab is read once it has.
                HostInventoryModel inventory = null;
                var until = DateTime.Now.AddSeconds(30);
                while (inventory?.LastInventory == null)
                {
                    Assert.True(DateTime.Now < until, "The service took no inventory of the host");
                    await Task.Delay(250);
                    inventory = (HostInventoryModel)await vm.InvokeAsync(HostsViewModel.OBJECT_ID, "GetInventory", created.Id);
                }
                Assert.True(string.IsNullOrEmpty(inventory.LastError), inventory.LastError);
                var tab = ((DashboardDocViewModel)vm.DashboardVM).TabVMs.OfType<DashboardHostInventoryTabViewModel>().Single();
                await tab.RefreshAsync();
                Assert.Equal(Resources.HOST, tab.DataTable.Columns[0].ColumnName);
                Assert.Contains(tab.ItemVMs, r => r.DisplayValues[0] == name);
                Assert.DoesNotContain(tab.DataTable.Columns, c => c.ColumnName == Resources.MAC_ADDRESS);

                tab.OptionsVM.HideInfoResults = true;
                Assert.True(tab.OptionsVM.IsDirty);
                await tab.RefreshAsync();
                Assert.DoesNotContain(tab.ItemVMs, r => r.DisplayValues[0] == name);
            }
            finally
            {
                if (created != null)
                    await vm.InvokeAsync(HostsViewModel.OBJECT_ID, "Delete", created.Id);
                await vm.CloseAsync();
            }
        }

        /// <summary>
        /// The key values window: a key added and given a value is created in the service, a changed value updated and a
        /// removed key deleted, as the key values object reads them back; two keys of one name are refused.
        /// </summary>
        [Fact]
        public async Task KeyValuesWindow_SavesAddedChangedAndRemovedKeysInTheService()
        {
            var vm = await fixture.SignIn();
            uint id = 0;
            try
            {
                var window = new SelectKeyValueViewModel();
                window.AddCommand.Execute(null);
                var added = window.SelectedItem;
                added.Value = "first";
                await window.SaveAsync();
                id = added.Model.Id;
                Assert.NotEqual(0u, id);
                Assert.Equal("first", ((KeyValueModel[])await vm.InvokeAsync(KeyValuesViewModel.OBJECT_ID, "Read")).Single(k => k.Id == id).Value);

                window = new SelectKeyValueViewModel();
                var edited = window.ItemVMs.Single(i => i.Model.Id == id);
                edited.Value = "second";
                window.AddItem(new KeyValueViewModel(window, new KeyValueModel { Name = edited.Name.ToLowerInvariant(), Value = "clash" }));
                Assert.False(window.Validate());
                await Assert.ThrowsAsync<ArgumentException>(() => window.SaveAsync());
                window.RemoveItem(window.SelectedItem);
                await window.SaveAsync();
                Assert.Equal("second", ((KeyValueModel[])await vm.InvokeAsync(KeyValuesViewModel.OBJECT_ID, "Read")).Single(k => k.Id == id).Value);

                window = new SelectKeyValueViewModel();
                window.RemoveItem(window.ItemVMs.Single(i => i.Model.Id == id));
                await window.SaveAsync();
                Assert.DoesNotContain((KeyValueModel[])await vm.InvokeAsync(KeyValuesViewModel.OBJECT_ID, "Read"), k => k.Id == id);
                id = 0;
            }
            finally
            {
                if (id != 0)
                    await vm.InvokeAsync(KeyValuesViewModel.OBJECT_ID, "Delete", id);
                await vm.CloseAsync();
            }
        }

        /// <summary>
        /// Load CSV columns: the first file the mask finds on the host is read through the file system object; its header
        /// names the columns (a quoted name may hold a comma; a database column loses its spaces) and the lines after it are
        /// the rows.
        /// </summary>
        [Fact]
        public async Task LoadCsvColumns_ReadsTheHeaderOfTheFileTheMaskFinds()
        {
            var vm = await fixture.SignIn();
            var dir = Path.Combine(Path.GetTempPath(), $"screens-{Guid.NewGuid():N}");
            HostModel created = null;
            try
            {
                Directory.CreateDirectory(dir);
                File.WriteAllLines(Path.Combine(dir, "access.csv"), new[] { "Time,\"User name, full\",Level", "10:00,\"Doe, Jane\",Info" });
                created = (HostModel)await vm.InvokeAsync(HostsViewModel.OBJECT_ID, "Create", new HostModel("127.0.0.1"));
                await vm.LoadExplorerAsync();
                var select = new SelectHostViewModel();
                select.ObjectVMs.Single(h => h.Id == created.Id).IsChecked = true;

                var csv = new LoadCSVColumnsWindowViewModel(select, Path.Combine(dir, "*.csv"), false, LogTypes.TextLog, true);
                var completed = false;
                csv.OnComplete = () => completed = true;
                await csv.LoadAsync();
                await SyslogSnmpTests.Poll(() => Task.FromResult(completed), c => c, "the columns to be shown", 20);
                Assert.Equal(new[] { "Time", "User name, full", "Level" }, csv.Columns.Select(c => c.Name));
                Assert.Equal("Username,full", csv.Columns[1].Key);
                Assert.Equal(new[] { "10:00", "Doe, Jane", "Info" }, Assert.Single(csv.ItemVMs).DisplayValues);
            }
            finally
            {
                Directory.Delete(dir, true);
                if (created != null)
                    await vm.InvokeAsync(HostsViewModel.OBJECT_ID, "Delete", created.Id);
                await vm.CloseAsync();
            }
        }
    }
}
