using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using ServerManagerLibrary;
using XPlatformShared.Protocols;
using XPlatformWindowsShared.Protocols;
using Xunit;

namespace ServerManager.Tests.Service
{
    /// <summary>
    /// The service's upgrade and tools. The Server Manager 2018 upgrade runs when the service starts
    /// and finds the old product's data folder.
    /// </summary>
    [Collection("Service")]
    public class UpgradeAndToolsTests
    {
        /// <summary>
        /// These ids must equal the object interface ids the service publishes. Object() looks each
        /// one up with Single, so an id that matches no interface, or more than one, fails the test
        /// at the lookup.
        /// </summary>
        private const string HOSTS_OBJECT_ID = "5B0E60D6C1A94B0C9B1B3F8E2A7D4C11";
        private const string EMAIL_OBJECT_ID = "28958E4471EC469FBCF55932F279FAD4";
        private const string SNMP_TRAP_SERVER_OBJECT_ID = "403F99B5E06F478788F245095B343549";
        private const string SYSLOG_SERVER_OBJECT_ID = "3EDE9FBA047A48BC9F57DCF854E23F15";
        private const string SSH_SHELL_OBJECT_ID = "0100DF8D756040919484856D413A365A";
        private const string FILE_SYSTEM_OBJECT_ID = "FCF630019EFB4B1185504DDB776C3260";
        /// <summary>
        /// The local account and port that every Sshd uses. HostModel() gives the same pair to the
        /// service, so both sides agree.
        /// </summary>
        private const string SSH_USER = "smsshell";
        private const int SSH_PORT = 31222;

        private static string DataDirectory => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "EvriVio");

        /// <summary>
        /// A 2018 data folder (a host, a ping template and their link, in the 2018 .dat format) is
        /// upgraded at the start, and again when the console imports it: the host, the template with its settings and the link are read back
        /// through the objects. The upgrade also overwrites the mail, SNMP trap and syslog settings,
        /// so the test puts back what the service had.
        /// </summary>
        [Fact]
        public async Task OldDataFolderIsUpgradedAtStartAndFromTheConsole()
        {
            // A fresh administrator for each test, written straight into the service's user store
            // so SignIn can use it. The random suffix keeps tests from sharing an account.
            string user = "upg" + Guid.NewGuid().ToString("N").Substring(0, 8), password = Guid.NewGuid().ToString("N");
            WinAuthUserStore.SetUser(Path.Combine(DataDirectory, "Server Manager 2022", "Users.xml"), user, null, password, "Administrators");
            string name = "upgrade-" + Guid.NewGuid().ToString("N").Substring(0, 8);
            var legacyDirectory = Path.Combine(DataDirectory, "Server Manager");
            // The upgrade runs whenever this folder exists at start, and the finally below deletes
            // it with everything in it. The test therefore refuses to run when the folder is
            // already there.
            Assert.False(Directory.Exists(legacyDirectory), legacyDirectory + " is there before the test");

            var lockFile = Path.Combine(Path.GetTempPath(), $"sms-test-{Guid.NewGuid():N}.lock");
            object email, snmp, syslog;
            // This first run happens before the legacy folder exists. The mail, SNMP trap and
            // syslog values read here are the service's own, and the finally further down writes
            // them back.
            var process = ServiceStartTests.Start(lockFile, new StringBuilder());
            try
            {
                var (client, roap, _) = ServiceStartTests.SignIn(user, password);
                email = await roap.InvokeMethodAsync(Object(roap, EMAIL_OBJECT_ID), "ReadEx", new object[] { this });
                snmp = await roap.InvokeMethodAsync(Object(roap, SNMP_TRAP_SERVER_OBJECT_ID), "Read", new object[] { this });
                syslog = await roap.InvokeMethodAsync(Object(roap, SYSLOG_SERVER_OBJECT_ID), "Read", new object[] { this });
                client.Close();
            }
            finally
            {
                ServiceStartTests.Stop(process, lockFile);
            }

            try
            {
                // The folder is made only after the service has stopped, so the next start is the
                // one that finds it and upgrades.
                Directory.CreateDirectory(legacyDirectory);
                // The 2018 reader takes each field in the order written and at the width written.
                // One missing, extra or wider field shifts every read after it.
                WriteDat(legacyDirectory, "hosts.dat", 17, bw =>
                {
                    WritePkIdDat(bw);
                    // The int count of entries that follow: one host.
                    bw.Write(1);
                    // Host id 7 is the id that hosttemplatelinks.dat refers to.
                    WriteGroupAssignment(bw, 7, name);
                    bw.Write((byte)1);
                    bw.Write("alias of " + name);
                    WriteEnableDisable(bw);
                    bw.Write(false);
                    bw.Write(string.Empty);
                    bw.Write(string.Empty);
                    bw.Write(string.Empty);
                    bw.Write(false);
                    bw.Write(0u);
                    bw.Write((byte)0);
                });
                WriteDat(legacyDirectory, "templates.dat", 25, bw =>
                {
                    WritePkIdDat(bw);
                    // The int count of entries that follow: two templates.
                    bw.Write(2);
                    // Template id 9 is the one that is linked. The ping settings are written as
                    // byte 1, int 1234 and int 64, and the asserts read 1234 back as Timeout and
                    // 64 as BufferLength.
                    WriteServerMonitorTemplate(bw, 9, name, 1001, (byte)1, 1234, 64);
                    // An FTP template: this edition has no FTP monitor, so it is not imported.
                    WriteServerMonitorTemplate(bw, 10, name + "-ftp", 1004, (byte)1, (ushort)21, true, string.Empty, string.Empty, "/");
                });
                WriteDat(legacyDirectory, "hosttemplatelinks.dat", 19, bw =>
                {
                    // One host, id 7, with one template, id 9. Each count is a 4-byte int and each
                    // id a 4-byte uint.
                    bw.Write(1);
                    bw.Write(7u);
                    bw.Write(1);
                    bw.Write(9u);
                });

                // This start finds the legacy folder and upgrades it.
                process = ServiceStartTests.Start(lockFile, new StringBuilder());
                try
                {
                    var (client, roap, templates) = ServiceStartTests.SignIn(user, password);
                    var hosts = Object(roap, HOSTS_OBJECT_ID);
                    try
                    {
                        // Single fails both when the upgrade made no host and when it made two.
                        var host = ((HostModel[])await roap.InvokeMethodAsync(hosts, "Read", new object[] { this })).Single(h => h.Name == name);
                        Assert.Equal("alias of " + name, host.Alias);
                        var template = ((TemplateModel[])await roap.InvokeMethodAsync(templates, "Read", new object[] { this })).Single(t => t.Name == name);
                        Assert.Equal(TemplateTypes.PingMonitor, template.Type);
                        Assert.Equal(1234, ((PingMonitorModel)template.TypeModel).Timeout);
                        Assert.Equal(64, ((PingMonitorModel)template.TypeModel).BufferLength);
                        Assert.DoesNotContain((TemplateModel[])await roap.InvokeMethodAsync(templates, "Read", new object[] { this }), t => t.Name == name + "-ftp");
                        var links = (AssignmentsModel)await roap.InvokeMethodAsync(hosts, "ReadHostTemplateLinks", new object[] { this });
                        // The service's own ids are used here, not 7 and 9. The link is looked up
                        // by the host's new id.
                        Assert.Contains(template.Id, links.Links[host.Id]);
                        // Both items are deleted before the console import. The reads after it can
                        // then only pass if that import created them again; leftovers would make
                        // Single find duplicates.
                        await roap.InvokeMethodAsync(hosts, "Delete", new object[] { this, host.Id });
                        await roap.InvokeMethodAsync(templates, "Delete", new object[] { this, template.Id });

                        // File, Import Server Manager 2018: the console sends the folder, and the service upgrades it again.
                        var vm = MainViewModel.CreateInstance(new string[0], new XPlatformShared.Logger());
                        // The console connects to the service's IPC port as the same user.
                        await vm.Connect(new IpcServerModel { Name = "local", Host = "127.0.0.1", Port = 21843, User = user, Pswd = password });
                        await new ServerManager2018ImportDocViewModel().ExecuteAsync(legacyDirectory);
                        await vm.CloseAsync();
                        host = ((HostModel[])await roap.InvokeMethodAsync(hosts, "Read", new object[] { this })).Single(h => h.Name == name);
                        template = ((TemplateModel[])await roap.InvokeMethodAsync(templates, "Read", new object[] { this })).Single(t => t.Name == name);
                        await roap.InvokeMethodAsync(hosts, "Delete", new object[] { this, host.Id });
                        await roap.InvokeMethodAsync(templates, "Delete", new object[] { this, template.Id });
                    }
                    finally
                    {
                        // The upgrade overwrote these settings. They are written back even when an
                        // assert above fails.
                        await roap.InvokeMethodAsync(Object(roap, EMAIL_OBJECT_ID), "UpdateEx", new object[] { this, email });
                        await roap.InvokeMethodAsync(Object(roap, SNMP_TRAP_SERVER_OBJECT_ID), "Update", new object[] { this, snmp });
                        await roap.InvokeMethodAsync(Object(roap, SYSLOG_SERVER_OBJECT_ID), "Update", new object[] { this, syslog });
                        client.Close();
                    }
                }
                finally
                {
                    ServiceStartTests.Stop(process, lockFile);
                }
            }
            finally
            {
                // Without this, every later service start would run the upgrade again, and the
                // check at the top of the test would fail.
                Directory.Delete(legacyDirectory, true);
            }
        }

        /// <summary>
        /// The SSH shell object opens a shell on a host through the host's SFTP/SSH credentials,
        /// runs a line the client writes and sends the output back as events. The test runs its own
        /// sshd (config and host key written here) on a loopback address, with a password it sets for
        /// the local account smsshell.
        /// </summary>
        [Fact]
        public async Task SshShellRunsEchoOnThisMachine()
        {
            string user = "ssh" + Guid.NewGuid().ToString("N").Substring(0, 8), password = Guid.NewGuid().ToString("N");
            WinAuthUserStore.SetUser(Path.Combine(DataDirectory, "Server Manager 2022", "Users.xml"), user, null, password, "Administrators");
            string name = "ssh-" + Guid.NewGuid().ToString("N").Substring(0, 8);
            var lockFile = Path.Combine(Path.GetTempPath(), $"sms-test-{Guid.NewGuid():N}.lock");
            using (var sshd = new Sshd())
            {
                var process = ServiceStartTests.Start(lockFile, new StringBuilder());
                try
                {
                    var (client, roap, templates) = ServiceStartTests.SignIn(user, password);
                    var hosts = Object(roap, HOSTS_OBJECT_ID);
                    var shell = Object(roap, SSH_SHELL_OBJECT_ID);
                    var template = (TemplateModel)await roap.InvokeMethodAsync(templates, "Create", new object[] { this, new TemplateModel(TemplateTypes.SSH) { Name = name, TypeModel = new SshMonitorModel() } });
                    var host = (HostModel)await roap.InvokeMethodAsync(hosts, "Create", new object[] { this, sshd.HostModel() });
                    try
                    {
                        var output = new BlockingCollection<string>();
                        // The shell's output goes to the event subscription whose id the shell is opened with.
                        var subscriptionId = await roap.SubscribeAsync(shell, "SshResponseEvent", (oid, e, p) => output.Add((string)p[1]));
                        await roap.InvokeMethodAsync(shell, "SubscribeToShell", new object[] { this, subscriptionId, host.Id, template.Id });
                        // The shell echoes the command line back with "$((6*7))", not "42". Only
                        // the shell's real output contains "42-" plus the name.
                        await roap.InvokeMethodAsync(shell, "WriteLine", new object[] { this, subscriptionId, "echo $((6*7))-" + name });

                        var text = new StringBuilder();
                        var until = DateTime.Now.AddSeconds(30);
                        // Output can arrive in several pieces, so they are gathered until the
                        // marker shows up or 30 s pass. The remaining wait is clamped at zero
                        // because TryTake rejects a negative timeout other than -1 ms.
                        while (!text.ToString().Contains("42-" + name) && output.TryTake(out var line, until - DateTime.Now > TimeSpan.Zero ? until - DateTime.Now : TimeSpan.Zero))
                            text.Append(line);
                        Assert.Contains("42-" + name, text.ToString());
                        await roap.InvokeMethodAsync(shell, "UnSubscribeFromShell", new object[] { this, subscriptionId });
                    }
                    finally
                    {
                        await roap.InvokeMethodAsync(hosts, "Delete", new object[] { this, host.Id });
                        await roap.InvokeMethodAsync(templates, "Delete", new object[] { this, template.Id });
                        client.Close();
                    }
                }
                finally
                {
                    ServiceStartTests.Stop(process, lockFile);
                }
            }
        }

        /// <summary>
        /// The file system object lists a folder of this machine through the service's host of this
        /// machine (made at its start), and the same folder over SFTP through a Unix host (the test's sshd).
        /// </summary>
        [Fact]
        public async Task FileSystemObjectListsALocalAndAnSftpFolder()
        {
            string user = "fso" + Guid.NewGuid().ToString("N").Substring(0, 8), password = Guid.NewGuid().ToString("N");
            WinAuthUserStore.SetUser(Path.Combine(DataDirectory, "Server Manager 2022", "Users.xml"), user, null, password, "Administrators");
            var folder = Path.Combine(Path.GetTempPath(), "sms-fso-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(folder, "sub"));
            File.WriteAllText(Path.Combine(folder, "a.txt"), "a");
            var lockFile = Path.Combine(Path.GetTempPath(), $"sms-test-{Guid.NewGuid():N}.lock");
            try
            {
                using (var sshd = new Sshd())
                {
                    var process = ServiceStartTests.Start(lockFile, new StringBuilder());
                    try
                    {
                        var (client, roap, _) = ServiceStartTests.SignIn(user, password);
                        var hosts = Object(roap, HOSTS_OBJECT_ID);
                        var fileSystem = Object(roap, FILE_SYSTEM_OBJECT_ID);
                        // The service creates this host of this machine at its start; the test
                        // does not create it.
                        var localhost = ((HostModel[])await roap.InvokeMethodAsync(hosts, "Read", new object[] { this })).Single(h => h.Name == XPlatformShared.NetworkUtil.LocalHostName);
                        var local = (FileSystemItemModel[])await roap.InvokeMethodAsync(fileSystem, "ReadEx", new object[] { this, localhost.Id, folder, true });
                        // The local listing has no ".." entry; the SFTP listing below does.
                        Assert.Equal(new[] { "a.txt", "sub" }, local.Select(i => i.Name).OrderBy(n => n));
                        Assert.True(local.Single(i => i.Name == "sub").IsDirectory);

                        var host = (HostModel)await roap.InvokeMethodAsync(hosts, "Create", new object[] { this, sshd.HostModel() });
                        try
                        {
                            var remote = (FileSystemItemModel[])await roap.InvokeMethodAsync(fileSystem, "ReadEx", new object[] { this, host.Id, folder, true });
                            // An ordinal sort puts ".." first, because '.' sorts before letters.
                            Assert.Equal(new[] { "..", "a.txt", "sub" }, remote.Select(i => i.Name).OrderBy(n => n, StringComparer.Ordinal));
                            Assert.True(remote.Single(i => i.Name == "sub").IsDirectory);
                        }
                        finally
                        {
                            await roap.InvokeMethodAsync(hosts, "Delete", new object[] { this, host.Id });
                            client.Close();
                        }
                    }
                    finally
                    {
                        ServiceStartTests.Stop(process, lockFile);
                    }
                }
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }

        /// <summary>
        /// An sshd of this test on a loopback address of its own and port 31222, with its config and
        /// host key in a temporary folder; it lets in the local account smsshell (made when missing)
        /// with a password set for this run, and serves SFTP.
        /// </summary>
        internal sealed class Sshd : IDisposable
        {
            private readonly string directory = Path.Combine(Path.GetTempPath(), "sms-sshd-" + Guid.NewGuid().ToString("N"));
            private readonly Process process;
            private readonly string password = Guid.NewGuid().ToString("N");
            private readonly string address;

            public Sshd()
            {
                Assert.True(File.Exists("/usr/sbin/sshd"), "openssh-server is not installed");
                var random = new Random();
                // Linux answers on every 127.x.y.z address. Each part here falls in 1 to 249,
                // since the upper bound of Next is exclusive. A random address makes it less
                // likely that runs on the fixed port clash.
                address = $"127.{random.Next(1, 250)}.{random.Next(1, 250)}.{random.Next(1, 250)}";
                // id fails when the account is missing, and only then is it created. Run asserts
                // that the whole command exits with 0.
                Run("/bin/sh", $"-c \"id {SSH_USER} || useradd -m -s /bin/sh {SSH_USER}\"");
                // chpasswd reads "user:password" lines from standard input. The password is new on
                // every run.
                Run("/usr/sbin/chpasswd", null, $"{SSH_USER}:{password}\n");
                Directory.CreateDirectory(directory);
                // OpenSSH's sshd will not start without this privilege separation folder.
                Directory.CreateDirectory("/run/sshd");
                // The host key has no passphrase, so sshd can load it without anyone at the
                // keyboard.
                Run("ssh-keygen", $"-q -t ed25519 -N \"\" -f {directory}/host_key");
                // With PAM off, sshd checks the password that chpasswd set. AllowUsers admits only
                // the test account, and internal-sftp serves SFTP inside sshd. The last empty
                // entry ends the file with a newline.
                File.WriteAllText(Path.Combine(directory, "sshd_config"), string.Join("\n",
                    $"ListenAddress {address}:{SSH_PORT}", $"HostKey {directory}/host_key", $"PidFile {directory}/sshd.pid", "UsePAM no",
                    "PasswordAuthentication yes", "KbdInteractiveAuthentication no", $"AllowUsers {SSH_USER}", "Subsystem sftp internal-sftp", ""));
                // -D keeps sshd in the foreground, so this Process is sshd itself and Dispose can
                // kill it. -e sends its log to standard error.
                process = Process.Start(new ProcessStartInfo("/usr/sbin/sshd", $"-D -e -f {directory}/sshd_config") { UseShellExecute = false, RedirectStandardError = true });
                // The service must not try to connect before sshd is listening.
                WaitForPort(address, SSH_PORT);
            }

            /// <summary>A Unix host of that address that signs in to the sshd.</summary>
            public HostModel HostModel()
            {
                var hostModel = new HostModel(address) { IsUnix = true };
                hostModel.SftpClientModel.Enabled = true;
                hostModel.SftpClientModel.Port = SSH_PORT;
                hostModel.SftpClientModel.User = SSH_USER;
                hostModel.SftpClientModel.Pswd = password;
                return hostModel;
            }

            public void Dispose()
            {
                // The check keeps Kill from throwing when sshd has already exited.
                if (!process.HasExited)
                    process.Kill();
                process.WaitForExit(10000);
                process.Dispose();
                Directory.Delete(directory, true);
            }
        }

        private static void Run(string file, string arguments, string input = null)
        {
            // Standard input is redirected only when there is input to send.
            var psi = new ProcessStartInfo(file, arguments ?? string.Empty) { UseShellExecute = false, RedirectStandardInput = input != null, RedirectStandardOutput = true, RedirectStandardError = true };
            using (var process = Process.Start(psi))
            {
                if (input != null)
                {
                    process.StandardInput.Write(input);
                    // Closing standard input gives the child the end of its input. Without it,
                    // chpasswd would keep waiting.
                    process.StandardInput.Close();
                }
                var text = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
                // The test fails, showing the output, when the process takes longer than 30 s or
                // exits with anything but 0.
                Assert.True(process.WaitForExit(30000), text);
                Assert.True(process.ExitCode == 0, $"{file} {arguments}: {text}");
            }
        }

        /// <summary>Waits until something listens on the address and port.</summary>
        private static void WaitForPort(string address, int port)
        {
            var until = DateTime.Now.AddSeconds(20);
            while (true)
            {
                try
                {
                    using (var tcp = new TcpClient())
                    {
                        tcp.Connect(address, port);
                        return;
                    }
                }
                catch (SocketException) when (DateTime.Now < until)
                {
                    Thread.Sleep(100);
                }
            }
        }

        /// <summary>
        /// File, Import: the console sends an export package (a host and a template) to the service,
        /// which imports both; importing the same package again finds them already there and makes
        /// no second copy.
        /// </summary>
        [Fact]
        public async Task ConsoleImportsAnExportPackage()
        {
            string user = "imp" + Guid.NewGuid().ToString("N").Substring(0, 8), password = Guid.NewGuid().ToString("N");
            WinAuthUserStore.SetUser(Path.Combine(DataDirectory, "Server Manager 2022", "Users.xml"), user, null, password, "Administrators");
            string name = "import-" + Guid.NewGuid().ToString("N").Substring(0, 8);
            var file = new FileInfo(Path.Combine(Path.GetTempPath(), name + ".dat"));
            var export = new ServerManagerWindowsLibrary.ExportDat(file);
            export.HostModels.Add(new HostModel(name) { Id = 7, IsUnix = true, UserName = "admin" });
            export.TemplateModels.Add(new TemplateModel { Id = 3, Name = name, TypeModel = new DirectorySizeMonitorModel() });
            Assert.True(export.Save());

            var lockFile = Path.Combine(Path.GetTempPath(), $"sms-test-{Guid.NewGuid():N}.lock");
            var process = ServiceStartTests.Start(lockFile, new StringBuilder());
            try
            {
                var vm = MainViewModel.CreateInstance(new string[0], new XPlatformShared.Logger());
                await vm.Connect(new IpcServerModel { Name = "local", Host = "127.0.0.1", Port = 21843, User = user, Pswd = password });
                var (client, roap, templates) = ServiceStartTests.SignIn(user, password);
                var hosts = Object(roap, HOSTS_OBJECT_ID);
                try
                {
                    // The same package is imported twice. Assert.Single below proves the second
                    // import made no copy.
                    await vm.ImportAsync(file.FullName);
                    await vm.ImportAsync(file.FullName);

                    var host = Assert.Single((HostModel[])await roap.InvokeMethodAsync(hosts, "Read", new object[] { this }), h => h.Name == name);
                    Assert.True(host.IsUnix);
                    Assert.Equal("admin", host.UserName);
                    var template = Assert.Single((TemplateModel[])await roap.InvokeMethodAsync(templates, "Read", new object[] { this }), t => t.Name == name);
                    Assert.IsType<DirectorySizeMonitorModel>(template.TypeModel);
                }
                finally
                {
                    // Items are removed by name prefix, so any second copy is removed as well.
                    foreach (var h in ((HostModel[])await roap.InvokeMethodAsync(hosts, "Read", new object[] { this })).Where(h => h.Name.StartsWith(name)))
                        await roap.InvokeMethodAsync(hosts, "Delete", new object[] { this, h.Id });
                    foreach (var t in ((TemplateModel[])await roap.InvokeMethodAsync(templates, "Read", new object[] { this })).Where(t => t.Name.StartsWith(name)))
                        await roap.InvokeMethodAsync(templates, "Delete", new object[] { this, t.Id });
                    client.Close();
                    await vm.CloseAsync();
                }
            }
            finally
            {
                ServiceStartTests.Stop(process, lockFile);
                file.Delete();
            }
        }

        /// <summary>
        /// A host of this machine that the service reaches itself gets an inventory from the
        /// scheduler: its processor count and memory are this machine's.
        /// </summary>
        [Fact]
        public async Task HostOfThisMachineGetsItsInventory()
        {
            string user = "inv" + Guid.NewGuid().ToString("N").Substring(0, 8), password = Guid.NewGuid().ToString("N");
            WinAuthUserStore.SetUser(Path.Combine(DataDirectory, "Server Manager 2022", "Users.xml"), user, null, password, "Administrators");
            // /proc/meminfo gives MemTotal in kB, so it is turned into bytes. For example,
            // "MemTotal: 16384000 kB" becomes 16384000 × 1024 = 16777216000.
            var memTotal = ulong.Parse(File.ReadLines("/proc/meminfo").First(l => l.StartsWith("MemTotal:")).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)[1]) * 1024;
            var lockFile = Path.Combine(Path.GetTempPath(), $"sms-test-{Guid.NewGuid():N}.lock");
            var process = ServiceStartTests.Start(lockFile, new StringBuilder());
            try
            {
                var (client, roap, _) = ServiceStartTests.SignIn(user, password);
                var hosts = Object(roap, HOSTS_OBJECT_ID);
                // This machine, by its name followed by a domain part of this test.
                var host = (HostModel)await roap.InvokeMethodAsync(hosts, "Create", new object[] { this, new HostModel(System.Net.Dns.GetHostName() + ".inv" + Guid.NewGuid().ToString("N").Substring(0, 8)) });
                try
                {
                    HostInventoryModel inventory = null;
                    var until = DateTime.Now.AddSeconds(30);
                    // The poll runs every 200 ms for up to 30 s, until the scheduler has stored a
                    // first inventory. The ?. also covers a null result.
                    while ((inventory = (HostInventoryModel)await roap.InvokeMethodAsync(hosts, "GetInventory", new object[] { this, host.Id }))?.LastInventory == null)
                    {
                        Assert.True(DateTime.Now < until, "no inventory of " + host.Name);
                        await Task.Delay(200);
                    }
                    // NumberOfCores is a uint, so the count is cast to match.
                    Assert.Equal((uint)Environment.ProcessorCount, inventory.CpuMonitorRM.NumberOfCores);
                    Assert.Equal(memTotal, inventory.MemoryMonitorRM.Total);
                }
                finally
                {
                    await roap.InvokeMethodAsync(hosts, "Delete", new object[] { this, host.Id });
                    client.Close();
                }
            }
            finally
            {
                ServiceStartTests.Stop(process, lockFile);
            }
        }

        private static ObjectInterfaceDefinition Object(RemoteObjectAccessProtocolClient roap, string id)
        {
            return roap.GetInterfaceDefinitions().Single(d => d.ObjectInterface.Id == id);
        }

        /// <summary>A 2018 .dat file: its version and file type, then the content.</summary>
        private static void WriteDat(string directory, string fileName, byte fileType, Action<BinaryWriter> content)
        {
            // BinaryWriter writes each string as a 7-bit encoded length followed by its UTF-8
            // bytes, which is the form the 2018 reader expects.
            using (var bw = new BinaryWriter(File.Create(Path.Combine(directory, fileName)), Encoding.UTF8))
            {
                // The version byte comes first, then the file type byte. Every file passes its own
                // type: 17, 25 or 19.
                bw.Write((byte)1);
                bw.Write(fileType);
                content(bw);
            }
        }

        /// <summary>
        /// A 2018 server monitor template: its header, type, the base template (schedules,
        /// exclusions, history, error actions, action ids), the error rate, then the type's own
        /// settings.
        /// </summary>
        private static void WriteServerMonitorTemplate(BinaryWriter bw, uint id, string name, ushort type, params object[] settings)
        {
            WriteGroupAssignment(bw, id, name);
            bw.Write((byte)2);
            WriteEnableDisable(bw);
            bw.Write(false);
            bw.Write(type);
            bw.Write((byte)1);
            bw.Write((byte)1);
            bw.Write(true);
            bw.Write((byte)1);
            bw.Write(0u);
            bw.Write(false);
            bw.Write(0u);
            bw.Write((byte)1);
            bw.Write((ushort)0);
            bw.Write(true);
            bw.Write((ushort)30);
            bw.Write((byte)1);
            WriteFkIds(bw);
            bw.Write((byte)1);
            bw.Write(false);
            bw.Write(false);
            bw.Write(0u);
            bw.Write((byte)1);
            bw.Write(false);
            WriteFkIds(bw);
            WriteFkIds(bw);
            bw.Write((byte)1);
            bw.Write((byte)1);
            bw.Write(false);
            bw.Write((ushort)3);
            bw.Write((ushort)15);
            bw.Write((byte)1);
            foreach (var setting in settings)
            {
                // Each value's C# type sets its width: byte 1, ushort 2, int 4, bool 1, and
                // otherwise a string. Any other type, such as a uint, throws InvalidCastException.
                switch (setting)
                {
                    case byte b: bw.Write(b); break;
                    case ushort u: bw.Write(u); break;
                    case int i: bw.Write(i); break;
                    case bool f: bw.Write(f); break;
                    default: bw.Write((string)setting); break;
                }
            }
        }

        private static void WritePkIdDat(BinaryWriter bw)
        {
            bw.Write((byte)1);
            bw.Write(100u);
        }

        /// <summary>The id and name of a 2018 item, its description and (no) groups.</summary>
        private static void WriteGroupAssignment(BinaryWriter bw, uint id, string name)
        {
            bw.Write((byte)1);
            bw.Write(id);
            bw.Write(name);
            bw.Write((byte)1);
            bw.Write(string.Empty);
            // An empty id list, meaning the item is in no group.
            WriteFkIds(bw);
        }

        private static void WriteFkIds(BinaryWriter bw)
        {
            bw.Write((byte)1);
            // An id list is a version byte followed by an int count, here 0 with no ids after it.
            bw.Write(0);
        }

        private static void WriteEnableDisable(BinaryWriter bw)
        {
            bw.Write((byte)1);
            bw.Write(true);
            bw.Write(false);
            bw.Write(0u);
            bw.Write((byte)1);
        }
    }
}
