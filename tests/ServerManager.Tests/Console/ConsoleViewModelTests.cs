/*
 * Runs the console's MainViewModel against an in-process ObjectsServer on the loopback address.
 * The server hosts three test objects under the ids the console reads its groups, hosts and
 * templates from. The fixture writes one user into a temporary users file, grants that user all
 * permissions on each object, picks a free port and starts the server with keep-alive, WinAuth and
 * remote-object-access protocols. Each test's constructor refills the static lists the objects
 * serve. The tests sign in, check the explorer tree or the state an object changed, and always
 * close the console in a finally block. One test starts the separate service process instead, and
 * one checks that a wrong password is refused.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security;
using System.Threading.Tasks;
using ServerManagerLibrary;
using XPlatformServer;
using XPlatformServer.Protocols;
using XPlatformShared;
using XPlatformShared.Configuration;
using XPlatformShared.Protocols;
using XPlatformShared.Protocols.KeepAlive;
using XPlatformShared.Protocols.WinAuth;
using XPlatformWindowsShared.Protocols;
using Xunit;

namespace ServerManager.Tests.Console
{
    /// <summary>
    /// Stands for the service's groups object (3A8C...): the groups the explorer nests its items in.
    /// The service (003) is not in the build yet, so these objects carry the service's ids and the
    /// methods the console calls, over the real object server and protocol.
    /// </summary>
    public class GroupsTestObject : ObjectImplementationBase
    {
        /// <summary>
        /// The server is given only this type, not an instance, so tests reach the served data
        /// through this static field, which the test constructor replaces before each test.
        /// </summary>
        public static List<GroupModel> Groups = new List<GroupModel>();

        public GroupsTestObject() : base(MainViewModel.GROUPS_OBJECT_ID, "Groups Object", "test") { }

        /// <summary>
        /// Returns a new array of the list at call time, so later edits to Groups do not change a
        /// result already sent.
        /// </summary>
        [ObjectInterface]
        public GroupModel[] Read(object sender) => Groups.ToArray();
    }

    /// <summary>
    /// Stands for the service's hosts object: Read, plus template links recorded in a static list
    /// the tests inspect.
    /// </summary>
    public class HostsTestObject : ObjectImplementationBase
    {
        public static List<HostModel> Hosts = new List<HostModel>();

        public HostsTestObject() : base(HostsViewModel.OBJECT_ID, "Hosts Object", "test") { }

        [ObjectInterface]
        public HostModel[] Read(object sender) => Hosts.ToArray();

        /// <summary>The template-host links made, as HostsObject.AssignHostsToTemplate makes them.</summary>
        public static List<(uint TemplateId, uint HostId)> TemplateLinks = new List<(uint, uint)>();

        [ObjectInterface]
        public void AssignHostsToTemplate(object sender, uint templateId, uint[] hostIds, bool link)
        {
            // Adds one pair per host id. For templateId 20 and hostIds {10}, this adds (20, 10);
            // an empty hostIds adds nothing.
            TemplateLinks.AddRange(hostIds.Select(h => (templateId, h)));
        }

        /// <summary>The links by host, as HostsObject.ReadHostTemplateLinks gives them.</summary>
        [ObjectInterface]
        public AssignmentsModel ReadHostTemplateLinks(object sender)
        {
            // Groups the recorded links by host. For example, links (20,10), (21,10) and (20,11)
            // give Links[10] = [20, 21] and Links[11] = [20].
            var model = new AssignmentsModel();
            foreach (var link in TemplateLinks)
                (model.Links.TryGetValue(link.HostId, out var ids) ? ids : model.Links[link.HostId] = new List<uint>()).Add(link.TemplateId);
            return model;
        }
    }

    /// <summary>Stands for the service's templates object: Read, and Enable by name as TemplatesObject does.</summary>
    public class TemplatesTestObject : ObjectImplementationBase
    {
        public static List<TemplateModel> Templates = new List<TemplateModel>();

        public TemplatesTestObject() : base(TemplatesViewModel.OBJECT_ID, "Templates Object", "test") { }

        [ObjectInterface]
        public TemplateModel[] Read(object sender) => Templates.ToArray();

        [ObjectInterface]
        public void Enable(object sender, string name, ExecutionEnabledModel executionEnabledModel)
        {
            // An unknown name throws KeyNotFoundException carrying the name; if names repeat, only
            // the first match is changed.
            var model = Templates.FirstOrDefault(t => t.Name == name) ?? throw new KeyNotFoundException(name);
            model.ExecutionEnabledModel = executionEnabledModel;
        }
    }

    /// <summary>
    /// Built once for the whole test class through IClassFixture, so all its tests share one
    /// server, port and user.
    /// </summary>
    public class ConsoleServerFixture : IDisposable
    {
        /// <summary>
        /// A random password for each run, used both to create the user and to sign in.
        /// </summary>
        public readonly string Password = Guid.NewGuid().ToString("N");
        public readonly int Port;
        private readonly ObjectsServer server;
        /// <summary>
        /// A unique file name, so parallel or repeated runs never share users.
        /// </summary>
        private readonly string usersFile = Path.Combine(Path.GetTempPath(), $"console-users-{Guid.NewGuid():N}.xml");

        public ConsoleServerFixture()
        {
            WinAuthUserStore.SetUser(usersFile, "alice", null, Password, "Operators");
            // Binding to port 0 lets the operating system choose a free port; the listener is
            // stopped right away so the object server can bind that port itself.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();

            // Protocol number 16 must match this configuration's key in the protocol dictionary
            // below.
            var roap = new RemoteObjectAccessProtocolConfiguration(16, typeof(RemoteObjectAccessProtocolServer));
            foreach (var (id, type) in new[] { (MainViewModel.GROUPS_OBJECT_ID, typeof(GroupsTestObject)), (HostsViewModel.OBJECT_ID, typeof(HostsTestObject)), (TemplatesViewModel.OBJECT_ID, typeof(TemplatesTestObject)) })
            {
                var config = new ObjectConfiguration(id, type);
                // Only alice gets permissions, and PermissionTypes.All, on each of the three
                // objects.
                config.AddUserPermission(new ObjectPermissions("alice", PermissionTypes.All));
                roap.AddObject(id, config);
            }
            var protocols = new Dictionary<ushort, ProtocolConfiguration>
            {
                { 1, new ProtocolConfiguration(1, typeof(KeepAliveProtocol)) },
                { 2, new WinAuthProtocolConfiguration(2, typeof(WinAuthProtocolServer)) { UsersFile = usersFile } },
                { 16, roap },
            };
            server = new ObjectsServer(new ServerConfiguration { Host = "127.0.0.1", Port = (uint)Port }, protocols, new Logger());
        }

        public void Dispose()
        {
            // The server is closed before its users file is deleted.
            server.Close();
            File.Delete(usersFile);
        }
    }

    /// <summary>The console's sign-in, connection, explorer loading and template command, against an object server on 127.0.0.1.</summary>
    [Collection("Service")]
    public class ConsoleViewModelTests : IClassFixture<ConsoleServerFixture>
    {
        private readonly ConsoleServerFixture fixture;

        public ConsoleViewModelTests(ConsoleServerFixture fixture)
        {
            this.fixture = fixture;
            // Front (Id 2) has parent 1 (Web), so the console nests Front under Web.
            GroupsTestObject.Groups = new List<GroupModel>
            {
                new GroupModel(ExplorerObjectTypes.HostGroup, "Web") { Id = 1 },
                new GroupModel(ExplorerObjectTypes.HostGroup, "Front", 1) { Id = 2 },
            };
            var web1 = new HostModel { Id = 10, Name = "web1" };
            // Assigning web1 to group 2 places it under Front; db1 has no group, so it sits
            // directly under the hosts root.
            web1.GroupAssignmentsModel.AddId(2);
            HostsTestObject.Hosts = new List<HostModel> { web1, new HostModel { Id = 11, Name = "db1" } };
            // Template id 20 is the id the link test expects in its recorded pair (20, 10).
            TemplatesTestObject.Templates = new List<TemplateModel> { new TemplateModel { Id = 20, Name = "Disk space" } };
        }

        /// <summary>
        /// The password is a parameter so the wrong-password test can reuse this model.
        /// </summary>
        private IpcServerModel Server(string password) => new IpcServerModel { Name = "local", Host = "127.0.0.1", Port = fixture.Port, User = "alice", Pswd = password };

        private async Task<MainViewModel> SignIn()
        {
            var vm = MainViewModel.CreateInstance(new string[0], new Logger());
            var login = new LoginViewModel(new[] { Server(fixture.Password) }, m => { });
            // The selected server model must pass validation before it is used to connect.
            Assert.True(login.SelectedVM.Validate());
            await ConnectRetrying(vm, login.SelectedVM.Model);
            return vm;
        }

        /// <summary>The server may still be starting to listen.</summary>
        private static async Task ConnectRetrying(MainViewModel vm, IpcServerModel model)
        {
            // Retries only on SocketException, and only until ten seconds have passed. After that
            // the filter is false and the exception propagates. Any other exception, such as
            // SecurityException, propagates at once, which Connect_WithAWrongPassword_IsRefused
            // relies on.
            var until = DateTime.Now.AddSeconds(10);
            while (true)
            {
                try
                {
                    await vm.Connect(model);
                    return;
                }
                catch (SocketException) when (DateTime.Now < until)
                {
                    await Task.Delay(100);
                }
            }
        }

        [Fact]
        public async Task Connect_FillsTheExplorerFromTheServiceObjects()
        {
            var vm = await SignIn();
            try
            {
                Assert.True(vm.IsConnected);
                // The explorer's top level holds exactly Hosts then Templates, in that order.
                Assert.Equal(new[] { Resources.HOSTS, Resources.TEMPLATES }, vm.ExplorerViewModel.Children.Select(c => c.Name));
                var hosts = vm.HostVMs;
                var web = Assert.IsType<HostGroupViewModel>(hosts.Children[0]);
                var front = Assert.IsType<HostGroupViewModel>(Assert.Single(web.Children));
                Assert.Equal("web1", Assert.IsType<HostViewModel>(Assert.Single(front.Children)).Name);
                Assert.Equal("db1", Assert.IsType<HostViewModel>(hosts.Children[1]).Name);
                // A node nested two groups deep still reports the hosts root as its Root.
                Assert.Equal(vm.HostVMs, front.Children[0].Root);
            }
            finally
            {
                await vm.CloseAsync();
            }
        }

        [Fact]
        public async Task EnableTemplate_DisablesItInTheServiceAndShowsItsState()
        {
            var vm = await SignIn();
            try
            {
                var template = Assert.IsType<TemplateViewModel>(Assert.Single(vm.TemplateVMs.Children));
                Assert.True(template.Enabled);
                // The template's first menu item is the command under test; it flips the enabled
                // state.
                await template.MenuItemVMs.First().Execute();
                // Checks the state stored in the object, not only the view model.
                Assert.False(TemplatesTestObject.Templates[0].ExecutionEnabledModel.Enabled);
                Assert.False(template.Enabled);
            }
            finally
            {
                await vm.CloseAsync();
            }
        }

        [Fact]
        public async Task AssignHostsToTemplate_PickedInTheSelectList_LinksThemInTheService()
        {
            var vm = await SignIn();
            try
            {
                // TemplateLinks is not reset by the constructor, so it is cleared here before the
                // assignment.
                HostsTestObject.TemplateLinks.Clear();
                var select = new SelectObjectsViewModel<HostViewModel>(ExplorerObjectTypes.Host, true);
                // The select list shows db1 before web1, the reverse of their order in Hosts.
                Assert.Equal(new[] { "db1", "web1" }, select.ObjectVMs.Select(h => h.Name));
                select.ObjectVMs.Single(h => h.Name == "web1").IsChecked = true;
                select.Select();
                var template = Assert.IsType<TemplateViewModel>(Assert.Single(vm.TemplateVMs.Children));
                await vm.AssignHostsToTemplate(template, select.SelectedObjectVMs, true);
                // Only web1 (id 10) was checked, so exactly one link to template 20 is recorded.
                Assert.Equal(new[] { (20u, 10u) }, HostsTestObject.TemplateLinks);
            }
            finally
            {
                await vm.CloseAsync();
            }
        }

        /// <summary>
        /// The same path against the started service: sign-in, the explorer filled from the service's own objects,
        /// and the template command changing the service's state.
        /// </summary>
        [Fact]
        public async Task AgainstTheStartedService_TheExplorerShowsItsTemplateAndTheCommandDisablesIt()
        {
            // A random user and password, so each run adds its own account.
            string user = "console" + Guid.NewGuid().ToString("N").Substring(0, 8), password = Guid.NewGuid().ToString("N");
            // The account is written into the users file under common application data, in group
            // Administrators.
            WinAuthUserStore.SetUser(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "EvriVio", "Server Manager 2022", "Users.xml"), user, null, password, "Administrators");
            string name = "Console test " + Guid.NewGuid().ToString("N").Substring(0, 8);
            var lockFile = Path.Combine(Path.GetTempPath(), $"sms-test-{Guid.NewGuid():N}.lock");
            // Starts the service process; the outer finally stops it with the same lock file even
            // if the test fails.
            var process = Service.ServiceStartTests.Start(lockFile, new System.Text.StringBuilder());
            try
            {
                // A separate client signs in and creates the template through the service's
                // templates object, so the console finds it on connect.
                var (client, roap, templates) = Service.ServiceStartTests.SignIn(user, password);
                await roap.InvokeMethodAsync(templates, "Create", new object[] { this, new TemplateModel(TemplateTypes.DirectorySize) { Name = name } });

                var vm = MainViewModel.CreateInstance(new string[0], new Logger());
                await vm.Connect(new IpcServerModel { Name = "local", Host = "127.0.0.1", Port = 21843, User = user, Pswd = password });
                try
                {
                    // Find flattens the whole templates tree, because the created template may be
                    // nested below the root.
                    var template = Find(vm.TemplateVMs).OfType<TemplateViewModel>().Single(t => t.Name == name);
                    Assert.True(template.Enabled);
                    await template.MenuItemVMs.First().Execute();
                    Assert.False(template.Enabled);
                    // Reads the templates back through the separate client to confirm that the
                    // service's state changed.
                    var models = (TemplateModel[])await roap.InvokeMethodAsync(templates, "Read", new object[] { this });
                    Assert.False(models.Single(t => t.Name == name).ExecutionEnabledModel.Enabled);
                }
                finally
                {
                    // The console and the client are closed before the process is stopped in the
                    // outer finally.
                    await vm.CloseAsync();
                    client.Close();
                }
            }
            finally
            {
                Service.ServiceStartTests.Stop(process, lockFile);
            }
        }

        /// <summary>
        /// Visits the tree depth first: the node itself, then each child's subtree in order.
        /// </summary>
        private static IEnumerable<TreeNodeViewModel> Find(TreeNodeViewModel node) => new[] { node }.Concat(node.Children.SelectMany(Find));

        [Fact]
        public async Task Connect_WithAWrongPassword_IsRefused()
        {
            var vm = MainViewModel.CreateInstance(new string[0], new Logger());
            // The refused sign-in surfaces as SecurityException, so ConnectRetrying does not retry
            // it.
            var ex = await Assert.ThrowsAsync<SecurityException>(() => ConnectRetrying(vm, Server("wrong")));
            Assert.Equal(Resources.ERROR_ACCESS_DENIED, ex.Message);
            // A refused connection leaves the console disconnected.
            Assert.False(vm.IsConnected);
        }
    }
}
