/*
 * Runs the service as a child process and drives its syslog server, SNMP trap server, log
 * repository and SNMP get probe through the remote object access client, using real sockets and
 * the snmptrap and snmpd tools on loopback addresses. Each test creates a fresh administrator,
 * starts the service with its own lock file, signs in and looks up the object interfaces it needs
 * by id. It then changes settings or creates filters, templates and hosts, sends traffic, and
 * polls until the service shows the result. Poll is the shared waiting loop, and Started builds on
 * it. The finally blocks put changed settings back, delete what was created, close the client and
 * stop the service, while Try keeps clean-up errors from hiding the test's own failure.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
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
    /// The syslog server and the SNMP trap server of the started service, on unprivileged ports
    /// set through their objects; what they receive is read back through the log repository object.
    /// </summary>
    [Collection("Service")]
    public class SyslogSnmpTests
    {
        /// <summary>
        /// Ids of the service's object interfaces. Each is compared with ObjectInterface.Id of the
        /// definitions the client returns, to pick the hosts, filters, monitors, log repository,
        /// syslog server, SNMP trap server and schedules objects.
        /// </summary>
        private const string HOSTS = "5B0E60D6C1A94B0C9B1B3F8E2A7D4C11";
        private const string FILTERS = "830F946ACE34415780100A5DE63D2F4D";
        private const string MONITORS = "CD56E278DCDF43A692AD9E20C383F192";
        private const string LOG_REPOSITORY = "7A738BDEB9B54565AD2607F7F38BC1D6";
        private const string SYSLOG_SERVER = "3EDE9FBA047A48BC9F57DCF854E23F15";
        private const string SNMP_TRAP_SERVER = "403F99B5E06F478788F245095B343549";
        private const string SCHEDULES = "E7372729096D4D80A2BDAB93E1C830EE";
        /// <summary>
        /// All four ports are above 1024, so the listeners and snmpd can bind without elevated
        /// rights. The syslog UDP and TCP ports differ, so both listeners can be bound at once.
        /// </summary>
        private const ushort SYSLOG_UDP_PORT = 30801, SYSLOG_TCP_PORT = 30802, SNMP_TRAP_PORT = 30851, SNMPD_PORT = 30861;

        /// <summary>
        /// Registers a throwaway administrator and returns its name. For example, "sys" plus the
        /// first 8 hex digits of a new GUID gives an 11-character name, and the password is a whole
        /// 32-digit GUID with no dashes.
        /// </summary>
        private static string NewUser(out string password)
        {
            var user = "sys" + Guid.NewGuid().ToString("N").Substring(0, 8);
            password = Guid.NewGuid().ToString("N");
            // Writes to the users file under the common application data folder, at the same fixed
            // path for every test, and places the user in the Administrators group.
            WinAuthUserStore.SetUser(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "EvriVio", "Server Manager 2022", "Users.xml"), user, null, password, "Administrators");
            return user;
        }

        /// <summary>A loopback address of its own, so the sender is a host no other run has made.</summary>
        private static IPAddress NewLoopbackAddress()
        {
            // Each octet is drawn from 1 to 254, because Random.Next excludes its upper bound,
            // giving for example 127.33.7.201. Any 127.x.y.z address is loopback, so a client
            // socket can bind to it as its source and the service sees that address as the sender.
            var r = new Random();
            return IPAddress.Parse($"127.{r.Next(1, 255)}.{r.Next(1, 255)}.{r.Next(1, 255)}");
        }

        /// <summary>Clean-up that must not hide the test's own failure.</summary>
        private static async Task Try(Func<Task> call)
        {
            // Every exception from the call is swallowed. One failing delete in a finally block
            // therefore does not stop the next deletes or replace the exception the test already
            // threw.
            try { await call(); } catch (Exception) { }
        }

        /// <summary>The stock real-time schedule, which log and trap templates run on.</summary>
        private async Task<SchedulesModel> RealTime(RemoteObjectAccessProtocolClient roap)
        {
            var schedules = roap.GetInterfaceDefinitions().Single(d => d.ObjectInterface.Id == SCHEDULES);
            // Read returns all schedules. First takes the first one of the RealTime type and
            // throws if there is none.
            var realTime = ((ScheduleModel[])await roap.InvokeMethodAsync(schedules, "Read", new object[] { this })).First(m => m.Type == ScheduleTypes.RealTime);
            // Only the schedule's id is carried over, in a fresh SchedulesModel for each template.
            return new SchedulesModel { ScheduleId = realTime.Id };
        }

        /// <summary>
        /// A real-time monitor has started once its state says so, or once it has fired: the first
        /// entry of a new sender, handed on once the monitor listens, may fire it before its start is read.
        /// </summary>
        private async Task Started(RemoteObjectAccessProtocolClient roap, ObjectInterfaceDefinition monitors, uint hostId, TemplateModel template)
        {
            // Polls GetStatus for the host and template pair every 250 ms for up to 60 s. The
            // template name goes into the time-out message, so a failure shows which template
            // never started.
            await Poll(async () => (MonitorStatusModel)await roap.InvokeMethodAsync(monitors, "GetStatus", new object[] { this, new[] { hostId, template.Id } }), s => s.SResultModel.Message == Resources.STARTED || s.LastTriggeredResultModel != null, template.Name + " started");
        }

        /// <summary>
        /// Looks the column up by key on each call, so column order does not matter. A null cell
        /// reads as an empty string, so the EndsWith and equality checks below never throw on a
        /// missing value.
        /// </summary>
        private static string Cell(DataTableEx table, DataRowEx row, string key) => row[table.GetColumnIndexFromKey(key)]?.ToString() ?? "";

        /// <summary>
        /// Reads first, tests the value, and only then checks the deadline. So at least one read
        /// happens even with a zero time-out, and the failure message shows the last value read.
        /// With a 250 ms wait between reads, the default 60 s allows about 240 rounds plus the time
        /// the reads themselves take.
        /// </summary>
        internal static async Task<T> Poll<T>(Func<Task<T>> read, Func<T, bool> done, string what, int seconds = 60)
        {
            var until = DateTime.UtcNow.AddSeconds(seconds);
            while (true)
            {
                var value = await read();
                if (done(value))
                    return value;
                // A TableReadResponse is summarised as entry count, row count and error; other
                // values use ToString. When the data table is null, the row count prints as empty.
                Assert.True(DateTime.UtcNow < until, $"Timed out waiting for {what}: {(value is TableReadResponse r ? $"{r.TotalEntryCount} entries, {r.DataTable?.Rows.Count} rows, error: {r.Error}" : value?.ToString())}");
                await Task.Delay(250);
            }
        }

        /// <summary>
        /// The syslog server set to unprivileged ports: the first message of a new sender makes it a host
        /// with the assigned consolidation and syslog monitor templates and is stored as the messages over
        /// UDP and TCP after it are, read back through the log repository; the matching message fires the monitor.
        /// </summary>
        [Fact]
        public async Task SyslogMessagesOverUdpAndTcpAreStoredAndFireTheMonitor()
        {
            // Fresh credentials, a random name for the filter and templates, a random loopback
            // sender, and an 8-digit tag that marks every message of this run. Rows and hosts left
            // by other runs therefore never match.
            var user = NewUser(out var password);
            var name = "Syslog test " + Guid.NewGuid().ToString("N").Substring(0, 8);
            var source = NewLoopbackAddress();
            var hostName = source.ToString();
            var tag = Guid.NewGuid().ToString("N").Substring(0, 8);

            // A unique lock file path for this run, passed to both Start and Stop for the same
            // service process.
            var lockFile = Path.Combine(Path.GetTempPath(), $"sms-test-{Guid.NewGuid():N}.lock");
            var process = ServiceStartTests.Start(lockFile, new StringBuilder());
            // These are declared before try so finally can tell which steps completed. Each stays
            // null until its call returns, and clean-up skips the nulls.
            BaseClient client = null;
            RemoteObjectAccessProtocolClient roap = null;
            ObjectInterfaceDefinition templates = null, hosts = null, filters = null, syslog = null, repository = null;
            SyslogServerModel original = null;
            FilterModel filter = null, keep = null, other = null;
            TemplateModel consolidation = null, monitor = null;
            try
            {
                (client, roap, templates) = ServiceStartTests.SignIn(user, password);
                var definitions = roap.GetInterfaceDefinitions();
                hosts = definitions.Single(d => d.ObjectInterface.Id == HOSTS);
                filters = definitions.Single(d => d.ObjectInterface.Id == FILTERS);
                syslog = definitions.Single(d => d.ObjectInterface.Id == SYSLOG_SERVER);
                repository = definitions.Single(d => d.ObjectInterface.Id == LOG_REPOSITORY);
                var monitors = definitions.Single(d => d.ObjectInterface.Id == MONITORS);

                // A syslog filter with only a name, used by the monitor's filter action below.
                filter = (FilterModel)await roap.InvokeMethodAsync(filters, "Create", new object[] { this, new FilterModel(FilterTypes.Syslog) { Name = name } });
                // Created on the real-time schedule. Later it stores the new host's syslog
                // messages.
                consolidation = (TemplateModel)await roap.InvokeMethodAsync(templates, "Create", new object[] { this, new TemplateModel(TemplateTypes.TextLogConsolidation)
                {
                    Name = name + " consolidation",
                    SchedulesModel = await RealTime(roap),
                    TypeModel = new LogConsolidationModel { LogType = LogTypes.Syslog, TypeModel = new SyslogConsolidationModel() },
                } });
                var monitorModel = new SyslogMonitorModel();
                // When a message passes the filter, the monitor is to report Warning; the status
                // check near the end expects exactly that state.
                monitorModel.FilterActionModels.Add(new FilterActionModel { FilterId = filter.Id, TriggerLevel = TriggerLevelTypes.Warning });
                monitor = (TemplateModel)await roap.InvokeMethodAsync(templates, "Create", new object[] { this, new TemplateModel(TemplateTypes.TextLogMonitor)
                {
                    Name = name + " monitor",
                    SchedulesModel = await RealTime(roap),
                    TypeModel = new LogMonitorModel { LogType = LogTypes.Syslog, TypeModel = monitorModel },
                } });

                // The current settings are kept in original so finally can restore them. The copy
                // constructor starts the new settings from them.
                original = (SyslogServerModel)await roap.InvokeMethodAsync(syslog, "Read", new object[] { this });
                var settings = new SyslogServerModel(original)
                {
                    UdpEnabled = true, UdpBindAddress = "127.0.0.1", UdpPort = SYSLOG_UDP_PORT,
                    TcpEnabled = true, TcpBindAddress = "127.0.0.1", TcpPort = SYSLOG_TCP_PORT,
                    SaveAll = true, IdMethodType = HostIdMethodTypes.TrapDispatcherInformation,
                };
                // A host made from a new sender receives both templates listed here.
                settings.HostAssignmentsModel.TemplatesModel.AddId(consolidation.Id);
                settings.HostAssignmentsModel.TemplatesModel.AddId(monitor.Id);
                await roap.InvokeMethodAsync(syslog, "Update", new object[] { this, settings });

                // The listeners rebind after Update returns; the TCP one binds last.
                await Poll(async () => { try { using (var c = new TcpClient()) { await c.ConnectAsync(IPAddress.Loopback, SYSLOG_TCP_PORT); return true; } } catch (SocketException) { return false; } }, ok => ok, "the TCP listener");

                // A new sender becomes a host, with the templates of the settings.
                using (var udp = new UdpClient(new IPEndPoint(source, 0)))
                {
                    // PRI 14 is facility 1 (user) times 8 plus severity 6 (informational). The
                    // message uses the RFC 3164 layout: timestamp, host name and tag come before
                    // the text.
                    var first = Encoding.UTF8.GetBytes($"<14>Dec 14 02:00:00 box app: hello {tag}");
                    await udp.SendAsync(first, first.Length, new IPEndPoint(IPAddress.Loopback, SYSLOG_UDP_PORT));
                    var host = await Poll(async () => ((HostModel[])await roap.InvokeMethodAsync(hosts, "Read", new object[] { this })).SingleOrDefault(h => h.Name == hostName), h => h != null, "the sender's host");
                    // Both templates must be running before more messages go out, so those
                    // messages reach running templates.
                    await Started(roap, monitors, host.Id, consolidation);
                    await Started(roap, monitors, host.Id, monitor);

                    // PRI 12 = 1 × 8 + 4, which is facility user with severity warning; the
                    // asserts below read that back. The "[7]" process id stays in the stored
                    // message.
                    var message = Encoding.UTF8.GetBytes($"<12>Dec 14 02:00:01 box app[7]: udp {tag}");
                    await udp.SendAsync(message, message.Length, new IPEndPoint(IPAddress.Loopback, SYSLOG_UDP_PORT));
                    // The TCP client binds to the same source address, so its message belongs to
                    // the same host.
                    using (var tcp = new TcpClient(new IPEndPoint(source, 0)))
                    {
                        await tcp.ConnectAsync(IPAddress.Loopback, SYSLOG_TCP_PORT);
                        // An RFC 5424 message (version 1, nil structured data) ended by a newline,
                        // which is non-transparent TCP framing. PRI 11 = 1 × 8 + 3 gives severity
                        // error.
                        var framed = Encoding.UTF8.GetBytes($"<11>1 2026-12-14T02:00:02Z box app - - - tcp {tag}\n");
                        await tcp.GetStream().WriteAsync(framed, 0, framed.Length);
                    }

                    // Read back as the console's log viewer reads it: a page of the host's syslog table.
                    var readerParams = new ReaderParams { PageType = LogViewerPageTypes.Entries, XPerPage = 100, MoveToPage = 1, ShowInfo = true, ShowWarning = true, ShowCritical = true };
                    // The host is given by name with id 0. The poll waits until at least three
                    // rows end with the tag: the hello, the UDP and the TCP message.
                    var table = (await Poll(async () => (TableReadResponse)await roap.InvokeMethodAsync(repository, "GetSyslogTable", new object[] { this, 0u, hostName, readerParams, false }),
                        r => r.DataTable?.Rows.Count(row => Cell(r.DataTable, row, "MESSAGE").EndsWith(tag)) >= 3, "the stored entries")).DataTable;
                    // The stored message keeps the "app:" tag but not the PRI, timestamp or header
                    // host name.
                    Assert.Single(table.Rows, row => Cell(table, row, "MESSAGE") == $"app: hello {tag}");
                    var udpRow = table.Rows.Single(row => Cell(table, row, "MESSAGE") == $"app[7]: udp {tag}");
                    Assert.Equal(EvriVio.Priority.Warning, Enum.Parse(typeof(EvriVio.Priority), Cell(table, udpRow, "PRIORITY")));
                    Assert.Equal(EvriVio.Facility.User, Enum.Parse(typeof(EvriVio.Facility), Cell(table, udpRow, "FACILITY")));
                    // EndsWith is used because only the end of the RFC 5424 message is checked
                    // here.
                    var tcpRow = table.Rows.Single(row => Cell(table, row, "MESSAGE").EndsWith($"tcp {tag}"));
                    Assert.Equal(EvriVio.Priority.Error, Enum.Parse(typeof(EvriVio.Priority), Cell(table, tcpRow, "PRIORITY")));
                    // HOST holds the sender's address, not the "box" host name written in the
                    // message header.
                    Assert.Equal(hostName, Cell(table, tcpRow, "HOST"));

                    // With no severity shown nothing is kept, and an auto-advancing read comes back empty.
                    var none = roap.InvokeMethodAsync(repository, "GetSyslogTable", new object[] { this, 0u, hostName, new ReaderParams { PageType = LogViewerPageTypes.Entries, XPerPage = 1, MoveToPage = 1, AutoAdvance = true }, false });
                    // WhenAny returns the delay task if the call has not finished within 30 s. The
                    // assert then fails instead of the test hanging.
                    Assert.True(await Task.WhenAny(none, Task.Delay(TimeSpan.FromSeconds(30))) == none, "GetSyslogTable with no severity did not return");
                    // The task has already finished here; awaiting it only unwraps the result.
                    Assert.Empty(((TableReadResponse)await none).DataTable.Rows);

                    // Polls until the monitor has a last trigger from the messages above that
                    // passed the filter created for it. The state must be Warning, the trigger
                    // level given in its filter action.
                    var status = await Poll(async () => (MonitorStatusModel)await roap.InvokeMethodAsync(monitors, "GetStatus", new object[] { this, new[] { host.Id, monitor.Id } }), s => s.LastTriggeredResultModel != null, "the monitor's trigger");
                    Assert.Equal(ResultState.Warning, status.SResultModel.State);

                    // With a filter the consolidation stores what the filter keeps, and another filter chosen takes its place.
                    async Task Stored(string text) => await Poll(async () =>
                    {
                        // Each poll round sends a new datagram before reading. A message that
                        // arrives while the filter change is still taking effect is therefore
                        // followed by another. PRI 14 is user.info.
                        var datagram = Encoding.UTF8.GetBytes($"<14>Dec 14 02:00:03 box app: {text} {tag}");
                        await udp.SendAsync(datagram, datagram.Length, new IPEndPoint(IPAddress.Loopback, SYSLOG_UDP_PORT));
                        // Reads the same page as above. The round succeeds once one row is exactly
                        // "app: <text> <tag>".
                        return (TableReadResponse)await roap.InvokeMethodAsync(repository, "GetSyslogTable", new object[] { this, 0u, hostName, readerParams, false });
                    }, r => r.DataTable?.Rows.Any(row => Cell(r.DataTable, row, "MESSAGE") == $"app: {text} {tag}") == true, text);
                    // Creates a filter that keeps messages whose text contains the word. It then
                    // points the consolidation template at that filter and saves the template.
                    async Task<FilterModel> Choose(string word)
                    {
                        // The new filter's type model is cast down to the complex filter to reach
                        // its criteria group; the casts throw if the model has another shape.
                        var chosen = new FilterModel(FilterTypes.Syslog) { Name = name + " " + word };
                        ((BaseComplexFilterModel)((BaseSubTypeFilterModel)chosen.TypeModel).TypeModel).Group.AddChild(new Criteria { CriteriaType = CriteriaType.Message, Operand = BaseCriteria.CONTAINS, Value = word });
                        // The returned model is used from here on, since it carries the id the
                        // service assigned.
                        chosen = (FilterModel)await roap.InvokeMethodAsync(filters, "Create", new object[] { this, chosen });
                        ((SyslogConsolidationModel)((LogConsolidationModel)consolidation.TypeModel).TypeModel).FilterId = chosen.Id;
                        // consolidation is changed in place, so the second call overwrites the
                        // first filter id. Update sends the whole template.
                        await roap.InvokeMethodAsync(templates, "Update", new object[] { this, consolidation });
                        return chosen;
                    }
                    // keep and other are declared outside try, so finally deletes both filters.
                    keep = await Choose("alpha");
                    await Stored("alpha");
                    // After switching to the "beta" filter a "beta" message must be stored, which
                    // shows the new filter took the place of the first.
                    other = await Choose("beta");
                    await Stored("beta");
                }
            }
            finally
            {
                // SignIn sets client and roap together, so a non-null roap means client can be
                // closed.
                if (roap != null)
                {
                    // Restored first, so the syslog server returns to its earlier bind addresses
                    // and ports before the log and the host are removed.
                    if (original != null)
                        await Try(() => roap.InvokeMethodAsync(syslog, "Update", new object[] { this, original }));
                    // Deletes the host's stored syslog log, named by id 0 and host name as in the
                    // reads.
                    await Try(() => roap.InvokeMethodAsync(repository, "DeleteLog", new object[] { this, new LogRepositoryLogModel(0, LogTypes.Syslog, hostName, "Syslog") }));
                    // The host is looked up by name again, because the try block may have stopped
                    // before it was read.
                    var host = ((HostModel[])await roap.InvokeMethodAsync(hosts, "Read", new object[] { this })).SingleOrDefault(h => h.Name == hostName);
                    if (host != null)
                        await Try(() => roap.InvokeMethodAsync(hosts, "Delete", new object[] { this, host.Id }));
                    // Templates are deleted before the filters they refer to.
                    foreach (var template in new[] { monitor, consolidation }.Where(t => t != null))
                        await Try(() => roap.InvokeMethodAsync(templates, "Delete", new object[] { this, template.Id }));
                    foreach (var f in new[] { filter, keep, other }.Where(f => f != null))
                        await Try(() => roap.InvokeMethodAsync(filters, "Delete", new object[] { this, f.Id }));
                    client.Close();
                }
                // Runs even when sign-in failed, so the service process does not outlive the test.
                ServiceStartTests.Stop(process, lockFile);
            }
        }

        /// <summary>
        /// The rules the syslog listeners read by: an octet-counted TCP frame (RFC 6587) is one message, a
        /// message without "&lt;PRI&gt;" is user.notice, and a sender in the exclusions becomes no host and
        /// stores nothing (UDP datagrams are read in order, so it is handled before the next sender's).
        /// </summary>
        [Fact]
        public async Task SyslogReadsFramesAndDefaultsAndDropsExcludedSenders()
        {
            var user = NewUser(out var password);
            var name = "Syslog rules test " + Guid.NewGuid().ToString("N").Substring(0, 8);
            // Two loopback senders. The first should become a host; the second goes on the
            // exclusion list and must not.
            var source = NewLoopbackAddress();
            var excluded = NewLoopbackAddress();
            var hostName = source.ToString();
            var tag = Guid.NewGuid().ToString("N").Substring(0, 8);

            var lockFile = Path.Combine(Path.GetTempPath(), $"sms-test-{Guid.NewGuid():N}.lock");
            var process = ServiceStartTests.Start(lockFile, new StringBuilder());
            BaseClient client = null;
            RemoteObjectAccessProtocolClient roap = null;
            ObjectInterfaceDefinition templates = null, hosts = null, syslog = null, repository = null;
            SyslogServerModel original = null;
            TemplateModel consolidation = null;
            try
            {
                (client, roap, templates) = ServiceStartTests.SignIn(user, password);
                var definitions = roap.GetInterfaceDefinitions();
                hosts = definitions.Single(d => d.ObjectInterface.Id == HOSTS);
                syslog = definitions.Single(d => d.ObjectInterface.Id == SYSLOG_SERVER);
                repository = definitions.Single(d => d.ObjectInterface.Id == LOG_REPOSITORY);
                var monitors = definitions.Single(d => d.ObjectInterface.Id == MONITORS);

                consolidation = (TemplateModel)await roap.InvokeMethodAsync(templates, "Create", new object[] { this, new TemplateModel(TemplateTypes.TextLogConsolidation)
                {
                    Name = name,
                    SchedulesModel = await RealTime(roap),
                    TypeModel = new LogConsolidationModel { LogType = LogTypes.Syslog, TypeModel = new SyslogConsolidationModel() },
                } });
                original = (SyslogServerModel)await roap.InvokeMethodAsync(syslog, "Read", new object[] { this });
                // Only the bind addresses, ports and SaveAll change; both listeners' enable flags
                // keep their stored values.
                var settings = new SyslogServerModel(original) { UdpBindAddress = "127.0.0.1", UdpPort = SYSLOG_UDP_PORT, TcpBindAddress = "127.0.0.1", TcpPort = SYSLOG_TCP_PORT, SaveAll = true };
                settings.HostAssignmentsModel.TemplatesModel.AddId(consolidation.Id);
                settings.HostAssignmentsModel.Exclusions.Add(excluded.ToString());
                await roap.InvokeMethodAsync(syslog, "Update", new object[] { this, settings });
                // The same readiness poll as the first test: a connect succeeds once the TCP
                // listener has rebound.
                await Poll(async () => { try { using (var c = new TcpClient()) { await c.ConnectAsync(IPAddress.Loopback, SYSLOG_TCP_PORT); return true; } } catch (SocketException) { return false; } }, ok => ok, "the TCP listener");

                using (var udp = new UdpClient(new IPEndPoint(source, 0)))
                using (var other = new UdpClient(new IPEndPoint(excluded, 0)))
                {
                    // A bare "<14>" header with no timestamp; this message only serves to create
                    // the host.
                    var first = Encoding.UTF8.GetBytes("<14>hello " + tag);
                    await udp.SendAsync(first, first.Length, new IPEndPoint(IPAddress.Loopback, SYSLOG_UDP_PORT));
                    var host = await Poll(async () => ((HostModel[])await roap.InvokeMethodAsync(hosts, "Read", new object[] { this })).SingleOrDefault(h => h.Name == hostName), h => h != null, "the sender's host");
                    await Started(roap, monitors, host.Id, consolidation);

                    // PRI 11 would be user.error. This datagram comes from the excluded address
                    // and must leave no host behind.
                    var dropped = Encoding.UTF8.GetBytes("<11>excluded " + tag);
                    await other.SendAsync(dropped, dropped.Length, new IPEndPoint(IPAddress.Loopback, SYSLOG_UDP_PORT));
                    // Has no PRI at all, so the listener's default applies. It is read back below
                    // as Notice and User, that is PRI 13 = 1 × 8 + 5.
                    var plain = Encoding.UTF8.GetBytes("no priority " + tag);
                    await udp.SendAsync(plain, plain.Length, new IPEndPoint(IPAddress.Loopback, SYSLOG_UDP_PORT));
                    using (var tcp = new TcpClient(new IPEndPoint(source, 0)))
                    {
                        await tcp.ConnectAsync(IPAddress.Loopback, SYSLOG_TCP_PORT);
                        // The text contains a newline. For example, "<10>framed\nline 1a2b3c4d" is
                        // 24 UTF-8 bytes, so the frame sent is "24 <10>framed\nline 1a2b3c4d". A
                        // newline-framed reader would split it in two; the octet count keeps it
                        // one message.
                        var text = $"<10>framed\nline {tag}";
                        var frame = Encoding.UTF8.GetBytes($"{Encoding.UTF8.GetByteCount(text)} {text}");
                        await tcp.GetStream().WriteAsync(frame, 0, frame.Length);
                    }

                    var readerParams = new ReaderParams { PageType = LogViewerPageTypes.Entries, XPerPage = 100, MoveToPage = 1, ShowInfo = true, ShowWarning = true, ShowCritical = true };
                    // Waits for at least two rows ending with the tag.
                    var table = (await Poll(async () => (TableReadResponse)await roap.InvokeMethodAsync(repository, "GetSyslogTable", new object[] { this, 0u, hostName, readerParams, false }),
                        r => r.DataTable?.Rows.Count(row => Cell(r.DataTable, row, "MESSAGE").EndsWith(tag)) >= 2, "the stored entries")).DataTable;
                    // The whole datagram becomes the message, since it has no header to strip.
                    var plainRow = table.Rows.Single(row => Cell(table, row, "MESSAGE") == "no priority " + tag);
                    Assert.Equal(EvriVio.Priority.Notice, Enum.Parse(typeof(EvriVio.Priority), Cell(table, plainRow, "PRIORITY")));
                    Assert.Equal(EvriVio.Facility.User, Enum.Parse(typeof(EvriVio.Facility), Cell(table, plainRow, "FACILITY")));
                    var framedRow = table.Rows.Single(row => Cell(table, row, "MESSAGE") == $"framed\nline {tag}");
                    // PRI 10 = 1 × 8 + 2, which is severity critical.
                    Assert.Equal(EvriVio.Priority.Critical, Enum.Parse(typeof(EvriVio.Priority), Cell(table, framedRow, "PRIORITY")));
                    // By now the plain datagram, sent after the excluded one, is stored, so the
                    // excluded datagram has already been handled.
                    Assert.DoesNotContain(((HostModel[])await roap.InvokeMethodAsync(hosts, "Read", new object[] { this })), h => h.Name == excluded.ToString());
                }
            }
            finally
            {
                if (roap != null)
                {
                    if (original != null)
                        await Try(() => roap.InvokeMethodAsync(syslog, "Update", new object[] { this, original }));
                    await Try(() => roap.InvokeMethodAsync(repository, "DeleteLog", new object[] { this, new LogRepositoryLogModel(0, LogTypes.Syslog, hostName, "Syslog") }));
                    var host = ((HostModel[])await roap.InvokeMethodAsync(hosts, "Read", new object[] { this })).SingleOrDefault(h => h.Name == hostName);
                    if (host != null)
                        await Try(() => roap.InvokeMethodAsync(hosts, "Delete", new object[] { this, host.Id }));
                    if (consolidation != null)
                        await Try(() => roap.InvokeMethodAsync(templates, "Delete", new object[] { this, consolidation.Id }));
                    client.Close();
                }
                ServiceStartTests.Stop(process, lockFile);
            }
        }

        /// <summary>
        /// The SNMP trap server set to an unprivileged port: a v2c trap sent with Debian's snmptrap makes the
        /// sender a host with the assigned trap consolidation template; it and the next trap are stored and read
        /// back through the log repository, as is a v1 trap, while a trap with an unknown community is dropped.
        /// </summary>
        [Fact]
        public async Task SnmpTrapIsReceivedStoredAndQueried()
        {
            var user = NewUser(out var password);
            var name = "Trap test " + Guid.NewGuid().ToString("N").Substring(0, 8);
            // Only the address string is needed. snmptrap's --clientaddr sends from it, and the
            // host is named after it.
            var hostName = NewLoopbackAddress().ToString();
            var tag = Guid.NewGuid().ToString("N").Substring(0, 8);

            var lockFile = Path.Combine(Path.GetTempPath(), $"sms-test-{Guid.NewGuid():N}.lock");
            var process = ServiceStartTests.Start(lockFile, new StringBuilder());
            BaseClient client = null;
            RemoteObjectAccessProtocolClient roap = null;
            ObjectInterfaceDefinition templates = null, hosts = null, traps = null, repository = null;
            SnmpTrapServerModel original = null;
            TemplateModel consolidation = null;
            try
            {
                (client, roap, templates) = ServiceStartTests.SignIn(user, password);
                var definitions = roap.GetInterfaceDefinitions();
                hosts = definitions.Single(d => d.ObjectInterface.Id == HOSTS);
                traps = definitions.Single(d => d.ObjectInterface.Id == SNMP_TRAP_SERVER);
                repository = definitions.Single(d => d.ObjectInterface.Id == LOG_REPOSITORY);
                var monitors = definitions.Single(d => d.ObjectInterface.Id == MONITORS);

                // A trap consolidation template on the real-time schedule, assigned below to hosts
                // made from new senders.
                consolidation = (TemplateModel)await roap.InvokeMethodAsync(templates, "Create", new object[] { this, new TemplateModel(TemplateTypes.SNMPTrapConsolidation) { Name = name, TypeModel = new SnmpTrapConsolidationModel(), SchedulesModel = await RealTime(roap) } });
                original = (SnmpTrapServerModel)await roap.InvokeMethodAsync(traps, "Read", new object[] { this });
                var settings = new SnmpTrapServerModel(original) { Enabled = true, BindAddress = "127.0.0.1", Port = SNMP_TRAP_PORT, SaveAll = true, IdMethodType = HostIdMethodTypes.TrapDispatcherInformation };
                // Only "public" is accepted. SendTrap uses it, and the "wrong" trap below does
                // not.
                settings.Communities = new System.Collections.Generic.List<string> { "public" };
                settings.HostAssignmentsModel.TemplatesModel.AddId(consolidation.Id);
                await roap.InvokeMethodAsync(traps, "Update", new object[] { this, settings });

                // The server restarts after Update returns: the first trap is sent until the sender is a host.
                HostModel host = null;
                // Counts the sends so each repeated first trap is distinct, for example "hello
                // 1a2b3c4d 3" in the third round.
                var sent = 0;
                await Poll(async () =>
                {
                    // A trap goes out every round, because one sent before the server listens is
                    // lost. Each round blocks while snmptrap runs.
                    SendTrap(hostName, $"hello {tag} {++sent}");
                    host = ((HostModel[])await roap.InvokeMethodAsync(hosts, "Read", new object[] { this })).SingleOrDefault(h => h.Name == hostName);
                    return host;
                }, h => h != null, "the sender's host");
                await Started(roap, monitors, host.Id, consolidation);

                // Sent only after the template has started, so this trap must be stored.
                SendTrap(hostName, "trap " + tag);
                // The same page settings as the syslog reads, in the trap reader's own type.
                var readerParams = new SnmpTrapReaderParams { PageType = LogViewerPageTypes.Entries, XPerPage = 100, MoveToPage = 1, ShowInfo = true, ShowWarning = true, ShowCritical = true };
                // VALUE holds the string that the trap carries in its variable binding.
                var table = (await Poll(async () => (TableReadResponse)await roap.InvokeMethodAsync(repository, "GetSnmpTrapTable", new object[] { this, 0u, hostName, readerParams, false }),
                    r => r.DataTable?.Rows.Any(row => Cell(r.DataTable, row, "VALUE") == "trap " + tag) == true, "the stored trap")).DataTable;
                // The trap that made the host is stored too (traps sent before the server listened are not received).
                Assert.Contains(table.Rows, row => Cell(table, row, "VALUE").StartsWith($"hello {tag} "));
                var trap = table.Rows.Single(row => Cell(table, row, "VALUE") == "trap " + tag);
                // HOST is the address given to --clientaddr.
                Assert.Equal(hostName, Cell(table, trap, "HOST"));

                // A trap with a community the server does not know is dropped; a v1 trap is stored too.
                Run("snmptrap", $"-v 2c -c wrong --clientaddr={hostName} 127.0.0.1:{SNMP_TRAP_PORT} '' 1.3.6.1.4.1.8072.2.3.0.1 1.3.6.1.4.1.8072.2.3.2.1 s \"wrong {tag}\"");
                // A v1 trap: enterprise OID, empty agent address, generic type 6
                // (enterprise-specific), a specific code, empty uptime, then one string binding.
                Run("snmptrap", $"-v 1 -c public --clientaddr={hostName} 127.0.0.1:{SNMP_TRAP_PORT} 1.3.6.1.4.1.8072.2.3 '' 6 17 '' 1.3.6.1.4.1.8072.2.3.2.1 s \"v1 {tag}\"");
                // Waits for the v1 trap. The "wrong" trap was sent before it, and the assert below
                // checks that it was not stored.
                table = (await Poll(async () => (TableReadResponse)await roap.InvokeMethodAsync(repository, "GetSnmpTrapTable", new object[] { this, 0u, hostName, readerParams, false }),
                    r => r.DataTable?.Rows.Any(row => Cell(r.DataTable, row, "VALUE") == "v1 " + tag) == true, "the stored v1 trap")).DataTable;
                Assert.DoesNotContain(table.Rows, row => Cell(table, row, "VALUE") == "wrong " + tag);
            }
            finally
            {
                if (roap != null)
                {
                    if (original != null)
                        await Try(() => roap.InvokeMethodAsync(traps, "Update", new object[] { this, original }));
                    // The host's trap log, named "SNMP Traps", with id 0.
                    await Try(() => roap.InvokeMethodAsync(repository, "DeleteLog", new object[] { this, new LogRepositoryLogModel(0, LogTypes.SnmpTrap, hostName, "SNMP Traps") }));
                    var host = ((HostModel[])await roap.InvokeMethodAsync(hosts, "Read", new object[] { this })).SingleOrDefault(h => h.Name == hostName);
                    if (host != null)
                        await Try(() => roap.InvokeMethodAsync(hosts, "Delete", new object[] { this, host.Id }));
                    if (consolidation != null)
                        await Try(() => roap.InvokeMethodAsync(templates, "Delete", new object[] { this, consolidation.Id }));
                    client.Close();
                }
                ServiceStartTests.Stop(process, lockFile);
            }
        }

        /// <summary>A v2c trap from the address, as Debian's snmptrap sends it.</summary>
        private static void SendTrap(string source, string text)
        {
            // The empty '' uptime argument lets snmptrap fill in the uptime itself, and type s
            // sends the text as a string binding.
            Run("snmptrap", $"-v 2c -c public --clientaddr={source} 127.0.0.1:{SNMP_TRAP_PORT} '' 1.3.6.1.4.1.8072.2.3.0.1 1.3.6.1.4.1.8072.2.3.2.1 s \"{text}\"");
        }

        /// <summary>
        /// Runs a tool and fails the test unless it exits within 10 s with code 0.
        /// </summary>
        internal static void Run(string file, string arguments)
        {
            using (var p = Process.Start(new ProcessStartInfo(file, arguments) { UseShellExecute = false, RedirectStandardError = true }))
            {
                // Standard error is read to the end before waiting, so a full pipe cannot stall
                // the tool. ReadToEnd returns only once the tool closes the stream.
                var error = p.StandardError.ReadToEnd();
                // The tool's standard error goes into the failure message.
                Assert.True(p.WaitForExit(10000) && p.ExitCode == 0, file + ": " + error);
            }
        }

        /// <summary>
        /// SNMP get through the monitors object's probe against Debian's snmpd on an unprivileged port: the
        /// SNMP get template reads the agent's real value; with a wrong community the agent stays silent and
        /// the call gives the client's time-out error.
        /// </summary>
        [Fact]
        public async Task SnmpGetReadsTheAgentsValueAndAWrongCommunityTimesOut()
        {
            var user = NewUser(out var password);
            var name = "Snmp get test " + Guid.NewGuid().ToString("N").Substring(0, 8);
            // snmpd listens on this loopback address, and the host created below points at it.
            var address = NewLoopbackAddress().ToString();
            var location = "h8 rack " + Guid.NewGuid().ToString("N").Substring(0, 8);
            var conf = Path.Combine(Path.GetTempPath(), $"snmpd-{Guid.NewGuid():N}.conf");
            // The read-only community is accepted from any 127/8 address. sysLocation is set to
            // the random text that the get must return.
            File.WriteAllText(conf, $"rocommunity h8community 127.0.0.0/8\nsysLocation {location}\n");
            // -f keeps snmpd in the foreground so this process handle tracks it, -Lo logs to
            // standard output, -C skips the default config files and -c reads only this one. The
            // last argument is the UDP address and port to listen on.
            var snmpd = Process.Start(new ProcessStartInfo("/usr/sbin/snmpd", $"-f -Lo -C -c {conf} udp:{address}:{SNMPD_PORT}") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true });

            var lockFile = Path.Combine(Path.GetTempPath(), $"sms-test-{Guid.NewGuid():N}.lock");
            var process = ServiceStartTests.Start(lockFile, new StringBuilder());
            BaseClient client = null;
            RemoteObjectAccessProtocolClient roap = null;
            ObjectInterfaceDefinition templates = null, hosts = null;
            HostModel host = null;
            TemplateModel template = null;
            try
            {
                (client, roap, templates) = ServiceStartTests.SignIn(user, password);
                var definitions = roap.GetInterfaceDefinitions();
                hosts = definitions.Single(d => d.ObjectInterface.Id == HOSTS);
                var monitors = definitions.Single(d => d.ObjectInterface.Id == MONITORS);

                var model = new HostModel(address);
                // SNMP v2 to the agent's port with the community from the config file. Timeout
                // bounds how long a get waits for a reply.
                model.SnmpClientModel = new SnmpClientModel { Enabled = true, Version = SnmpVersionTypes.V2, Port = SNMPD_PORT, CommunityGet = "h8community", Timeout = 2 };
                host = (HostModel)await roap.InvokeMethodAsync(hosts, "Create", new object[] { this, model });
                // The get monitor reads OID 1.3.6.1.2.1.1.6.0, the sysLocation scalar set in the
                // config.
                template = (TemplateModel)await roap.InvokeMethodAsync(templates, "Create", new object[] { this, new TemplateModel(TemplateTypes.SNMPGetMonitor)
                {
                    Name = name,
                    TypeModel = new SnmpGetMonitorModel { Oid = "1.3.6.1.2.1.1.6.0", Name = "sysLocation" },
                } });

                // snmpd answers once it has started.
                var value = await Poll(async () => { try { return (SnmpValueModel)await roap.InvokeMethodAsync(monitors, "GetSnmpValue", new object[] { this, host.Id, template.Id }); } catch (Exception) { return null; } }, v => v != null, "snmpd's answer");
                Assert.Equal(location, value.Value);
                Assert.Equal("1.3.6.1.2.1.1.6.0", value.Oid);
                Assert.Equal(ResultState.OK, value.State);

                // The host is switched to a community the agent's config does not list.
                host.SnmpClientModel.CommunityGet = "wrong";
                await roap.InvokeMethodAsync(hosts, "Update", new object[] { this, host });
                // The agent stays silent for an unknown community, as the test expects, so the get
                // can fail only by its time-out. The message thrown must contain "timed out".
                var error = await Assert.ThrowsAnyAsync<Exception>(() => roap.InvokeMethodAsync(monitors, "GetSnmpValue", new object[] { this, host.Id, template.Id }));
                Assert.Contains("timed out", error.Message);
            }
            finally
            {
                if (roap != null)
                {
                    if (host != null)
                        await Try(() => roap.InvokeMethodAsync(hosts, "Delete", new object[] { this, host.Id }));
                    if (template != null)
                        await Try(() => roap.InvokeMethodAsync(templates, "Delete", new object[] { this, template.Id }));
                    client.Close();
                }
                ServiceStartTests.Stop(process, lockFile);
                // snmpd runs until it is killed; HasExited skips the kill if it has already
                // stopped.
                if (!snmpd.HasExited)
                    snmpd.Kill();
                // Waits up to 10 s for snmpd to exit before the handle is disposed and the config
                // file deleted.
                snmpd.WaitForExit(10000);
                snmpd.Dispose();
                File.Delete(conf);
            }
        }
    }
}
