/*
 * Checks the tray icon against the service started by StartedServiceFixture, in the "Service"
 * collection that the fixture's service is shared through. The test signs in and subscribes to
 * status events. It then creates a directory-size template and a host, assigns one to the other
 * and executes the monitor. It polls until the last status pushed to the client equals what
 * GetGlobalStatus returns, and in finally it removes everything it created.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using ServerManager.Tests.Console;
using ServerManager.Tests.Service;
using ServerManagerLibrary;
using ServerManagerTrayIcon;
using XPlatformShared;
using Xunit;

namespace ServerManager.Tests.TrayIcon
{
    /// <summary>The tray icon against the started service: its tray-icon object sends the global status when it changes.</summary>
    [Collection("Service")]
    public class TrayIconServiceTests : IClassFixture<StartedServiceFixture>
    {
        private readonly StartedServiceFixture fixture;

        public TrayIconServiceTests(StartedServiceFixture fixture)
        {
            this.fixture = fixture;
        }

        /// <summary>
        /// A monitor's run changes the global status (GetGlobalStatus counts the monitors by state): the tray icon that
        /// subscribed gets the new status without asking, as GetGlobalStatus then reports it.
        /// </summary>
        [Fact]
        public async Task AMonitorsRun_SendsTheNewGlobalStatusToTheTrayIcon()
        {
            var vm = await fixture.SignIn();
            // An eight-character random tag keeps the directory, host and template names unique to
            // this run.
            var tag = Guid.NewGuid().ToString("N").Substring(0, 8);
            var dir = Path.Combine(Path.GetTempPath(), "tray-" + tag);
            var client = new TrayIconClient(new Logger());
            var cd = client.Connect(new IpcServerModel { Host = "127.0.0.1", Port = 21843, User = fixture.User, Pswd = fixture.Password });
            // A concurrent queue lets the last received status be read while further events may
            // still be arriving.
            var statuses = new ConcurrentQueue<GlobalStatus>();
            HostModel host = null;
            TemplateModel template = null;
            try
            {
                // Only status events matter here; the message and sound handlers do nothing.
                await client.SubscribeAsync(cd, m => { }, statuses.Enqueue, s => { });
                Directory.CreateDirectory(dir);
                var sizeModel = new DirectorySizeMonitorModel();
                sizeModel.ItemModels.Add(new DirectorySizeMonitorItemModel(dir));
                host = (HostModel)await vm.InvokeAsync(HostsViewModel.OBJECT_ID, "Create", new HostModel(Dns.GetHostName() + ".tray-" + tag));
                template = (TemplateModel)await vm.InvokeAsync(TemplatesViewModel.OBJECT_ID, "Create", new TemplateModel(TemplateTypes.DirectorySize) { Name = "Tray " + tag, TypeModel = sizeModel });
                await vm.InvokeAsync(HostsViewModel.OBJECT_ID, "AssignTemplateToHost", host.Id, template.Id);
                // Execute runs the monitor for this host and template pair, which changes what
                // GetGlobalStatus reports.
                await vm.InvokeAsync(GeneralTabViewModel.MONITORS_OBJECT_ID, "Execute", new[] { host.Id, template.Id });

                // Each poll reads the last pushed status and a fresh GetGlobalStatus, then
                // compares state, title and message as a tuple; Item1 stays null until the first
                // event arrives, and the limit passed to Poll is 30.
                await SyslogSnmpTests.Poll(async () => (statuses.LastOrDefault(), await client.GetGlobalStatusAsync(cd)),
                    s => s.Item1 != null && (s.Item1.State, s.Item1.Title, s.Item1.Message) == (s.Item2.State, s.Item2.Title, s.Item2.Message), "the global status sent to the tray icon", 30);
            }
            finally
            {
                cd.Client.Close();
                // The template and host are deleted only if their creation returned, so a failure
                // partway through still cleans up what exists.
                if (template != null)
                    await vm.InvokeAsync(TemplatesViewModel.OBJECT_ID, "Delete", template.Id);
                if (host != null)
                    await vm.InvokeAsync(HostsViewModel.OBJECT_ID, "Delete", host.Id);
                // The monitored directory is removed recursively together with its contents.
                Directory.Delete(dir, true);
                await vm.CloseAsync();
            }
        }
    }
}
