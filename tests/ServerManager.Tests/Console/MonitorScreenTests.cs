using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using ServerManager.Tests.Service;
using ServerManagerLibrary;
using XPlatformShared;
using Xunit;

namespace ServerManager.Tests.Console
{
    /// <summary>
    /// The console's monitor and real-time screens against the started service: a monitor's document filled from its
    /// history and results, and the syslog messages and service output that arrive while the console watches.
    /// </summary>
    [Collection("Service")]
    public class MonitorScreenTests : IClassFixture<StartedServiceFixture>
    {
        private const ushort SYSLOG_UDP_PORT = 31850, SYSLOG_TCP_PORT = 31851, SNMP_TRAP_PORT = 31852;
        private readonly StartedServiceFixture fixture;

        public MonitorScreenTests(StartedServiceFixture fixture)
        {
            this.fixture = fixture;
        }

        private static System.Collections.Generic.IEnumerable<TreeNodeViewModel> Nodes(TreeNodeViewModel node) => new[] { node }.Concat(node.Children.SelectMany(Nodes));

        /// <summary>
        /// A monitor's document (its node opened from the explorer) reads the monitor's history once it has run: the CPU
        /// chart has a point per run with the load and the template's thresholds, and its real-time chart and status get the
        /// next run as the service sends it; a directory size chart has a line per directory; the disk space history groups
        /// the runs by disk with this machine's root disk; the running monitors document shows a monitor while it runs; and
        /// the file integrity detail lists the files checked, hiding the unchanged and the changed ones when asked.
        /// </summary>
        [Fact]
        public async Task MonitorDocument_ShowsTheHistoryAndResultsOfTheMonitor()
        {
            var vm = await fixture.SignIn();
            var tag = Guid.NewGuid().ToString("N").Substring(0, 8);
            var dir = Path.Combine(Path.GetTempPath(), "screens-" + tag);
            HostModel host = null;
            var created = new TemplateModel[4];
            try
            {
                Directory.CreateDirectory(dir);
                File.WriteAllText(Path.Combine(dir, "watched.txt"), "original");
                var schedules = (ScheduleModel[])await vm.InvokeAsync(SchedulesViewModel.OBJECT_ID, "Read");
                var every5Seconds = schedules.Single(m => m.Type == ScheduleTypes.Fixed && m.FixedModel.FrequencyType == FrequencyTypes.EveryXSeconds && m.FixedModel.EveryXSeconds == 5);
                host = (HostModel)await vm.InvokeAsync(HostsViewModel.OBJECT_ID, "Create", new HostModel(Dns.GetHostName() + ".charts-" + tag));
                var cpuModel = new CpuMonitorModel();
                cpuModel.WarningThresholdModel.Value = 90;
                var diskModel = new DiskSpaceMonitorModel { ScanMethodType = DiskMonitorScanMethodTypes.AllInfoButExcluding };
                diskModel.ItemModels.Add(new DiskSpaceMonitorItemModel(Resources.PARENTHESIS_ALL));
                var integrityItem = new FileIntegrityMonitorItemModel(dir) { Size = true, ContentsHash = true };
                integrityItem.IncludeFiles.Add("*.txt");
                var integrityModel = new FileIntegrityMonitorModel();
                integrityModel.ItemModels.Add(integrityItem);
                var sizeModel = new DirectorySizeMonitorModel();
                sizeModel.ItemModels.Add(new DirectorySizeMonitorItemModel(dir));
                var types = new (TemplateTypes, BaseTemplateTypeModel)[] { (TemplateTypes.CpuMonitor, cpuModel), (TemplateTypes.DiskSpace, diskModel), (TemplateTypes.FileIntegrity, integrityModel), (TemplateTypes.DirectorySize, sizeModel) };
                for (var i = 0; i < types.Length; i++)
                {
                    var model = new TemplateModel(types[i].Item1) { Name = $"{types[i].Item1} {tag}", TypeModel = types[i].Item2 };
                    model.SchedulesModel.ScheduleId = every5Seconds.Id;
                    created[i] = (TemplateModel)await vm.InvokeAsync(TemplatesViewModel.OBJECT_ID, "Create", model);
                    Assert.True((bool)await vm.InvokeAsync(HostsViewModel.OBJECT_ID, "AssignTemplateToHost", host.Id, created[i].Id), "assigned " + model.Name);
                }
                // Two runs of each (the history also holds the service's notes): the charts have more than one point.
                var ranTwice = new Func<SResultModel[], bool>[]
                {
                    h => h.Count(r => r.ResultModel is CpuMonitorResultModel) >= 2,
                    h => h.SelectMany(r => r.ResultModel is DiskSpaceMonitorResultModel run ? run.Items.ToArray() : new[] { r }).Count(r => r.ResultModel is DiskSpaceMonitorItemResultModel d && d.Key == "/") >= 2,
                    h => h.Count(r => r.ResultModel.GetType() != typeof(ResultModel)) >= 2,
                    h => h.Count(r => r.ResultModel.GetType() != typeof(ResultModel)) >= 2,
                };
                for (var i = 0; i < created.Length; i++)
                    await SyslogSnmpTests.Poll(async () => (SResultModel[])await vm.InvokeAsync(GeneralTabViewModel.MONITORS_OBJECT_ID, "GetHistory", new[] { host.Id, created[i].Id }, false, true, true, true, true, 100),
                        ranTwice[i], created[i].Name + " ran twice", 40);

                // The explorer shows each monitor under its template; opening one shows its document.
                await vm.LoadExplorerAsync();
                MonitorDocViewModel Open(TemplateModel template)
                {
                    var node = Nodes(vm.TemplateVMs).OfType<TemplateViewModel>().Single(t => t.Id == template.Id).Children.OfType<HostViewModel>().Single(h => h.Id == host.Id);
                    Assert.Equal(template.Id, node.Template.Id);
                    node.ViewDetail();
                    return vm.DocumentVMs.OfType<MonitorDocViewModel>().Single(d => d.MonitorVM == node);
                }

                var cpu = Open(created[0]);
                await cpu.LoadAsync();
                var history = (SResultModel[])await vm.InvokeAsync(GeneralTabViewModel.MONITORS_OBJECT_ID, "GetHistory", cpu.KeyIds, false, true, true, true, true, MonitorDocViewModel.MAX_HISTORY);
                var chart = cpu.TabVMs.OfType<CpuMonitorHistoryTabViewModel>().Single().ChartVMs.Single();
                var loads = history.Select(r => r.ResultModel).OfType<CpuMonitorResultModel>().ToList();
                Assert.True(chart.Models.Count >= 2, "CPU points: " + chart.Models.Count + " " + string.Join(";", history.Select(h => h.ResultModel?.GetType().Name + " " + h.StartTime + " " + h.EndTime + " " + h.DisplayMessage)));
                Assert.Equal(loads.Take(chart.Models.Count).Select(r => (double)r.Value), chart.Models.Select(p => p.Model.Value));
                Assert.Equal(loads.Take(chart.Models.Count).Select(r => r.StartTime), chart.Models.Select(p => p.DateTime));
                Assert.Equal(90, chart.WarningCriteria.Value);
                Assert.True(cpu.TabVMs.OfType<MonitorDurationChartTabViewModel>().Single().ChartVMs.Single().Models.Count >= 2, "duration points");
                // The real-time chart gets the monitor's next run as the service sends it.
                var live = cpu.TabVMs.OfType<BaseRealTimeChartCollectionViewModel>().Single().ChartVMs.Single();
                var arrived = new System.Collections.Concurrent.ConcurrentQueue<VariableDataPoint>();
                live.OnNewValueReceived = arrived.Enqueue;
                await cpu.StartAsync();
                var next = (await SyslogSnmpTests.Poll(() => Task.FromResult(arrived.ToArray()), a => a.Length > 0, "the CPU monitor's next run in the real-time chart", 20)).First();
                Assert.True(next.DateTime > chart.Models.Last().DateTime);
                Assert.InRange(next.Model.Value, 0, 100);
                // So does the status tab, through the service's state changes.
                var ranAt = cpu.StatusVM.StatusModel.LastTimeExecuted;
                Assert.NotNull(ranAt);
                await SyslogSnmpTests.Poll(() => Task.FromResult(cpu.StatusVM.StatusModel), st => st.LastTimeExecuted > ranAt, "the CPU monitor's new state in the status tab", 20);
                cpu.Dispose();

                var disk = Open(created[1]);
                await disk.LoadAsync();
                var disks = disk.TabVMs.OfType<DiskSpaceMonitorHistoryTabViewModel>().Single();
                var root = disks.ItemVMs.SingleOrDefault(d => d.Title == "/");
                Assert.True(root != null, string.Join(";", disks.Groups.Keys));
                Assert.Equal((ulong)new DriveInfo("/").TotalSize, root.ItemVM.Size);
                Assert.True(disks.Groups["/"].Count >= 2, "runs of the disk: " + disks.Groups["/"].Count);
                Assert.Equal(disks.Groups["/"].Count.ToString(), root.MetaDataVMs.First().Value);

                // A chart of one line per directory: its size at each run.
                var size = Open(created[3]);
                await size.LoadAsync();
                var sizes = size.TabVMs.OfType<DirectorySizeMonitorHistoryTabViewModel>().Single().ChartVMs.First();
                var line = Assert.Single(sizes.SeriesModels);
                Assert.Contains(Path.GetFileName(dir), line.Key);
                Assert.True(line.Value.Count >= 2, "runs of the directory: " + line.Value.Count);
                Assert.All(line.Value, p => Assert.Equal(8, p.Model.Value));

                // The running monitors document shows a monitor run on demand while it runs. (That it goes when the run ends is
                // not checked: the service sends each state change from a task of its own, so the two can arrive swapped.)
                vm.OpenMonitors();
                var running = vm.DocumentVMs.OfType<RunningMonitorsDocViewModel>().Single();
                var started = new System.Collections.Concurrent.ConcurrentQueue<MonitorStatusTabViewModel>();
                running.ItemVMs.CollectionChanged += (o, e) => { foreach (var item in e.NewItems?.Cast<MonitorStatusTabViewModel>() ?? new MonitorStatusTabViewModel[0]) started.Enqueue(item); };
                await running.StartAsync();
                await vm.InvokeAsync(GeneralTabViewModel.MONITORS_OBJECT_ID, "Execute", new[] { host.Id, created[3].Id });
                var run = await SyslogSnmpTests.Poll(() => Task.FromResult(started.FirstOrDefault(i => i.MonitorVM.Template.Id == created[3].Id)), i => i != null, "the directory size monitor among the running ones", 20);
                Assert.Equal(host.Id, run.MonitorVM.Id);
                Assert.True(run.StatusModel.IsRunning);
                running.Dispose();

                var integrity = Open(created[2]);
                await integrity.LoadAsync();
                var files = integrity.TabVMs.OfType<FileIntegrityMonitorDetailTabViewModel>().Single();
                Assert.Contains(files.ItemVMs, i => i.ResultModel is FileIntegrityMonitorItemResultModel f && f.FileName.EndsWith("watched.txt"));
                files.ShowInfo = false;
                files.ShowNotice = false;
                Assert.All(files.ItemVMs, i => Assert.DoesNotContain(i.State, new[] { ResultState.OK, ResultState.Warning }));
                Assert.Equal(files.ResultModel.Items.Count(i => i.State != ResultState.OK && i.State != ResultState.Warning), files.ItemVMs.Count);
            }
            finally
            {
                foreach (var template in created.Where(t => t != null))
                    await vm.InvokeAsync(TemplatesViewModel.OBJECT_ID, "Delete", template.Id);
                if (host != null)
                    await vm.InvokeAsync(HostsViewModel.OBJECT_ID, "Delete", host.Id);
                Directory.Delete(dir, true);
                await vm.CloseAsync();
            }
        }

        /// <summary>
        /// The real-time syslog document (opened at start-up or from the View menu) shows the messages the service's syslog
        /// server receives, of the levels it is set to (information off: an informational message is left out), once each
        /// however often its view reports it has loaded, and the server output pane shows the service's log line of the
        /// subscription.
        /// </summary>
        [Fact]
        public async Task RealTimeSyslog_ShowsTheMessagesTheServiceReceivesAndTheServerOutput()
        {
            var vm = await fixture.SignIn();
            var tag = Guid.NewGuid().ToString("N").Substring(0, 8);
            var r = new Random();
            var source = IPAddress.Parse($"127.{r.Next(1, 255)}.{r.Next(1, 255)}.{r.Next(1, 255)}");
            SyslogServerModel original = null;
            RealTimeSyslogDocViewModel doc = null;
            try
            {
                original = (SyslogServerModel)await vm.InvokeAsync(RealTimeSyslogDocViewModel.OBJECT_ID, "Read");
                await vm.InvokeAsync(RealTimeSyslogDocViewModel.OBJECT_ID, "Update", new SyslogServerModel(original)
                {
                    UdpEnabled = true, UdpBindAddress = "127.0.0.1", UdpPort = SYSLOG_UDP_PORT,
                    TcpEnabled = true, TcpBindAddress = "127.0.0.1", TcpPort = SYSLOG_TCP_PORT, SaveAll = true,
                });
                vm.OpenSyslog();
                doc = vm.DocumentVMs.OfType<RealTimeSyslogDocViewModel>().Single();
                doc.ShowInfo = false;
                doc.InitializationComplete();

                var output = vm.ToolViewModels.OfType<ServerOutputViewModel>().Single();
                await SyslogSnmpTests.Poll(() => Task.FromResult(output.OutputVM.ItemVMs.ToList()), items => items.Any(i => i.Message.Contains(Resources.SYSLOG_SERVER_SUBSCRIBED)), "the subscription's line in the server output", 20);

                // The listener rebinds after Update returns: sent until the error message arrives.
                using (var udp = new UdpClient(new IPEndPoint(source, 0)))
                {
                    await SyslogSnmpTests.Poll(async () =>
                    {
                        foreach (var line in new[] { $"<14>Dec 14 02:00:00 box app: info {tag}", $"<11>Dec 14 02:00:01 box app[7]: error {tag}" })
                        {
                            var bytes = Encoding.UTF8.GetBytes(line);
                            await udp.SendAsync(bytes, bytes.Length, new IPEndPoint(IPAddress.Loopback, SYSLOG_UDP_PORT));
                        }
                        await Task.Delay(500);
                        return doc.ItemVMs.ToList();
                    }, rows => rows.Any(row => row.DisplayValues.Last().EndsWith("error " + tag)), "the error message in the real-time syslog document", 30);
                }
                var received = doc.ItemVMs.First(row => row.DisplayValues.Last().EndsWith("error " + tag)).DisplayValues;
                Assert.Equal(source.ToString(), received[3]);
                Assert.Equal(EvriVio.Priority.Error.ToString(), received[1]);
                Assert.DoesNotContain(doc.ItemVMs.ToList(), row => row.DisplayValues.Last().EndsWith("info " + tag));
                Assert.Equal(doc.ItemVMs.Count, doc.DataTable.Rows.Count);

                // The pane reloads and tells the document again that its view has loaded: it keeps its one subscription.
                doc.InitializationComplete();
                using (var udp = new UdpClient(new IPEndPoint(source, 0)))
                {
                    var bytes = Encoding.UTF8.GetBytes($"<11>Dec 14 02:00:02 box app[7]: again {tag}");
                    await udp.SendAsync(bytes, bytes.Length, new IPEndPoint(IPAddress.Loopback, SYSLOG_UDP_PORT));
                }
                await SyslogSnmpTests.Poll(() => Task.FromResult(doc.ItemVMs.ToList()), rows => rows.Any(row => row.DisplayValues.Last().EndsWith("again " + tag)), "the message after the reload", 20);
                await Task.Delay(1000);
                Assert.Single(doc.ItemVMs.ToList(), row => row.DisplayValues.Last().EndsWith("again " + tag));
            }
            finally
            {
                doc?.Dispose();
                if (original != null)
                    await vm.InvokeAsync(RealTimeSyslogDocViewModel.OBJECT_ID, "Update", original);
                var sender = ((HostModel[])await vm.InvokeAsync(HostsViewModel.OBJECT_ID, "Read")).SingleOrDefault(h => h.Name == source.ToString());
                if (sender != null)
                    await vm.InvokeAsync(HostsViewModel.OBJECT_ID, "Delete", sender.Id);
                await vm.CloseAsync();
            }
        }

        /// <summary>
        /// The real-time SNMP trap document (opened at start-up or from the View menu) shows the variables of the traps the
        /// service's trap server receives, with the sender as the host.
        /// </summary>
        [Fact]
        public async Task RealTimeSnmpTraps_ShowsTheTrapsTheServiceReceives()
        {
            var vm = await fixture.SignIn();
            var tag = Guid.NewGuid().ToString("N").Substring(0, 8);
            var r = new Random();
            var source = $"127.{r.Next(1, 255)}.{r.Next(1, 255)}.{r.Next(1, 255)}";
            SnmpTrapServerModel original = null;
            RealTimeSnmpTrapServerDocViewModel doc = null;
            try
            {
                original = (SnmpTrapServerModel)await vm.InvokeAsync(RealTimeSnmpTrapServerDocViewModel.OBJECT_ID, "Read");
                var settings = new SnmpTrapServerModel(original) { Enabled = true, BindAddress = "127.0.0.1", Port = SNMP_TRAP_PORT, SaveAll = true, IdMethodType = HostIdMethodTypes.TrapDispatcherInformation };
                settings.Communities = new System.Collections.Generic.List<string> { "public" };
                await vm.InvokeAsync(RealTimeSnmpTrapServerDocViewModel.OBJECT_ID, "Update", settings);
                vm.OpenSnmp();
                doc = vm.DocumentVMs.OfType<RealTimeSnmpTrapServerDocViewModel>().Single();
                await doc.StartAsync();

                // The server restarts after Update returns: sent until the trap arrives.
                await SyslogSnmpTests.Poll(async () =>
                {
                    SyslogSnmpTests.Run("snmptrap", $"-v 2c -c public --clientaddr={source} 127.0.0.1:{SNMP_TRAP_PORT} '' 1.3.6.1.4.1.8072.2.3.0.1 1.3.6.1.4.1.8072.2.3.2.1 s \"trap {tag}\"");
                    await Task.Delay(500);
                    return doc.ItemVMs.ToList();
                }, rows => rows.Any(row => row.DisplayValues[4] == "trap " + tag), "the trap in the real-time SNMP trap document", 30);
                var trap = doc.ItemVMs.First(row => row.DisplayValues[4] == "trap " + tag).DisplayValues;
                Assert.Equal(source, trap[1]);
                Assert.Equal("1.3.6.1.4.1.8072.2.3.2.1", trap[3]);
            }
            finally
            {
                doc?.Dispose();
                if (original != null)
                    await vm.InvokeAsync(RealTimeSnmpTrapServerDocViewModel.OBJECT_ID, "Update", original);
                var sender = ((HostModel[])await vm.InvokeAsync(HostsViewModel.OBJECT_ID, "Read")).SingleOrDefault(h => h.Name == source);
                if (sender != null)
                    await vm.InvokeAsync(HostsViewModel.OBJECT_ID, "Delete", sender.Id);
                await vm.CloseAsync();
            }
        }

        /// <summary>The dashboard's log repository tab shows the figures of the Primary data provider's store.</summary>
        [Fact]
        public async Task DashboardLogRepositorySummary_ShowsThePrimaryStore()
        {
            var vm = await fixture.SignIn();
            try
            {
                var primary = ((DataProviderModel[])await vm.InvokeAsync(DataProvidersViewModel.OBJECT_ID, "Read")).Single(p => p.TypeModel.Role == DataProviderRoleTypes.Primary);
                var tab = ((DashboardDocViewModel)vm.DashboardVM).TabVMs.OfType<DashboardLogRepositorySummaryTabViewModel>().Single();
                await tab.RefreshAsync();
                Assert.Equal(primary.Id, tab.MetaDataModel.Id);
                Assert.Equal(primary.Type.GetDescription(), tab.MetaDataModel.MetaData[Resources.TYPE]);
                Assert.True(tab.MetaDataModel.MetaData.Count > 1, string.Join(", ", tab.MetaDataModel.MetaData.Keys));
            }
            finally
            {
                await vm.CloseAsync();
            }
        }
    }
}
