using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using EvriVio;
using Lextm.SharpSnmpLib.Messaging;
using Lextm.SharpSnmpLib.Security;
using ServerManagerLibrary;
using XPlatformShared;
using XPlatformShared.Protocols;
using XPlatformWindowsShared.Protocols;
using Xunit;

namespace ServerManager.Tests.Service
{
    /// <summary>
    /// A template whose monitor fails (a TCP port monitor at a closed port of this machine)
    /// fires the actions assigned to it, and each arrives where the action points: a mail at the
    /// test's SMTP listener, a syslog line and an SNMP trap at its UDP listeners, exported files, an
    /// entry in Mono's file-backed event log, a started process and a row in MariaDB.
    /// </summary>
    [Collection("Service")]
    public class ActionTests
    {
        /// <summary>
        /// These ids are matched exactly against the service's object definitions, so each one must
        /// equal the id that service object reports.
        /// </summary>
        private const string ACTIONS_OBJECT_ID = "5EA4F3EEFB7C47CFB807AB65FBF65149";
        private const string HOSTS_OBJECT_ID = "5B0E60D6C1A94B0C9B1B3F8E2A7D4C11";
        private const string MONITORS_OBJECT_ID = "CD56E278DCDF43A692AD9E20C383F192";
        private const string EMAIL_OBJECT_ID = "28958E4471EC469FBCF55932F279FAD4";
        private const string DATA_PROVIDERS_OBJECT_ID = "C76BED8F7B7A4011AC6029E12B32A9B9";
        // Nothing listens on these ports of 127.0.0.1: the monitored port and the wrong SMTP server.
        private const int CLOSED_PORT = 31000;
        private const int WRONG_SMTP_PORT = 31002;
        /// <summary>
        /// The listeners and the actions share these fixed loopback ports, so another program using
        /// them breaks the tests.
        /// </summary>
        private const int SMTP_PORT = 31001;
        private const int SYSLOG_PORT = 31003;
        private const int TRAP_PORT = 31004;
        /// <summary>
        /// A generous bound for each arrival, since every action passes through a separate service
        /// process.
        /// </summary>
        private static readonly TimeSpan Wait = TimeSpan.FromSeconds(60);

        /// <summary>
        /// The primary SMTP server is wrong: the action mails the HTML report through the backup
        /// server. With the backup off, the template's history has the action's error.
        /// </summary>
        [Fact]
        public async Task FailingMonitorMailsTheHtmlReportThroughTheBackupServer()
        {
            // The listener starts before the template runs, so the service's first connection is
            // accepted. ReceiveMail takes only that one connection.
            var listener = new TcpListener(IPAddress.Loopback, SMTP_PORT);
            listener.Start();
            try
            {
                // Accepting starts now, before the action fires, so the mail is not missed.
                var received = ReceiveMail(listener);
                await RunFailingTemplate(new[] { new ActionModel(ActionTypes.Email) { TypeModel = new EmailActionModel { To = "ops@example.test", EmailType = EmailTypes.Html } } },
                    async run =>
                    {
                        var (roap, template, output) = (run.Roap, run.Template, run.Output);
                        var email = roap.GetInterfaceDefinitions().Single(d => d.ObjectInterface.Id == EMAIL_OBJECT_ID);
                        // The service's current email options are saved so the finally block can
                        // put them back.
                        var saved = (EmailOptionsExModel)await roap.InvokeMethodAsync(email, "ReadEx", new object[] { this });
                        try
                        {
                            // The primary server is a closed port and the backup, enabled by the
                            // true argument, is the test's listener. The mail can only arrive
                            // through the backup.
                            var options = new EmailOptionsExModel(
                                new EmailOptionsModel { Server = "127.0.0.1", Port = WRONG_SMTP_PORT, From = "sms@example.test", AdminEmail = "admin@example.test" }, true,
                                new EmailOptionsModel { Server = "127.0.0.1", Port = SMTP_PORT, From = "sms@example.test", AdminEmail = "admin@example.test" });
                            await roap.InvokeMethodAsync(email, "UpdateEx", new object[] { this, options });
                            await run.Execute();

                            var arrived = received.Wait(Wait);
                            // The output builder is read under a lock, matching how it is shared
                            // with the service's output capture.
                            lock (output) Assert.True(arrived, "No mail arrived:\n" + output);
                            var mail = received.Result;
                            Assert.Contains("RCPT TO:<ops@example.test>", mail);
                            Assert.Contains("text/html", mail);
                            var body = Body(mail);
                            Assert.Contains("<html", body, StringComparison.OrdinalIgnoreCase);
                            Assert.Contains(template.Name, body);
                            // No leftover placeholder such as {NAME} may remain in the body.
                            Assert.DoesNotMatch(@"\{[A-Z_0-9]*\}", body);
                            // The service's output must mention the failed primary port, showing
                            // that the primary was tried first.
                            lock (output) Assert.Contains(WRONG_SMTP_PORT.ToString(), output.ToString());

                            // With no backup the failure is the action's error in the template's history.
                            options.IsBackupEnabled = false;
                            await roap.InvokeMethodAsync(email, "UpdateEx", new object[] { this, options });
                            // A template that is still running refuses to run again, so Execute is
                            // retried until it is accepted.
                            await SyslogSnmpTests.Poll(() => Task.FromResult(Try(run.Execute)), ran => ran, "the template to run again");
                            var monitors = roap.GetInterfaceDefinitions().Single(d => d.ObjectInterface.Id == MONITORS_OBJECT_ID);
                            // Polls this host and template's history until an error entry mentions
                            // "Action error" together with the email action's name.
                            await SyslogSnmpTests.Poll(async () => (SResultModel[])await roap.InvokeMethodAsync(monitors, "GetHistory", new object[] { this, new[] { run.Host.Id, template.Id }, true, true, true, true, true, 100 }),
                                h => h.Any(r => r.State == ResultState.Error && r.Message.Contains("Action error") && r.Message.Contains(run.Actions[0].Name)), "an action error in the history");
                        }
                        finally
                        {
                            // Restores the saved options even when an assertion failed.
                            await roap.InvokeMethodAsync(email, "UpdateEx", new object[] { this, saved });
                        }
                    });
            }
            finally
            {
                listener.Stop();
            }
        }

        /// <summary>
        /// A syslog line arrives at the collector and an SNMP trap with the action's OID and the
        /// template's message at the manager.
        /// </summary>
        [Fact]
        public async Task FailingMonitorSendsASyslogLineAndAnSnmpTrap()
        {
            // Both sockets are bound before the template runs, so neither datagram can arrive
            // before something is listening.
            using (var syslog = new UdpClient(new IPEndPoint(IPAddress.Loopback, SYSLOG_PORT)))
            using (var trap = new UdpClient(new IPEndPoint(IPAddress.Loopback, TRAP_PORT)))
            {
                // The receives start before the run, and their tasks complete on the first
                // datagram each.
                var line = syslog.ReceiveAsync();
                var datagram = trap.ReceiveAsync();
                var oid = "1.3.6.1.4.1.32473.1.10";
                await RunFailingTemplate(new[]
                    {
                        new ActionModel(ActionTypes.Syslog) { TypeModel = new SyslogActionModel { Host = "127.0.0.1", Port = SYSLOG_PORT, Facility = Facility.Local0, Priority = Priority.Error, Message = "{NAME} is {STATE}" } },
                        new ActionModel(ActionTypes.SnmpTrap) { TypeModel = new SnmpTrapActionModel { Host = "127.0.0.1", Port = TRAP_PORT, EnterpriseOid = oid, Message = "{NAME} is {STATE}" } },
                    },
                    async run =>
                    {
                        var (template, output) = (run.Template, run.Output);
                        await run.Execute();

                        var lineArrived = line.Wait(Wait);
                        lock (output) Assert.True(lineArrived, "No syslog line arrived:\n" + output);
                        var text = Encoding.UTF8.GetString(line.Result.Buffer);
                        // Local0 (16) * 8 + Error (3).
                        Assert.StartsWith("<131>", text);
                        // {NAME} expands to the template's name and {STATE} to CriticalTriggered.
                        Assert.EndsWith(template.Name + " is CriticalTriggered", text);

                        var trapArrived = datagram.Wait(Wait);
                        lock (output) Assert.True(trapArrived, "No trap arrived:\n" + output);
                        // Single asserts that the datagram holds exactly one message, and the cast
                        // asserts that it is a version 2 trap.
                        var message = (TrapV2Message)MessageFactory.ParseMessages(datagram.Result.Buffer, new UserRegistry()).Single();
                        Assert.Equal(oid, message.Enterprise.ToString());
                        // The text goes in a variable whose id is the enterprise OID with .1
                        // appended.
                        Assert.Contains(message.Variables(), v => v.Id.ToString() == oid + ".1" && v.Data.ToString() == template.Name + " is CriticalTriggered");
                    });
            }
        }

        /// <summary>
        /// The file actions export the report in each format into a folder, the event-log action
        /// writes to Mono's file-backed log, the process action starts its program and the database
        /// action inserts a row into MariaDB.
        /// </summary>
        [Fact]
        public async Task FailingMonitorExportsFilesWritesTheEventLogStartsAProcessAndInsertsARow()
        {
            // An eight-character id keeps the folder, database, user and event source unique to
            // this run.
            var id = Guid.NewGuid().ToString("N").Substring(0, 8);
            var folder = Path.Combine(Path.GetTempPath(), "sms-actions-" + id);
            var eventLogs = Path.Combine(folder, "eventlog");
            var exports = Path.Combine(folder, "export");
            Directory.CreateDirectory(exports);
            string database = "sms_actions_" + id, user = "sms_actions_" + id, password = Guid.NewGuid().ToString("N");
            Sql($"CREATE DATABASE {database}; CREATE TABLE {database}.alerts (name VARCHAR(200), state VARCHAR(50)); " +
                $"CREATE USER '{user}'@'localhost' IDENTIFIED BY '{password}'; CREATE USER '{user}'@'127.0.0.1' IDENTIFIED BY '{password}'; " +
                $"GRANT ALL ON {database}.* TO '{user}'@'localhost'; GRANT ALL ON {database}.* TO '{user}'@'127.0.0.1';");
            // Zero means no data provider was created, which lets the cleanup callback skip the
            // delete.
            uint dataProviderId = 0;
            try
            {
                var formats = new[] { "html", "csv", "txt", "pdf" };
                // One file action per format, each with {NAME} in the file name, exporting into
                // the same folder.
                var actions = formats.Select(f => new ActionModel(ActionTypes.File) { TypeModel = new FileActionModel { FileName = Path.Combine(exports, "{NAME}." + f) } }).ToList();
                actions.Add(new ActionModel(ActionTypes.EventLog) { TypeModel = new EventLogActionModel { Source = "SmsActionTest" + id, EventId = 4242, Message = "{NAME} is {STATE}" } });
                // touch creates a file named after the expanded state. Wait makes the action wait
                // for the process to finish.
                actions.Add(new ActionModel(ActionTypes.ExecuteProcess) { TypeModel = new ExecutableActionModel { FileName = "touch", Arguments = Path.Combine(folder, "{STATE}.started"), Wait = true } });
                // The database action is created without a data provider. Its provider id is
                // filled in inside the check, once the provider exists.
                actions.Add(new ActionModel(ActionTypes.Database) { TypeModel = new DatabaseActionModel { Sql = "INSERT INTO alerts (name, state) VALUES ({NAME}, {STATE})" } });

                await RunFailingTemplate(actions.ToArray(), async run =>
                {
                    var (roap, template, output) = (run.Roap, run.Template, run.Output);
                    var dataProviders = roap.GetInterfaceDefinitions().Single(d => d.ObjectInterface.Id == DATA_PROVIDERS_OBJECT_ID);
                    var dataProvider = new DataProviderModel(DataProviderTypes.MySql) { Name = "Actions test " + id };
                    dataProvider.TypeModel = new MySqlDataProviderModel { Host = "127.0.0.1", Database = database, UserName = user, Pswd = password, Role = DataProviderRoleTypes.None };
                    // The provider is created through the signed-in client, and the saved copy
                    // returns the id the action needs.
                    dataProviderId = ((DataProviderModel)await roap.InvokeMethodAsync(dataProviders, "Create", new object[] { this, dataProvider })).Id;
                    // The database action was added last, and the created actions keep the list's
                    // order.
                    var databaseAction = run.Actions.Last();
                    ((DatabaseActionModel)databaseAction.TypeModel).DataProviderId = dataProviderId;
                    // The stored action is updated with the provider id before the template runs.
                    await roap.InvokeMethodAsync(roap.GetInterfaceDefinitions().Single(d => d.ObjectInterface.Id == ACTIONS_OBJECT_ID), "Update", new object[] { this, databaseAction });

                    await run.Execute();

                    // mysql in batch mode without column names prints each row as tab-separated
                    // values, which the expected text matches.
                    await SyslogSnmpTests.Poll(() => Task.FromResult(Sql($"SELECT name, state FROM {database}.alerts")), rows => rows.Contains(template.Name + "\tCriticalTriggered"), "the row to be inserted");
                    lock (output) Assert.True(File.Exists(Path.Combine(folder, "CriticalTriggered.started")), "The process did not run:\n" + output);
                    // {NAME} of a monitor's file is its host and template.
                    var files = formats.ToDictionary(f => f, f => File.ReadAllText(Path.Combine(exports, $"{run.Host.Name} {template.Name}.{f}")));
                    Assert.Contains("<html", files["html"], StringComparison.OrdinalIgnoreCase);
                    Assert.Contains(template.Name, files["html"]);
                    Assert.All(files.Values, f => Assert.DoesNotMatch(@"\{[A-Z_0-9]*\}", f));
                    Assert.Contains(template.Name, files["csv"]);
                    Assert.Contains(template.Name, files["txt"]);
                    // Each PDF file begins with the %PDF marker.
                    Assert.StartsWith("%PDF", files["pdf"]);
                    // MONO_EVENTLOG_TYPE, passed to the service's environment, makes the event log
                    // write files under this folder. Any file containing the expanded message
                    // passes.
                    Assert.Contains(Directory.GetFiles(eventLogs, "*", SearchOption.AllDirectories), f => File.ReadAllText(f).Contains(template.Name + " is CriticalTriggered"));
                }, new Dictionary<string, string> { { "MONO_EVENTLOG_TYPE", "local:" + eventLogs } },
                async roap =>
                {
                    // Runs from RunFailingTemplate's cleanup, while the client is still signed in
                    // and before the template and actions are deleted.
                    if (dataProviderId != 0)
                        await roap.InvokeMethodAsync(roap.GetInterfaceDefinitions().Single(d => d.ObjectInterface.Id == DATA_PROVIDERS_OBJECT_ID), "Delete", new object[] { this, dataProviderId });
                });
            }
            finally
            {
                // IF EXISTS lets the cleanup run even when setup stopped partway.
                Sql($"DROP DATABASE IF EXISTS {database}; DROP USER IF EXISTS '{user}'@'localhost'; DROP USER IF EXISTS '{user}'@'127.0.0.1';");
                Directory.Delete(folder, true);
            }
        }

        /// <summary>
        /// Starts the service, creates the actions, a TCP port template at a closed port with them as
        /// its critical actions, assigned to this machine's host, runs the check, then deletes all it made.
        /// </summary>
        private async Task RunFailingTemplate(ActionModel[] actions, Func<Run, Task> check,
            IDictionary<string, string> environment = null, Func<RemoteObjectAccessProtocolClient, Task> cleanUp = null)
        {
            // A fresh account in the Administrators role is written into the users file under the
            // common application data folder, and the started service signs it in.
            string user = "act" + Guid.NewGuid().ToString("N").Substring(0, 8), password = Guid.NewGuid().ToString("N");
            WinAuthUserStore.SetUser(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "EvriVio", "Server Manager 2022", "Users.xml"), user, null, password, "Administrators");
            var name = "Actions test " + Guid.NewGuid().ToString("N").Substring(0, 8);
            // The same lock file path goes to Start and Stop for this service process.
            var lockFile = Path.Combine(Path.GetTempPath(), $"sms-test-{Guid.NewGuid():N}.lock");
            var output = new StringBuilder();
            // Started with the optional extra environment, with its output collected into the
            // builder the checks report.
            var process = ServiceStartTests.Start(lockFile, output, environment);
            try
            {
                var (client, roap, templates) = ServiceStartTests.SignIn(user, password);
                var actionsObject = roap.GetInterfaceDefinitions().Single(d => d.ObjectInterface.Id == ACTIONS_OBJECT_ID);
                var hosts = roap.GetInterfaceDefinitions().Single(d => d.ObjectInterface.Id == HOSTS_OBJECT_ID);
                var created = new List<ActionModel>();
                TemplateModel template = null;
                HostModel host = null;
                var hostCreated = false;
                try
                {
                    // Names combine the run name, index and type, so they are unique. Create
                    // returns the stored model, which carries the id.
                    for (var i = 0; i < actions.Length; i++)
                    {
                        actions[i].Name = $"{name} {i} {actions[i].Type}";
                        created.Add((ActionModel)await roap.InvokeMethodAsync(actionsObject, "Create", new object[] { this, actions[i] }));
                    }
                    // The port is closed, so the check fails and the template's critical actions
                    // fire.
                    var model = new TemplateModel(TemplateTypes.TCPPortMonitor) { Name = name, TypeModel = new TcpPortMonitorModel { Port = CLOSED_PORT, Timeout = 5000 } };
                    foreach (var action in created)
                        model.OnCriticalActionIdsModel.AddId(action.Id);
                    template = (TemplateModel)await roap.InvokeMethodAsync(templates, "Create", new object[] { this, model });
                    // An existing localhost host is reused. hostCreated records whether this run
                    // made one, so only a host it made is deleted.
                    host = ((HostModel[])await roap.InvokeMethodAsync(hosts, "Read", new object[] { this })).FirstOrDefault(h => h.Name == "localhost");
                    if (hostCreated = host == null)
                        host = (HostModel)await roap.InvokeMethodAsync(hosts, "Create", new object[] { this, new HostModel("localhost") });
                    // Assigning the template to the host is what lets Execute run it for that
                    // host.
                    Assert.True((bool)await roap.InvokeMethodAsync(hosts, "AssignTemplateToHost", new object[] { this, host.Id, template.Id }));

                    await check(new Run { Roap = roap, Template = template, Host = host, Actions = created.ToArray(), Output = output });
                }
                finally
                {
                    // Teardown order: the caller's cleanup, then the template, the host if it was
                    // created here, and finally the actions the template refers to.
                    if (cleanUp != null)
                        await cleanUp(roap);
                    if (template != null)
                        await roap.InvokeMethodAsync(templates, "Delete", new object[] { this, template.Id });
                    if (hostCreated)
                        await roap.InvokeMethodAsync(hosts, "Delete", new object[] { this, host.Id });
                    foreach (var action in created)
                        await roap.InvokeMethodAsync(actionsObject, "Delete", new object[] { this, action.Id });
                    client.Close();
                }
            }
            finally
            {
                // The service process is stopped even when setup or the check throws.
                ServiceStartTests.Stop(process, lockFile);
            }
        }

        /// <summary>What a test's check works with: the signed-in client, the objects made and the service's output.</summary>
        private class Run
        {
            /// <summary>
            /// The client signed in to the started service, used by both the check and Execute.
            /// </summary>
            public RemoteObjectAccessProtocolClient Roap;
            public TemplateModel Template;
            public HostModel Host;
            /// <summary>
            /// The actions as the service stored them, in creation order, with ids.
            /// </summary>
            public ActionModel[] Actions;
            public StringBuilder Output;

            /// <summary>Runs the template on its host now, as the console's "Execute" does.</summary>
            public Task Execute()
            {
                var monitors = Roap.GetInterfaceDefinitions().Single(d => d.ObjectInterface.Id == MONITORS_OBJECT_ID);
                // Runs one host and template pair, given by their ids, with the Run itself passed
                // as the caller argument.
                return Roap.InvokeMethodAsync(monitors, "Execute", new object[] { this, new[] { Host.Id, Template.Id } });
            }
        }

        /// <summary>Whether the call succeeds (a template still running refuses to run again).</summary>
        private static bool Try(Func<Task> call)
        {
            try
            {
                // Wait wraps the call's failure in an AggregateException, which becomes false here
                // so the caller can retry.
                Task.Run(call).Wait();
                return true;
            }
            catch (AggregateException)
            {
                return false;
            }
        }

        /// <summary>Runs SQL in MariaDB as this machine's root (socket authentication); returns the rows, tab separated.</summary>
        private static string Sql(string sql)
        {
            // Batch mode without column names makes the output plain tab-separated rows, as the
            // row check expects.
            var psi = new ProcessStartInfo("mysql", "--batch --skip-column-names")
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            using (var process = Process.Start(psi))
            {
                process.StandardInput.Write(sql);
                // Closing standard input ends mysql's input, so it runs the statements and exits.
                process.StandardInput.Close();
                var text = process.StandardOutput.ReadToEnd();
                var error = process.StandardError.ReadToEnd();
                Assert.True(process.WaitForExit(30000));
                // The error text becomes the assertion message when mysql exits with a non-zero
                // code.
                Assert.True(process.ExitCode == 0, error);
                return text;
            }
        }

        /// <summary>A minimal SMTP server for one mail: returns the commands and the message as received.</summary>
        internal static Task<string> ReceiveMail(TcpListener listener)
        {
            return Task.Run(async () =>
            {
                // Accepts a single connection, handles one SMTP conversation, and returns the text
                // it recorded.
                using (var client = await listener.AcceptTcpClientAsync())
                using (var stream = client.GetStream())
                using (var reader = new StreamReader(stream, Encoding.ASCII))
                using (var writer = new StreamWriter(stream, Encoding.ASCII) { NewLine = "\r\n", AutoFlush = true })
                {
                    var mail = new StringBuilder();
                    // The greeting comes first, since an SMTP client waits for the 220 line before
                    // it sends commands.
                    writer.WriteLine("220 localhost ESMTP test");
                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        mail.AppendLine(line);
                        if (line.StartsWith("DATA", StringComparison.OrdinalIgnoreCase))
                        {
                            writer.WriteLine("354 End data with <CR><LF>.<CR><LF>");
                            // Message lines are collected until the line holding only a dot, which
                            // ends the data.
                            while ((line = reader.ReadLine()) != null && line != ".")
                                mail.AppendLine(line);
                            mail.AppendLine(".");
                            writer.WriteLine("250 OK");
                        }
                        else if (line.StartsWith("QUIT", StringComparison.OrdinalIgnoreCase))
                        {
                            writer.WriteLine("221 Bye");
                            break;
                        }
                        else
                            writer.WriteLine("250 OK");
                    }
                    return mail.ToString();
                }
            });
        }

        /// <summary>The mail's body between its headers and the end of the data, decoded when it is base64.</summary>
        internal static string Body(string mail)
        {
            // The body starts after the first blank line following DATA, that is after the
            // headers, and ends before the line holding only the dot.
            var start = mail.IndexOf("\n\n", mail.IndexOf("DATA", StringComparison.Ordinal), StringComparison.Ordinal);
            var body = mail.Substring(start + 2, mail.IndexOf("\n.\n", start, StringComparison.Ordinal) - start - 2);
            if (mail.Contains("Content-Transfer-Encoding: base64"))
                body = Encoding.UTF8.GetString(Convert.FromBase64String(string.Concat(body.Split('\r', '\n'))));
            return body;
        }
    }
}
