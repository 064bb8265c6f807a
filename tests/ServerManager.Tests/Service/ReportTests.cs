/*
 * Integration tests that start the service as a separate process, sign in through a remote object
 * access client, and build hosts, reports, File actions, templates and schedules through the
 * service's objects. They then check what the reports produce: either the files written by a
 * report's completion actions or the report's status. Each test creates its own administrator,
 * lock file and output buffer before starting the service. Objects are created inside try and
 * deleted in finally through Delete, which skips anything never made. The client is closed and the
 * service stopped before temporary folders and stores are removed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using ServerManagerLibrary;
using XPlatform.Client;
using XPlatformShared.Data;
using XPlatformShared.Protocols;
using XPlatformWindowsShared.Protocols;
using Xunit;

namespace ServerManager.Tests.Service
{
    /// <summary>
    /// Reports made through the service's reports object, run on demand or on their
    /// schedule; their File actions write the exports (Html, Csv, Txt, Pdf) that the tests read.
    /// </summary>
    [Collection("Service")]
    public class ReportTests
    {
        /// <summary>
        /// Interface ids of the service's hosts, reports, actions and schedules objects; Object
        /// resolves each one against the definitions the signed-in client receives, and Delete
        /// takes one to choose which object a delete goes to.
        /// </summary>
        private const string HOSTS = "5B0E60D6C1A94B0C9B1B3F8E2A7D4C11";
        private const string REPORTS = "8D2F3A41E0C64E7A9F5B12C7D8E9A302";
        private const string ACTIONS = "5EA4F3EEFB7C47CFB807AB65FBF65149";
        private const string SCHEDULES = "E7372729096D4D80A2BDAB93E1C830EE";

        /// <summary>
        /// Format "N" has no hyphens, so the suffix is the first 8 hex digits of a new GUID; names,
        /// folders and accounts from repeated runs therefore never collide with leftovers in the
        /// service's stores.
        /// </summary>
        private static string Unique(string prefix) => prefix + Guid.NewGuid().ToString("N").Substring(0, 8);

        /// <summary>
        /// Writes a fresh account with a random 32-hex-digit password into the service's user store
        /// file under the common application data folder, in the Administrators group, so each test
        /// signs in with full rights and its own credentials.
        /// </summary>
        private static (string, string) CreateUser()
        {
            string user = Unique("rpt"), password = Guid.NewGuid().ToString("N");
            WinAuthUserStore.SetUser(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "EvriVio", "Server Manager 2022", "Users.xml"), user, null, password, "Administrators");
            return (user, password);
        }

        /// <summary>
        /// Single throws when no definition, or more than one, carries the id, so a missing object
        /// fails the test where it is used; the definitions are fetched again on every call rather
        /// than cached.
        /// </summary>
        private static ObjectInterfaceDefinition Object(RemoteObjectAccessProtocolClient roap, string id) => roap.GetInterfaceDefinitions().Single(d => d.ObjectInterface.Id == id);

        /// <summary>One File action per export, writing to folder/name.extension.</summary>
        private async Task<List<ActionModel>> CreateFileActions(RemoteObjectAccessProtocolClient roap, string folder, string name, params string[] extensions)
        {
            // Each extension gets its own action, and the order of the returned list follows the
            // order of the extensions passed.
            var actions = new List<ActionModel>();
            foreach (var extension in extensions)
            {
                // The name joins prefix, extension and a unique suffix, e.g. "duplicates-html-"
                // plus 8 hex digits, while the target file is folder\duplicates.html; the format
                // is then chosen by that extension.
                var model = new ActionModel(ActionTypes.File) { Name = Unique(name + "-" + extension + "-") };
                ((FileActionModel)model.TypeModel).FileName = Path.Combine(folder, name + "." + extension);
                // Create returns the stored action, whose Id is the one a report's completion list
                // must refer to.
                actions.Add((ActionModel)await roap.InvokeMethodAsync(Object(roap, ACTIONS), "Create", new object[] { this, model }));
            }
            return actions;
        }

        /// <summary>Waits for the export file to be written; its text, or a failure with the service's output.</summary>
        private static string ReadExport(string fileName, StringBuilder output, int seconds = 60)
        {
            // The deadline is taken from the wall clock, and the file is checked again every 250
            // ms until it passes (60 seconds unless the caller gives more).
            var until = DateTime.Now.AddSeconds(seconds);
            while (DateTime.Now < until)
            {
                try
                {
                    // The export is read once it has been written and stays the same for a moment.
                    if (File.Exists(fileName) && new FileInfo(fileName).Length > 0)
                    {
                        // The text is read twice, 500 ms apart, and counts only when both reads
                        // agree, so a file still being written is not returned half done.
                        var text = File.ReadAllText(fileName);
                        Thread.Sleep(500);
                        if (text == File.ReadAllText(fileName))
                            return text;
                    }
                }
                catch (IOException)
                {
                }
                // An IOException, such as the file still being open for writing, is ignored and
                // the poll simply tries again.
                Thread.Sleep(250);
            }
            // On timeout the failure message carries everything in the service's output buffer;
            // the buffer is locked while it is formatted into the message.
            lock (output)
                Assert.True(false, $"{fileName} was not written:\n{output}");
            return null;
        }

        /// <summary>
        /// A duplicate-files report over a folder the test fills, run on demand: every export lists
        /// exactly the files that match by name, size and contents, and none of the others.
        /// </summary>
        [Fact]
        public async Task DuplicateFilesReportOnDemandExportsExactlyTheDuplicates()
        {
            var (user, password) = CreateUser();
            var folder = Path.Combine(Path.GetTempPath(), Unique("rpt-dup-"));
            var exports = Path.Combine(folder, "exports");
            // Two sibling folders under data give the report two places for the same file name.
            Directory.CreateDirectory(Path.Combine(folder, "data", "a"));
            Directory.CreateDirectory(Path.Combine(folder, "data", "b"));
            // The two twin.txt files share name, size and contents, so they are the only pair that
            // should be reported.
            File.WriteAllText(Path.Combine(folder, "data", "a", "twin.txt"), "same contents");
            File.WriteAllText(Path.Combine(folder, "data", "b", "twin.txt"), "same contents");
            // Same name and size as each other but other contents: not duplicates.
            File.WriteAllText(Path.Combine(folder, "data", "a", "lookalike.txt"), "contents one");
            // "contents one" and "contents two" are both 12 characters, so name and size match and
            // only the contents hash can tell these apart.
            File.WriteAllText(Path.Combine(folder, "data", "b", "lookalike.txt"), "contents two");
            // Same contents under another name: not duplicates either.
            File.WriteAllText(Path.Combine(folder, "data", "b", "single.txt"), "same contents");

            // A per-test lock file, handed to both Start and Stop, which is removed again by the
            // final Stop.
            var lockFile = Path.Combine(Path.GetTempPath(), $"sms-test-{Guid.NewGuid():N}.lock");
            var output = new StringBuilder();
            var process = ServiceStartTests.Start(lockFile, output);
            var (client, roap, _) = ServiceStartTests.SignIn(user, password);
            // Declared before try and left null or empty, so the finally block deletes only what
            // was actually created.
            HostModel host = null;
            ReportModel report = null;
            var actions = new List<ActionModel>();
            try
            {
                actions = await CreateFileActions(roap, exports, "duplicates", "html", "csv", "txt", "pdf");
                host = (HostModel)await roap.InvokeMethodAsync(Object(roap, HOSTS), "Create", new object[] { this, new HostModel(Unique("rpt-host-")) });
                // Turning on the contents hash is what keeps the lookalike pair out; matching on
                // name and size alone would list it.
                var typeModel = new DuplicateFilesReportModel { MatchContentsHash = true };
                // Recurse is needed because the files sit in the a and b subfolders, not in data
                // itself.
                typeModel.ItemModels.Add(new DirectoryItemModel(Path.Combine(folder, "data")) { Recurse = true });
                // Three text columns, each named by its key, decide which fields the exports show.
                foreach (var key in new[] { "FILENAME", "DIRECTORY", "SIZE" })
                    typeModel.ColumnsModel.Columns.Add(new ColumnModel(key, DataTableDataTypes.Text, true) { Name = key });
                report = new ReportModel(ReportTypes.DuplicateFiles) { Name = Unique("Duplicates "), TypeModel = typeModel };
                // The report's completion list holds the ids of the four File actions, so each run
                // writes all four exports.
                report.OnCompleteActionIdsModel.Ids.AddRange(actions.Select(a => a.Id));
                report = (ReportModel)await roap.InvokeMethodAsync(Object(roap, REPORTS), "Create", new object[] { this, report });
                // A report does its work through the hosts it is assigned to, so the assignment
                // must succeed before Execute.
                Assert.True((bool)await roap.InvokeMethodAsync(Object(roap, HOSTS), "AssignReportToHost", new object[] { this, host.Id, report.Id }));

                // Execute takes an array of report ids and the exports appear later, which is why
                // each one is read through the polling ReadExport.
                await roap.InvokeMethodAsync(Object(roap, REPORTS), "Execute", new object[] { this, new[] { report.Id } });

                foreach (var extension in new[] { "html", "csv", "txt", "pdf" })
                {
                    var text = ReadExport(Path.Combine(exports, "duplicates." + extension), output);
                    // The host is a Windows host: the report joins its folders with its separator, '\' (escaped again in the PDF).
                    Assert.Matches(Regex.Escape(Path.Combine(folder, "data")) + @"\\+a", text);
                    Assert.Matches(Regex.Escape(Path.Combine(folder, "data")) + @"\\+b", text);
                    // Splitting on "twin.txt" gives one more piece than there are matches, so
                    // Length - 1 == 2 means exactly two mentions, one per folder.
                    Assert.Equal(2, text.Split(new[] { "twin.txt" }, StringSplitOptions.None).Length - 1);
                    Assert.DoesNotContain("lookalike.txt", text);
                    Assert.DoesNotContain("single.txt", text);
                }
            }
            finally
            {
                // The report is deleted before the host it is assigned to and before the actions
                // it refers to; each delete ignores its own failure.
                await Delete(roap, REPORTS, report?.Id);
                await Delete(roap, HOSTS, host?.Id);
                foreach (var action in actions)
                    await Delete(roap, ACTIONS, action.Id);
                client.Close();
                ServiceStartTests.Stop(process, lockFile);
                // Deletes the whole temporary tree, exports included, after the service has been
                // stopped.
                Directory.Delete(folder, true);
            }
        }

        /// <summary>
        /// Running a report the service does not hold fails for the caller; a duplicate-files
        /// report over a folder that is not there ends in error, unless it is told to ignore
        /// missing folders (the state read back through the reports object).
        /// </summary>
        [Fact]
        public async Task ReportOverAMissingFolderEndsInErrorUnlessIgnored()
        {
            var (user, password) = CreateUser();
            var missing = Path.Combine(Path.GetTempPath(), Unique("rpt-missing-"));

            var lockFile = Path.Combine(Path.GetTempPath(), $"sms-test-{Guid.NewGuid():N}.lock");
            var output = new StringBuilder();
            var process = ServiceStartTests.Start(lockFile, output);
            var (client, roap, _) = ServiceStartTests.SignIn(user, password);
            HostModel host = null;
            var reports = new List<ReportModel>();
            try
            {
                // uint.MaxValue is used as an id no report in the service has, and any exception
                // type is accepted as the failure.
                await Assert.ThrowsAnyAsync<Exception>(() => roap.InvokeMethodAsync(Object(roap, REPORTS), "Execute", new object[] { this, new[] { uint.MaxValue } }));

                host = (HostModel)await roap.InvokeMethodAsync(Object(roap, HOSTS), "Create", new object[] { this, new HostModel(Unique("rpt-host-")) });
                // The order matters: the first report does not ignore missing folders and the
                // second does, matching states[0] and states[1] below.
                foreach (var ignore in new[] { false, true })
                {
                    var typeModel = new DuplicateFilesReportModel { IgnoreFileSystemNotFoundErrors = ignore };
                    // The folder under this name is never created, so the report's only item
                    // points at nothing.
                    typeModel.ItemModels.Add(new DirectoryItemModel(missing));
                    var report = (ReportModel)await roap.InvokeMethodAsync(Object(roap, REPORTS), "Create", new object[] { this, new ReportModel(ReportTypes.DuplicateFiles) { Name = Unique("Missing "), TypeModel = typeModel } });
                    reports.Add(report);
                    Assert.True((bool)await roap.InvokeMethodAsync(Object(roap, HOSTS), "AssignReportToHost", new object[] { this, host.Id, report.Id }));
                    await roap.InvokeMethodAsync(Object(roap, REPORTS), "Execute", new object[] { this, new[] { report.Id } });
                }

                var states = new List<ResultState>();
                foreach (var report in reports)
                {
                    MonitorStatusModel status = null;
                    var until = DateTime.Now.AddSeconds(60);
                    // GetStatus is polled every 250 ms for up to 60 seconds until the report has a
                    // last execution time and is no longer running, so an earlier or still-running
                    // state is not read.
                    while (DateTime.Now < until)
                    {
                        status = (MonitorStatusModel)await roap.InvokeMethodAsync(Object(roap, REPORTS), "GetStatus", new object[] { this, new[] { report.Id } });
                        if (status.LastTimeExecuted != null && !status.IsRunning)
                            break;
                        await Task.Delay(250);
                    }
                    states.Add(status.SResultModel.State);
                }
                // Without the ignore flag the missing folder ends the report in error, while with
                // it the same report finishes OK.
                Assert.Equal(ResultState.Error, states[0]);
                Assert.Equal(ResultState.OK, states[1]);
            }
            finally
            {
                foreach (var report in reports)
                    await Delete(roap, REPORTS, report.Id);
                await Delete(roap, HOSTS, host?.Id);
                client.Close();
                ServiceStartTests.Stop(process, lockFile);
            }
        }

        /// <summary>
        /// A summary report on a schedule of a few seconds, over a host whose agent has sent the
        /// results of its two monitors (one OK, one in error): its exports list each monitor with
        /// its status and message.
        /// </summary>
        [Fact]
        public async Task SummaryReportOnItsScheduleListsEachMonitorsStatus()
        {
            var (user, password) = CreateUser();
            var folder = Path.Combine(Path.GetTempPath(), Unique("rpt-sum-"));
            string hostName = Unique("rpt-agent-");

            var lockFile = Path.Combine(Path.GetTempPath(), $"sms-test-{Guid.NewGuid():N}.lock");
            var output = new StringBuilder();
            var process = ServiceStartTests.Start(lockFile, output);
            var (client, roap, templates) = ServiceStartTests.SignIn(user, password);
            HostModel host = null;
            ReportModel report = null;
            ScheduleModel schedule = null;
            var created = new List<TemplateModel>();
            var actions = new List<ActionModel>();
            try
            {
                // The agent's hello creates the host; Read then lists all hosts, and Single picks
                // the one whose unique name the hello sent.
                var (agent, agentServer) = await AgentHello(hostName);
                host = ((HostModel[])await roap.InvokeMethodAsync(Object(roap, HOSTS), "Read", new object[] { this })).Single(h => h.Name == hostName);
                // One OK and one error result with unique messages, so each can be found in the
                // export on its own line.
                var results = new[] { new ResultModel(ResultState.Ok, Unique("all fine ")), new ResultModel(ResultState.Error, Unique("folder missing ")) };
                foreach (var result in results)
                {
                    // Each result gets its own agent template of the DirectorySize type, assigned
                    // to the host before the agent reports on it.
                    var template = new TemplateModel(TemplateTypes.DirectorySize) { Name = Unique("size "), IsAgentTemplate = true, TypeModel = new DirectorySizeMonitorModel() };
                    template = (TemplateModel)await roap.InvokeMethodAsync(templates, "Create", new object[] { this, template });
                    created.Add(template);
                    Assert.True((bool)await roap.InvokeMethodAsync(Object(roap, HOSTS), "AssignTemplateToHost", new object[] { this, host.Id, template.Id }));
                    // The agent sends the result for that template id as if its monitor had run,
                    // so the host carries both states before the report is made.
                    await agent.InvokeMethodAsync(agentServer, "ExecuteMonitorAsync", new object[] { this, template.Id, new SResultModel(result) });
                }

                actions = await CreateFileActions(roap, folder, "summary", "csv", "html");
                // A fixed schedule of every 3 seconds; the report is never executed by hand and
                // runs only when the schedule fires.
                schedule = new ScheduleModel { Name = Unique("Every 3 seconds ") };
                schedule.FixedModel.FrequencyType = FrequencyTypes.EveryXSeconds;
                schedule.FixedModel.EveryXSeconds = 3;
                schedule = (ScheduleModel)await roap.InvokeMethodAsync(Object(roap, SCHEDULES), "Create", new object[] { this, schedule });
                report = new ReportModel(ReportTypes.Summary) { Name = Unique("Summary ") };
                report.SchedulesModel.ScheduleId = schedule.Id;
                report.OnCompleteActionIdsModel.Ids.AddRange(actions.Select(a => a.Id));
                report = (ReportModel)await roap.InvokeMethodAsync(Object(roap, REPORTS), "Create", new object[] { this, report });
                Assert.True((bool)await roap.InvokeMethodAsync(Object(roap, HOSTS), "AssignReportToHost", new object[] { this, host.Id, report.Id }));

                foreach (var extension in new[] { "csv", "html" })
                {
                    // 90 seconds leaves room for the schedule to fire and the actions to write;
                    // the text is split on '\n' to test line by line.
                    var lines = ReadExport(Path.Combine(folder, "summary." + extension), output, 90).Split('\n');
                    Assert.Contains(lines, l => l.Contains(hostName));
                    for (int i = 0; i < results.Length; i++)
                        Assert.Contains(lines, l => l.Contains(created[i].Name) && l.Contains(results[i].State.ToString()) && l.Contains(results[i].Message));
                }
            }
            finally
            {
                await Delete(roap, REPORTS, report?.Id);
                await Delete(roap, HOSTS, host?.Id);
                foreach (var template in created)
                    await Delete(roap, ServerManagerLibrary.TemplatesViewModel.OBJECT_ID, template.Id);
                await Delete(roap, SCHEDULES, schedule?.Id);
                foreach (var action in actions)
                    await Delete(roap, ACTIONS, action.Id);
                client.Close();
                ServiceStartTests.Stop(process, lockFile);
                // The folder exists only if the report's actions wrote into it, hence the check
                // before deleting.
                if (Directory.Exists(folder))
                    Directory.Delete(folder, true);
            }
        }

        /// <summary>An agent of the host signs in as "anonymous" and says hello, which makes the host.</summary>
        private async Task<(RemoteObjectAccessProtocolClient, ObjectInterfaceDefinition)> AgentHello(string hostName)
        {
            // Adds an "anonymous" account with no password and no group, so the agent can sign in
            // without credentials.
            WinAuthUserStore.SetUser(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "EvriVio", "Server Manager 2022", "Users.xml"), "anonymous", null, null);
            var (_, agent, _) = ServiceStartTests.SignIn("anonymous", null);
            var agentServer = Object(agent, "856D98CA752243AAB8DB2311F6293E71");
            await agent.InvokeMethodAsync(agentServer, "Hello", new object[] { this, "127.0.0.1", hostName, hostName + ".local", "ServerManagerAgent", "0.0.0.0" });
            return (agent, agentServer);
        }

        /// <summary>A 4625 (failed logon) or 4624 (logon) security event of the account, as Windows writes its insertion strings.</summary>
        private static CBEventLogEntry SecurityEntry(string host, int eventId, string account, DateTime time)
        {
            // Twenty-one "-" strings, with the account at index 5, "LAB" at index 6 and "3" at
            // index 10 for 4625 or at index 8 for any other id.
            var strings = Enumerable.Repeat("-", 21).ToArray();
            strings[5] = account;
            strings[6] = "LAB";
            strings[eventId == 4625 ? 10 : 8] = "3";
            var entry = new CBEventLogEntry
            {
                Host = host,
                EventIdentifier = (uint)eventId,
                Level = eventId == 4625 ? EvriVio.EventLogEntryType.FailureAudit : EvriVio.EventLogEntryType.SuccessAudit,
                Source = "Microsoft-Windows-Security-Auditing",
                InsertionStrings = strings,
            };
            entry.SetDateTime(time);
            return entry;
        }

        /// <summary>
        /// Failed logons of a host in the service's SQLite log store: a failed-logons report over
        /// that host, run on demand, counts them per user and leaves out the successful logon.
        /// </summary>
        [Fact]
        public async Task FailedLogonsReportCountsTheStoredFailuresPerUser()
        {
            var (user, password) = CreateUser();
            var folder = Path.Combine(Path.GetTempPath(), Unique("rpt-logon-"));
            string hostName = Unique("rpt-agent-"), alice = Unique("alice"), bob = Unique("bob"), carol = Unique("carol");

            var lockFile = Path.Combine(Path.GetTempPath(), $"sms-test-{Guid.NewGuid():N}.lock");
            var output = new StringBuilder();
            var process = ServiceStartTests.Start(lockFile, output);
            var (client, roap, _) = ServiceStartTests.SignIn(user, password);
            // Points at the primary SQLite log database in the service's common application data
            // "Log Databases" folder, the store the report reads.
            var primary = new SqliteDataProviderModel { Path = Path.Combine(CBPath.CommonApplicationDataPath, "Log Databases", "seltania.db") };
            HostModel host = null;
            ReportModel report = null;
            var actions = new List<ActionModel>();
            try
            {
                // This host is created directly rather than by an agent's hello, since only its
                // stored events matter.
                host = (HostModel)await roap.InvokeMethodAsync(Object(roap, HOSTS), "Create", new object[] { this, new HostModel(hostName) });
                // The host's security log, written to the service's primary log store (the SQLite
                // database its data providers object makes) by the store class the service uses.
                var now = DateTime.Now;
                // Four 4625 entries, three for the first account and one for the second, plus one
                // 4624 for the third account, so the expected counts are 3 and 1 with the third
                // account absent.
                var entries = new List<CBEventLogEntry>
                {
                    SecurityEntry(hostName, 4625, alice, now.AddMinutes(-5)),
                    SecurityEntry(hostName, 4625, bob, now.AddMinutes(-4)),
                    SecurityEntry(hostName, 4625, alice, now.AddMinutes(-3)),
                    SecurityEntry(hostName, 4624, carol, now.AddMinutes(-2)),
                    SecurityEntry(hostName, 4625, alice, now.AddMinutes(-1)),
                };
                // The store is opened for this host's "Security" log, and the using block disposes
                // it once the entries are appended, before the report runs.
                using (var store = new ServerManagerService.SqliteEventLogDatabase(hostName, "Security", primary, new XPlatformShared.Logger(), CancellationToken.None))
                    await store.AppendAsync(entries);

                actions = await CreateFileActions(roap, folder, "failed", "csv");
                var typeModel = new FailedLogonsReportModel { Summary = true };
                report = new ReportModel(ReportTypes.FailedLogons) { Name = Unique("Failed logons "), TypeModel = typeModel };
                report.OnCompleteActionIdsModel.Ids.AddRange(actions.Select(a => a.Id));
                report = (ReportModel)await roap.InvokeMethodAsync(Object(roap, REPORTS), "Create", new object[] { this, report });
                Assert.True((bool)await roap.InvokeMethodAsync(Object(roap, HOSTS), "AssignReportToHost", new object[] { this, host.Id, report.Id }));

                await roap.InvokeMethodAsync(Object(roap, REPORTS), "Execute", new object[] { this, new[] { report.Id } });

                var lines = ReadExport(Path.Combine(folder, "failed.csv"), output).Split('\n');
                // The per-user table (and the 4625 table) end each row with the count.
                Assert.Contains(lines, l => l.Contains("LAB\\" + alice) && l.TrimEnd().EndsWith(",3"));
                Assert.Contains(lines, l => l.Contains("LAB\\" + bob) && l.TrimEnd().EndsWith(",1"));
                // The account with only a successful logon must not appear anywhere in the export.
                Assert.DoesNotContain(lines, l => l.Contains(carol));
            }
            finally
            {
                await Delete(roap, REPORTS, report?.Id);
                await Delete(roap, HOSTS, host?.Id);
                foreach (var action in actions)
                    await Delete(roap, ACTIONS, action.Id);
                client.Close();
                ServiceStartTests.Stop(process, lockFile);
                // The same host and log are opened again after the service has stopped, and Delete
                // removes this host's Security entries from the primary store.
                using (var store = new ServerManagerService.SqliteEventLogDatabase(hostName, "Security", primary, new XPlatformShared.Logger(), CancellationToken.None))
                    store.Delete();
                if (Directory.Exists(folder))
                    Directory.Delete(folder, true);
            }
        }

        /// <summary>
        /// A null id means the object was never created, so nothing is sent; any exception from the
        /// delete is swallowed so the remaining cleanup, including stopping the service, still
        /// runs.
        /// </summary>
        private async Task Delete(RemoteObjectAccessProtocolClient roap, string objectId, uint? id)
        {
            if (id == null)
                return;
            try
            {
                await roap.InvokeMethodAsync(Object(roap, objectId), "Delete", new object[] { this, id.Value });
            }
            catch (Exception)
            {
            }
        }
    }
}
