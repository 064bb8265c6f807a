/*
 * Runs the console's SSH shell tab against a local sshd and a service process, both started by
 * each test rather than taken from the shared fixture. Each test adds a user to the service's
 * users file, starts the sshd and then the service with a lock file of its own, and connects a
 * fresh main view model as that user. It then stores a host built from the sshd, plus templates.
 * The shell tab is built from a host and a template and opened through the service, with output
 * arriving through its WriteOutput callback. Inner finally blocks delete the stored objects and
 * close the console, outer ones stop the service, and the using block disposes the sshd.
 */
using System;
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
    /// <summary>The console's SSH console (ConsoleControl) and the view models it shows.</summary>
    [Collection("Service")]
    public class SshConsoleTests
    {
        /// <summary>
        /// The console signs in to the started service and stores an SSH monitor template with a script
        /// and a host of the test's sshd; the template is read back with its script, and the SSH shell tab
        /// opens a shell on the host through the service, writes a line and gets its output back.
        /// </summary>
        [Fact]
        public async Task TheShellTabRunsALineOnThisMachinesSshdThroughTheService()
        {
            // A new user name and password per run; SetUser writes them into the service's users
            // file with "Administrators", so the console can sign in as that user.
            string user = "sshc" + Guid.NewGuid().ToString("N").Substring(0, 8), password = Guid.NewGuid().ToString("N");
            WinAuthUserStore.SetUser(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "EvriVio", "Server Manager 2022", "Users.xml"), user, null, password, "Administrators");
            string name = "ssh-console-" + Guid.NewGuid().ToString("N").Substring(0, 8);
            var lockFile = Path.Combine(Path.GetTempPath(), $"sms-test-{Guid.NewGuid():N}.lock");
            using (var sshd = new UpgradeAndToolsTests.Sshd())
            {
                // The service is started after the sshd is up and stopped in the outer finally
                // with the same lock file.
                var process = ServiceStartTests.Start(lockFile, new StringBuilder());
                try
                {
                    var vm = MainViewModel.CreateInstance(new string[0], new Logger());
                    // Connects to the started service on the loopback address with the new user's
                    // credentials.
                    await vm.Connect(new IpcServerModel { Name = "local", Host = "127.0.0.1", Port = 21843, User = user, Pswd = password });
                    var typeModel = new SshMonitorModel();
                    // A two-command script: su - answered with a response within 2000, then an
                    // echo of the unique name within 500.
                    typeModel.Commands.Add(new SshCommandModel { Command = "su -", Response = "secret", Timeout = 2000 });
                    typeModel.Commands.Add(new SshCommandModel { Command = "echo " + name, Timeout = 500 });
                    var template = (TemplateModel)await vm.InvokeAsync(TemplatesViewModel.OBJECT_ID, "Create", new TemplateModel(TemplateTypes.SSH) { Name = name, TypeModel = typeModel });
                    var host = (HostModel)await vm.InvokeAsync(HostsViewModel.OBJECT_ID, "Create", sshd.HostModel());
                    try
                    {
                        var stored = ((TemplateModel[])await vm.InvokeAsync(TemplatesViewModel.OBJECT_ID, "Read")).Single(t => t.Id == template.Id);
                        // Compares each stored command as a (Command, Response, Timeout) tuple, so
                        // the script survives the round trip in order; the echo's Response reads
                        // back empty.
                        Assert.Equal(new[] { ("su -", "secret", 2000), ("echo " + name, "", 500) },
                            ((SshMonitorModel)stored.TypeModel).Commands.Select(c => (c.Command, c.Response, c.Timeout)));

                        // The tab takes the created host and the template as read back.
                        var tab = new SshShellTabViewModel(host, stored);
                        var output = new StringBuilder();
                        // Appends and the poll's reads lock the same builder, as output arrives
                        // while the test polls.
                        tab.WriteOutput = s => { lock (output) output.Append(s); };
                        await tab.OpenAsync();
                        // The shell evaluates $((6*7)) to 42, so "42-" plus the name can only
                        // appear as the command's output, not as the echoed input line.
                        await tab.WriteLineAsync("echo $((6*7))-" + name);
                        // Polls the collected output until it holds that text, with 30 as the
                        // poll's limit.
                        await SyslogSnmpTests.Poll(() => { lock (output) return Task.FromResult(output.ToString()); }, s => s.Contains("42-" + name), "the shell's output", 30);
                        // Closes the shell before the host and template it uses are deleted.
                        await tab.CloseAsync();
                    }
                    finally
                    {
                        await vm.InvokeAsync(HostsViewModel.OBJECT_ID, "Delete", host.Id);
                        await vm.InvokeAsync(TemplatesViewModel.OBJECT_ID, "Delete", template.Id);
                        await vm.CloseAsync();
                    }
                }
                finally
                {
                    ServiceStartTests.Stop(process, lockFile);
                }
            }
        }

        /// <summary>
        /// The shell is refused, and the tab's caller gets the service's error, for a template that is
        /// not an SSH monitor and for a host whose sshd does not take the password.
        /// </summary>
        [Fact]
        public async Task TheShellTabGetsTheServicesRefusal()
        {
            string user = "sshc" + Guid.NewGuid().ToString("N").Substring(0, 8), password = Guid.NewGuid().ToString("N");
            WinAuthUserStore.SetUser(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "EvriVio", "Server Manager 2022", "Users.xml"), user, null, password, "Administrators");
            string name = "ssh-console-" + Guid.NewGuid().ToString("N").Substring(0, 8);
            var lockFile = Path.Combine(Path.GetTempPath(), $"sms-test-{Guid.NewGuid():N}.lock");
            using (var sshd = new UpgradeAndToolsTests.Sshd())
            {
                var process = ServiceStartTests.Start(lockFile, new StringBuilder());
                try
                {
                    var vm = MainViewModel.CreateInstance(new string[0], new Logger());
                    await vm.Connect(new IpcServerModel { Name = "local", Host = "127.0.0.1", Port = 21843, User = user, Pswd = password });
                    // The SSH template has an empty script; the ping template is not an SSH
                    // monitor.
                    var ssh = (TemplateModel)await vm.InvokeAsync(TemplatesViewModel.OBJECT_ID, "Create", new TemplateModel(TemplateTypes.SSH) { Name = name, TypeModel = new SshMonitorModel() });
                    var ping = (TemplateModel)await vm.InvokeAsync(TemplatesViewModel.OBJECT_ID, "Create", new TemplateModel(TemplateTypes.PingMonitor) { Name = name + "-ping", TypeModel = new PingMonitorModel() });
                    var wrong = sshd.HostModel();
                    // The sshd's host with its SFTP password replaced, so signing in to the sshd
                    // fails.
                    wrong.SftpClientModel.Pswd = "wrong";
                    var host = (HostModel)await vm.InvokeAsync(HostsViewModel.OBJECT_ID, "Create", wrong);
                    try
                    {
                        // Opening a shell for the ping template fails with "key was not present",
                        // and for the SSH template on the wrong-password host with "Permission
                        // denied".
                        var notSsh = await Assert.ThrowsAnyAsync<Exception>(() => new SshShellTabViewModel(host, ping).OpenAsync());
                        var refused = await Assert.ThrowsAnyAsync<Exception>(() => new SshShellTabViewModel(host, ssh).OpenAsync());
                        Assert.Contains("key was not present", notSsh.Message);
                        Assert.Contains("Permission denied", refused.Message);
                    }
                    finally
                    {
                        // Deletes the host and both templates, then closes the console before the
                        // service is stopped.
                        await vm.InvokeAsync(HostsViewModel.OBJECT_ID, "Delete", host.Id);
                        await vm.InvokeAsync(TemplatesViewModel.OBJECT_ID, "Delete", ssh.Id);
                        await vm.InvokeAsync(TemplatesViewModel.OBJECT_ID, "Delete", ping.Id);
                        await vm.CloseAsync();
                    }
                }
                finally
                {
                    ServiceStartTests.Stop(process, lockFile);
                }
            }
        }
    }
}
