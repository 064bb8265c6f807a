using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using ServerManagerLibrary;
using XPlatform.Client;
using XPlatformShared;
using XPlatformShared.Configuration;
using XPlatformShared.Protocols;
using XPlatformShared.Protocols.KeepAlive;
using XPlatformShared.Protocols.WinAuth;
using XPlatformWindowsShared.Protocols;
using Xunit;

namespace ServerManager.Tests.Service
{
    /// <summary>
    /// Issue 13: an agent signs in as "anonymous", says hello to the agent server object for its host
    /// and sends its inventory; the service then lists the host with that inventory.
    /// </summary>
    [Collection("Service")]
    public class AgentServerTests
    {
        [Fact]
        public async Task HelloListsTheAgentsHost()
        {
            var usersFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "EvriVio", "Server Manager 2022", "Users.xml");
            string user = "agt" + Guid.NewGuid().ToString("N").Substring(0, 8), password = Guid.NewGuid().ToString("N");
            WinAuthUserStore.SetUser(usersFile, "anonymous", null, null);
            WinAuthUserStore.SetUser(usersFile, user, null, password, "Administrators");
            string hostName = "agent-" + Guid.NewGuid().ToString("N").Substring(0, 8);

            var lockFile = Path.Combine(Path.GetTempPath(), $"sms-test-{Guid.NewGuid():N}.lock");
            var process = ServiceStartTests.Start(lockFile, new StringBuilder());
            try
            {
                // As the agent's Controller.Connect does: protocols 1, 2 and 16, signed in by name.
                var protocols = new Dictionary<ushort, ProtocolConfiguration>
                {
                    { 1, new ProtocolConfiguration(1, typeof(KeepAliveProtocol)) },
                    { 2, new ProtocolConfiguration(2, typeof(WinAuthProtocolClient)) },
                    { 16, new ProtocolConfiguration(16, typeof(RemoteObjectAccessProtocolClient)) },
                };
                BaseClient agent = new Client(new ServerConfiguration { Host = "127.0.0.1", Port = 21843 }, protocols, new Logger(), true);
                agent.Connect();
                var auth = (WinAuthProtocolClient)agent.Initialize(2);
                auth.Authenticate("anonymous");
                Assert.True(auth.IsAuthenticated);
                agent.Initialize(1);
                var roap = (RemoteObjectAccessProtocolClient)agent.Initialize(16);
                var oid = roap.GetInterfaceDefinitions().Single(d => d.ObjectInterface.Id == "856D98CA752243AAB8DB2311F6293E71");

                var response = (HelloResponseModel)await roap.InvokeMethodAsync(oid, "Hello", new object[] { this, "127.0.0.1", hostName, hostName + ".local", "ServerManagerAgent", "0.0.0.0" });
                Assert.False(string.IsNullOrEmpty(response.Version));
                Assert.True(response.Inventory);
                Assert.Empty(response.Templates);
                await roap.InvokeMethodAsync(oid, "Inventory", new object[] { this, new HostInventoryModel { OSVersion = "Linux test" } });
                Assert.False(((HelloResponseModel)await roap.InvokeMethodAsync(oid, "KeepAlive", new object[] { this })).KeepAlive);
                agent.Close();

                var (client, console, _) = ServiceStartTests.SignIn(user, password);
                var hosts = console.GetInterfaceDefinitions().Single(d => d.ObjectInterface.Id == "5B0E60D6C1A94B0C9B1B3F8E2A7D4C11");
                var host = ((HostModel[])await console.InvokeMethodAsync(hosts, "Read", new object[] { this })).Single(h => h.Name == hostName);
                var inventory = (HostInventoryModel)await console.InvokeMethodAsync(hosts, "GetInventory", new object[] { this, host.Id });
                Assert.Equal("Linux test", inventory.OSVersion);
                Assert.NotNull(inventory.LastConnection);
                client.Close();
            }
            finally
            {
                ServiceStartTests.Stop(process, lockFile);
            }
        }
    }
}
