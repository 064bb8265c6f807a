/*
 * Two end-to-end tests run the service as a separate process and drive it over the remote object
 * access protocol. The first test plays the agent itself: it connects with a client, calls Hello,
 * Inventory and KeepAlive on the agent server object, then signs in as an administrator and reads
 * the host and its inventory back. The second test starts the built agent executable against the
 * service, with two agent templates assigned to this machine's host, and polls for their results.
 * It then stops the service and watches the agent's log file for the connection failure. Both
 * tests build user names, host or template names and lock files from fresh GUIDs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Diagnostics;
using System.Text;
using System.Threading;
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
    /// An agent signs in as "anonymous", says hello to the agent server object for its host
    /// and sends its inventory; the service then lists the host with that inventory.
    /// </summary>
    [Collection("Service")]
    public class AgentServerTests
    {
        /// <summary>
        /// The agent is played here by the client library rather than the agent executable, so only
        /// the service process is started.
        /// </summary>
        [Fact]
        public async Task HelloListsTheAgentsHost()
        {
            var usersFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "EvriVio", "Server Manager 2022", "Users.xml");
            // Format "N" gives 32 hex digits with no hyphens, so the user is "agt" plus 8 digits
            // and the password is the full 32.
            string user = "agt" + Guid.NewGuid().ToString("N").Substring(0, 8), password = Guid.NewGuid().ToString("N");
            // Stores the name the agent signs in with at Authenticate, with no password given.
            WinAuthUserStore.SetUser(usersFile, "anonymous", null, null);
            // The administrator used by SignIn below to read the host list.
            WinAuthUserStore.SetUser(usersFile, user, null, password, "Administrators");
            string hostName = "agent-" + Guid.NewGuid().ToString("N").Substring(0, 8);

            // The same lock file path must be passed to Stop in the finally block.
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
                // Initialize takes keys of the protocols dictionary; authentication is done before
                // protocols 1 and 16 are initialized.
                var auth = (WinAuthProtocolClient)agent.Initialize(2);
                auth.Authenticate("anonymous");
                Assert.True(auth.IsAuthenticated);
                agent.Initialize(1);
                var roap = (RemoteObjectAccessProtocolClient)agent.Initialize(16);
                // Single throws unless exactly one exported interface has this id, which makes a
                // missing or duplicated object fail here.
                var oid = roap.GetInterfaceDefinitions().Single(d => d.ObjectInterface.Id == "856D98CA752243AAB8DB2311F6293E71");

                // Hello takes the caller, then the address, the host name and the host name with
                // ".local" appended, the program name and a version string.
                var response = (HelloResponseModel)await roap.InvokeMethodAsync(oid, "Hello", new object[] { this, "127.0.0.1", hostName, hostName + ".local", "ServerManagerAgent", "0.0.0.0" });
                Assert.False(string.IsNullOrEmpty(response.Version));
                Assert.True(response.Inventory);
                // The host is new and nothing is assigned to it, so no templates are expected.
                Assert.Empty(response.Templates);
                await roap.InvokeMethodAsync(oid, "Inventory", new object[] { this, new HostInventoryModel { OSVersion = "Linux test" } });
                // The response of KeepAlive is read as a HelloResponseModel, and its KeepAlive
                // flag is expected to be false.
                Assert.False(((HelloResponseModel)await roap.InvokeMethodAsync(oid, "KeepAlive", new object[] { this })).KeepAlive);
                // The agent connection is closed before the console connection is opened.
                agent.Close();

                // SignIn returns the client, its object access protocol and the templates
                // interface; the third is not needed here.
                var (client, console, _) = ServiceStartTests.SignIn(user, password);
                var hosts = console.GetInterfaceDefinitions().Single(d => d.ObjectInterface.Id == "5B0E60D6C1A94B0C9B1B3F8E2A7D4C11");
                // The random host name picks out this test's host, and Single fails if Hello
                // listed it twice.
                var host = ((HostModel[])await console.InvokeMethodAsync(hosts, "Read", new object[] { this })).Single(h => h.Name == hostName);
                var inventory = (HostInventoryModel)await console.InvokeMethodAsync(hosts, "GetInventory", new object[] { this, host.Id });
                Assert.Equal("Linux test", inventory.OSVersion);
                Assert.NotNull(inventory.LastConnection);
                client.Close();
            }
            finally
            {
                // Runs even when an assertion fails, so the service process is stopped in every
                // case.
                ServiceStartTests.Stop(process, lockFile);
            }
        }

        /// <summary>
        /// The agent must already be built in the Debug net48 output beside the other projects
        /// under RootDirectory.
        /// </summary>
        private static string AgentDirectory => Path.Combine(ServiceStartTests.RootDirectory, "001_ServerManagerAgent", "bin", "Debug", "net48");

        private static string AgentLog => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Server Manager Agent 2022", "Logs", "Agent.log");

        /// <summary>What the agent logged since the given length of its log.</summary>
        private static string AgentLogSince(long length)
        {
            // Sharing ReadWrite and Delete lets the running agent go on writing to the log while
            // it is read.
            using (var stream = new FileStream(AgentLog, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            {
                // If the log is now shorter than the saved length, reading starts at its end. For
                // example, a saved length of 5000 against a 1200-byte log starts at 1200, so only
                // text added later is returned.
                stream.Position = Math.Min(length, stream.Length);
                return new StreamReader(stream).ReadToEnd();
            }
        }

        /// <summary>
        /// A log that does not exist yet counts as length 0, so AgentLogSince later reads it from
        /// the start.
        /// </summary>
        private static long AgentLogLength => File.Exists(AgentLog) ? new FileInfo(AgentLog).Length : 0;

        /// <summary>Starts the agent as README says (it logs to its log file).</summary>
        private static Process StartAgent(string lockFile) => ServiceStartTests.Launch(Path.Combine(AgentDirectory, "ServerManagerAgent.exe"), lockFile, line => { });

        /// <summary>
        /// The agent, started as README says with the service running: its hello makes this machine a host; a
        /// directory-size template and a text-log template assigned to that host run on the agent, and their
        /// result and log lines reach the service. With the service stopped the agent logs the failure.
        /// </summary>
        [Fact]
        public async Task TheAgentRunsItsTemplatesAndTheServiceKeepsTheirResults()
        {
            var usersFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "EvriVio", "Server Manager 2022", "Users.xml");
            string user = "agt" + Guid.NewGuid().ToString("N").Substring(0, 8), password = Guid.NewGuid().ToString("N");
            WinAuthUserStore.SetUser(usersFile, "anonymous", null, null);
            WinAuthUserStore.SetUser(usersFile, user, null, password, "Administrators");
            string name = "agent test " + Guid.NewGuid().ToString("N").Substring(0, 8);
            // The folder name swaps spaces for dashes.
            var folder = Path.Combine(Path.GetTempPath(), name.Replace(' ', '-'));
            Directory.CreateDirectory(folder);
            File.WriteAllBytes(Path.Combine(folder, "a.bin"), new byte[3000]);
            var logFile = Path.Combine(folder, "app.log");
            // The two lines with CRLF take 12 and 13 bytes, so the folder holds 3000 + 25 = 3025
            // bytes.
            File.WriteAllText(logFile, "first line\r\nsecond line\r\n");

            var lockFile = Path.Combine(Path.GetTempPath(), $"sms-test-{Guid.NewGuid():N}.lock");
            // The agent gets its own lock file, separate from the service's.
            var agentLock = Path.Combine(Path.GetTempPath(), $"agent-test-{Guid.NewGuid():N}.lock");
            var process = ServiceStartTests.Start(lockFile, new StringBuilder());
            // Declared before the try so the finally block can tell what was made.
            Process agent = null;
            HostModel host = null;
            var templateIds = new List<uint>();
            var (client, roap, templates) = ServiceStartTests.SignIn(user, password);
            var hosts = roap.GetInterfaceDefinitions().Single(d => d.ObjectInterface.Id == "5B0E60D6C1A94B0C9B1B3F8E2A7D4C11");
            var monitors = roap.GetInterfaceDefinitions().Single(d => d.ObjectInterface.Id == "CD56E278DCDF43A692AD9E20C383F192");
            var logs = roap.GetInterfaceDefinitions().Single(d => d.ObjectInterface.Id == "7A738BDEB9B54565AD2607F7F38BC1D6");
            var providers = roap.GetInterfaceDefinitions().Single(d => d.ObjectInterface.Id == "C76BED8F7B7A4011AC6029E12B32A9B9");
            var schedules = roap.GetInterfaceDefinitions().Single(d => d.ObjectInterface.Id == "E7372729096D4D80A2BDAB93E1C830EE");
            ScheduleModel schedule = null;
            try
            {
                // The started agent runs on this machine, so its hello names this host. An
                // existing host of that name is reused, and otherwise one is created.
                var hostName = Dns.GetHostName();
                host = ((HostModel[])await roap.InvokeMethodAsync(hosts, "Read", new object[] { this })).SingleOrDefault(h => h.Name == hostName)
                    ?? (HostModel)await roap.InvokeMethodAsync(hosts, "Create", new object[] { this, new HostModel(hostName) });

                // A one-minute schedule, so the templates soon become due.
                schedule = (ScheduleModel)await roap.InvokeMethodAsync(schedules, "Create", new object[] { this, new ScheduleModel { Name = name, FixedModel = new FixedScheduleModel { FrequencyType = FrequencyTypes.MinuteIncrements, EveryXMinutes = 1 } } });
                var sizeItem = new DirectorySizeMonitorItemModel(folder);
                // A warning is set for a size greater than 2 KB, which the 3025-byte folder
                // exceeds.
                sizeItem.WarningSizeModel = new DiskMonitorSizeModel { MaxEnabled = true, MaxOperandType = OperandTypes.GreaterThan, MaxThreshold = 2, MaxUnits = SizeThresholdUnitTypes.KB };
                var sizeModel = new DirectorySizeMonitorAgentModel();
                sizeModel.ItemModels.Add(sizeItem);
                var textModel = new TextLogConsolidationModel();
                textModel.ItemModels.Add(new TextLogConsolidationItemModel { Mask = Path.Combine(folder, "*.log") });
                foreach (var (type, typeModel) in new (TemplateTypes, BaseModel)[]
                {
                    (TemplateTypes.DirectorySize, sizeModel),
                    (TemplateTypes.LogConsolidation, new LogConsolidationModel { LogType = LogTypes.TextLogs, TypeModel = textModel }),
                })
                {
                    var template = (TemplateModel)await roap.InvokeMethodAsync(templates, "Create", new object[] { this, new TemplateModel(type) { Name = name + " " + type, IsAgentTemplate = true, TypeModel = (BaseTemplateTypeModel)typeModel, SchedulesModel = new SchedulesModel { ScheduleId = schedule.Id } } });
                    // Ids are kept in creation order, so templateIds[0] is the directory-size
                    // template used below.
                    templateIds.Add(template.Id);
                    Assert.True((bool)await roap.InvokeMethodAsync(hosts, "AssignTemplateToHost", new object[] { this, host.Id, template.Id }));
                }

                // The agent gets the templates that are due when it says hello; by then the service's
                // minute timer has also set up the text-log template's state.
                await SyslogSnmpTests.Poll(async () => (MonitorStatusModel)await roap.InvokeMethodAsync(monitors, "GetStatus", new object[] { this, new[] { host.Id, templateIds[0] } }),
                    s => s.NextTimeToExecute <= DateTime.Now.AddSeconds(-5), "the directory size template to be due", 90);
                // The agent starts only after the directory-size template has been due for at
                // least five seconds, so its hello receives the template.
                agent = StartAgent(agentLock);

                var size = await SyslogSnmpTests.Poll(async () => (SResultModel[])await roap.InvokeMethodAsync(monitors, "GetResultModels", new object[] { this, host.Id, templateIds[0] }),
                    r => r.Any(i => i?.ResultModel is DirectorySizeMonitorItemResultModel), "a directory size result", 90);
                var sizeResult = (DirectorySizeMonitorItemResultModel)size.Single().ResultModel;
                // 3000 bytes of a.bin plus 25 bytes of app.log give 3025, which is above the 2 KB
                // threshold, hence Warning.
                Assert.Equal((3025ul, ResultState.Warning), (sizeResult.DirectorySize, sizeResult.State));

                // First takes the first provider whose role is Primary; that is the store queried
                // for the text log.
                var primary = ((DataProviderModel[])await roap.InvokeMethodAsync(providers, "Read", new object[] { this })).First(p => p.TypeModel.Role == DataProviderRoleTypes.Primary);
                // The rows are looked up by provider, host name, the template's mask and the log
                // file path; polling stops once both lines are present.
                var lines = await SyslogSnmpTests.Poll(async () => (TableReadResponse)await roap.InvokeMethodAsync(logs, "GetTextLogTable", new object[] { this, primary.Id, hostName, textModel.ItemModels[0].Mask, logFile, new TextLogReaderParams { PageType = LogViewerPageTypes.Entries, XPerPage = 100 }, false }),
                    r => r?.DataTable?.Rows.Count == 2, "the log lines in the store", 90);
                // The newest entry comes first, so "second line" precedes "first line". Each row
                // contributes the one string cell ending in " line".
                Assert.Equal(new[] { "second line", "first line" }, lines.DataTable.Rows.Select(r => r.Cells.OfType<string>().Single(c => c.EndsWith(" line"))));
            }
            finally
            {
                // Templates and the schedule are deleted through roap, so this has to happen
                // before client.Close. The host is left in place, since it may have existed before
                // the test.
                foreach (var id in templateIds)
                    await roap.InvokeMethodAsync(templates, "Delete", new object[] { this, id });
                if (schedule != null)
                    await roap.InvokeMethodAsync(schedules, "Delete", new object[] { this, schedule.Id });
                client.Close();
                // The agent is null when the test failed before StartAgent.
                if (agent != null)
                    ServiceStartTests.Stop(agent, agentLock);
                ServiceStartTests.Stop(process, lockFile);
                Directory.Delete(folder, true);
            }

            // With no service the agent logs why it could not connect, and tries again later.
            var logLength = AgentLogLength;
            // The service is stopped by now, and the same agent lock path is used again for the
            // second run.
            agent = StartAgent(agentLock);
            try
            {
                // Only log text written after logLength is searched, so an older failure line in
                // the log cannot satisfy the poll.
                await SyslogSnmpTests.Poll(() => Task.FromResult(AgentLogSince(logLength)), o => o.Contains("Connection refused"), "the agent to log the failure", 90);
            }
            finally
            {
                ServiceStartTests.Stop(agent, agentLock);
            }
        }
    }
}
