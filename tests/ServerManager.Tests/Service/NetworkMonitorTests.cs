/*
 * Runs the service's network, mail, web, certificate and database monitors end to end against the
 * loopback address. Each test starts in-process peers that speak just enough of a protocol (UDP
 * responders for DNS and NTP, TCP line servers for WHOIS, SMTP, POP3 and IMAP, an HttpListener and
 * a TLS server) or uses a local MariaDB, then hands RunAsync a list of named template models.
 * RunAsync starts the service, signs in as a fresh administrator, creates a host, assigns and
 * executes every template, polls the monitors object until each run leaves a result, deletes what
 * it made and stops the service. The tests then compare each result's state and display text with
 * what their peer was built to provoke, and close their peers in finally blocks so the fixed ports
 * are free again.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using ServerManagerLibrary;
using XPlatformWindowsShared.Protocols;
using Xunit;
using Xunit.Abstractions;

namespace ServerManager.Tests.Service
{
    /// <summary>
    /// Network and database templates assigned to the host 127.0.0.1 run in the started
    /// service against peers this test runs (or MariaDB) and against closed ports; the results are read
    /// back through the monitors object.
    /// </summary>
    [Collection("Service")]
    public class NetworkMonitorTests
    {
        /// <summary>
        /// Interface ids used to pick the hosts, monitors and directory services objects out of the
        /// signed-in connection's interface definitions; Single throws if an id matches none or
        /// more than one.
        /// </summary>
        private const string HOSTS_OBJECT_ID = "5B0E60D6C1A94B0C9B1B3F8E2A7D4C11";
        private const string MONITORS_OBJECT_ID = "CD56E278DCDF43A692AD9E20C383F192";
        private const string DIRECTORY_SERVICES_OBJECT_ID = "1C1CC243E8314AF8BE8EA2040E00A043";
        // Nothing listens here (the range 30900-30999 is this test's).
        private const int CLOSED_PORT = 30999;

        /// <summary>
        /// Sink for the xUnit test output; the database test writes the messages of its client
        /// failures here.
        /// </summary>
        private readonly ITestOutputHelper output;

        public NetworkMonitorTests(ITestOutputHelper output)
        {
            this.output = output;
        }

        /// <summary>
        /// Starts the service, signs in, creates the host 127.0.0.1 (its SSH settings: a user at the closed
        /// port) and one template per model, assigns and runs each and returns their results by template
        /// name; deletes what it made.
        /// </summary>
        private async Task<Dictionary<string, SResultModel>> RunAsync(params (string Name, BaseTemplateTypeModel Model)[] templates)
        {
            // A fresh user name and password per run, written to the service's user file in the
            // Administrators group before the service starts, so sign-in below uses an account no
            // other run shares, e.g. "net" followed by eight hex characters.
            string user = "net" + Guid.NewGuid().ToString("N").Substring(0, 8), password = Guid.NewGuid().ToString("N");
            WinAuthUserStore.SetUser(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "EvriVio", "Server Manager 2022", "Users.xml"), user, null, password, "Administrators");
            // A space and eight hex characters added to every name the run creates, so leftovers
            // from other runs cannot collide; results are keyed by the name without it.
            var suffix = " " + Guid.NewGuid().ToString("N").Substring(0, 8);
            // A lock file unique to this run, handed to both Start and Stop.
            var lockFile = Path.Combine(Path.GetTempPath(), $"sms-test-{Guid.NewGuid():N}.lock");
            // Started outside the try, so the outer finally runs only once a process exists and
            // then always stops it.
            var process = ServiceStartTests.Start(lockFile, new StringBuilder());
            var results = new Dictionary<string, SResultModel>();
            try
            {
                // SignIn yields the client connection, the object through which interface methods
                // are invoked, and the templates object's definition; the client is closed in the
                // inner finally.
                var (client, roap, templatesObject) = ServiceStartTests.SignIn(user, password);
                var hosts = roap.GetInterfaceDefinitions().Single(d => d.ObjectInterface.Id == HOSTS_OBJECT_ID);
                var monitors = roap.GetInterfaceDefinitions().Single(d => d.ObjectInterface.Id == MONITORS_OBJECT_ID);
                // The host is the loopback address; its SFTP client settings point at the closed
                // port with a made-up user, and the SSH template in the database test, which sets
                // no port, is expected to fail with 30999 in its message.
                var host = (HostModel)await roap.InvokeMethodAsync(hosts, "Create", new object[] { this, new HostModel("127.0.0.1") { Description = "NetworkMonitorTests" + suffix, SftpClientModel = new SftpClientModel { Port = CLOSED_PORT, User = "h9", Pswd = "x" } } });
                // Templates are collected as they are created, so the finally block deletes
                // exactly those, even if a later creation or assignment throws.
                var created = new List<TemplateModel>();
                var directories = roap.GetInterfaceDefinitions().Single(d => d.ObjectInterface.Id == DIRECTORY_SERVICES_OBJECT_ID);
                DirectoryServiceModel directory = null;
                try
                {
                    // The directory templates read a directory service at the closed port.
                    if (templates.Any(t => t.Model is BaseDirectoryServiceMonitorModel))
                    {
                        // The directory service is created before any template, because each
                        // directory-based model needs its Id set before its template is stored.
                        directory = (DirectoryServiceModel)await roap.InvokeMethodAsync(directories, "Create", new object[] { this, new DirectoryServiceModel { Name = "ldap" + suffix, Host = $"127.0.0.1:{CLOSED_PORT}", Path = "DC=h9,DC=test" } });
                        foreach (var t in templates.Select(t => t.Model).OfType<BaseDirectoryServiceMonitorModel>())
                            t.DirectoryServiceId = directory.Id;
                    }
                    // For each model the template type comes from TypeOf; the template is created,
                    // assigned to the host (the call must return true) and executed at once.
                    foreach (var (name, model) in templates)
                    {
                        var template = new TemplateModel(TypeOf(model)) { Name = name + suffix };
                        template.TypeModel = model;
                        template = (TemplateModel)await roap.InvokeMethodAsync(templatesObject, "Create", new object[] { this, template });
                        created.Add(template);
                        Assert.True((bool)await roap.InvokeMethodAsync(hosts, "AssignTemplateToHost", new object[] { this, host.Id, template.Id }));
                        // A template with no schedule also runs on the service's own passes: one may be under way.
                        try { await roap.InvokeMethodAsync(monitors, "Execute", new object[] { this, new[] { host.Id, template.Id } }); }
                        catch (Exception e) when (e.Message == ServerManagerLibrary.Resources.ALREADY_RUNNING) { }
                    }
                    // One stopwatch for all templates: the 45 second budget is shared, so once it
                    // is spent each remaining template is polled once and stored with whatever
                    // result its status holds at that moment.
                    var sw = Stopwatch.StartNew();
                    foreach (var template in created)
                    {
                        MonitorStatusModel status;
                        // Polls until the run has ended and left its result.
                        do
                        {
                            // The status is requested with the host and template ids as a pair, in
                            // the same form Execute took.
                            status = (MonitorStatusModel)await roap.InvokeMethodAsync(monitors, "GetStatus", new object[] { this, new[] { host.Id, template.Id } });
                            // A run counts as done only when it is not running and has an
                            // execution time; the 200 ms pause is taken only when another poll
                            // will follow.
                            if (status.IsRunning || status.LastTimeExecuted == null)
                                await Task.Delay(200);
                        }
                        while ((status.IsRunning || status.LastTimeExecuted == null) && sw.Elapsed < TimeSpan.FromSeconds(45));
                        // Strips the run's suffix to key the result by the name the test gave:
                        // "tcp closed a1b2c3d4" is 19 characters, minus the 9-character suffix
                        // leaves "tcp closed".
                        results[template.Name.Substring(0, template.Name.Length - suffix.Length)] = status.SResultModel;
                    }
                }
                finally
                {
                    // Cleanup runs in reverse of creation: templates first, then the directory
                    // service they referenced, then the host they were assigned to, and only then
                    // is the client closed.
                    foreach (var template in created)
                        await roap.InvokeMethodAsync(templatesObject, "Delete", new object[] { this, template.Id });
                    if (directory != null)
                        await roap.InvokeMethodAsync(directories, "Delete", new object[] { this, directory.Id });
                    await roap.InvokeMethodAsync(hosts, "Delete", new object[] { this, host.Id });
                    client.Close();
                }
            }
            finally
            {
                // The service is stopped even when sign-in, a run or the cleanup throws.
                ServiceStartTests.Stop(process, lockFile);
            }
            // Returned only after the service has stopped; a failure above throws instead of
            // returning partial results.
            return results;
        }

        /// <summary>
        /// Maps each model class to the template type that the TemplateModel constructor takes; an
        /// unlisted model throws NotSupportedException naming its class, so a new model needs a
        /// case here before RunAsync can run it.
        /// </summary>
        private static TemplateTypes TypeOf(BaseTemplateTypeModel model)
        {
            switch (model)
            {
                case PingMonitorModel _: return TemplateTypes.PingMonitor;
                case TcpPortMonitorModel _: return TemplateTypes.TCPPortMonitor;
                case DnsMonitorModel _: return TemplateTypes.DNSMonitor;
                case DNSBLMonitorModel _: return TemplateTypes.DNSBLMonitor;
                case NtpMonitorModel _: return TemplateTypes.NTPMonitor;
                case DomainExpirationMonitorModel _: return TemplateTypes.DomainExpiration;
                case HttpMonitorModel _: return TemplateTypes.HTTPMonitor;
                case SSLCertificateMonitorModel _: return TemplateTypes.SSLCertificate;
                case EmailMonitorModel _: return TemplateTypes.EmailMonitor;
                case SmtpMonitorModel _: return TemplateTypes.SMTPMonitor;
                case Pop3MonitorModel _: return TemplateTypes.POP3Monitor;
                case ImapMonitorModel _: return TemplateTypes.IMAPMonitor;
                case DatabaseMonitorModel _: return TemplateTypes.DatabaseMonitor;
                case LdapMonitorModel _: return TemplateTypes.LDAPMonitor;
                case SshMonitorModel _: return TemplateTypes.SSH;
                case ADUserMonitorModel _: return TemplateTypes.ADUserMonitor;
            }
            throw new NotSupportedException(model.GetType().Name);
        }

        /// <summary>
        /// Looks the result up by its unsuffixed name (a missing key throws), checks the state,
        /// then checks that each text occurs in the display message; a null message fails any text
        /// check, and each failure message shows the actual state and message.
        /// </summary>
        private static void AssertResult(Dictionary<string, SResultModel> results, string name, ResultState state, params string[] texts)
        {
            var result = results[name];
            Assert.True(result.State == state, $"{name}: {result.State} {result.DisplayMessage}");
            foreach (var text in texts)
                Assert.True(result.DisplayMessage?.Contains(text) == true, $"{name}: \"{text}\" not in {result.DisplayMessage}");
        }

        /// <summary>Runs a peer that answers each UDP datagram on the port with what the function makes of it.</summary>
        private static UdpClient UdpPeer(int port, Func<byte[], byte[]> answer)
        {
            // Binding here, before the background task starts, makes a port that is already taken
            // throw in the test itself.
            var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, port));
            // The receive loop replies to whichever endpoint sent each datagram; it ends when
            // Close disposes the client, and the catch clauses absorb the resulting exception.
            Task.Run(async () =>
            {
                try
                {
                    while (true)
                    {
                        var received = await udp.ReceiveAsync();
                        var reply = answer(received.Buffer);
                        await udp.SendAsync(reply, reply.Length, received.RemoteEndPoint);
                    }
                }
                catch (ObjectDisposedException) { }
                catch (SocketException) { }
            });
            return udp;
        }

        /// <summary>Runs a peer that serves each TCP connection on the port with the function.</summary>
        private static TcpListener TcpPeer(int port, Func<TcpClient, Task> serve)
        {
            var listener = new TcpListener(IPAddress.Loopback, port);
            // Started synchronously, so the port is already listening before RunAsync runs any
            // monitor.
            listener.Start();
            // The accept loop ends when Stop disposes the listener and the pending accept throws.
            Task.Run(async () =>
            {
                try
                {
                    while (true)
                    {
                        var client = await listener.AcceptTcpClientAsync();
                        // Each connection is served on its own task, so a slow or hanging session
                        // does not hold up later ones; the client is disposed when serving ends,
                        // and IO or socket errors from a client hanging up are dropped.
                        var _ = Task.Run(async () =>
                        {
                            using (client)
                            {
                                try { await serve(client); }
                                catch (IOException) { }
                                catch (SocketException) { }
                            }
                        });
                    }
                }
                catch (ObjectDisposedException) { }
                catch (SocketException) { }
            });
            return listener;
        }

        /// <summary>
        /// A DNS answer: names under "listed.test" and "www.h9.test" have the address 127.0.0.2, others do
        /// not exist.
        /// </summary>
        private static byte[] DnsAnswer(byte[] query)
        {
            var labels = new List<string>();
            var i = 12;
            for (; query[i] != 0; i += query[i] + 1)
                labels.Add(Encoding.ASCII.GetString(query, i + 1, query[i]));
            // Skips the zero byte plus the 2-byte type and 2-byte class, so end is one past the
            // question: for the example 24 + 5 = 29 bytes of header and question are copied.
            var end = i + 5;
            var name = string.Join(".", labels).ToLowerInvariant();
            // Names ending in .listed.test stand for any blocklist lookup in that zone, so the
            // host reads as listed there; the same lookup under clean.test gets name-not-found.
            var found = name.EndsWith(".listed.test") || name == "www.h9.test";
            var reply = new List<byte>(query.Take(end));
            // Flags: 0x81 sets the response bit and keeps recursion desired; 0x80 then adds
            // recursion available with response code 0, and 0x83 the same with code 3, name does
            // not exist.
            reply[2] = 0x81;
            reply[3] = (byte)(found ? 0x80 : 0x83);
            // The answer count is 1 when found and 0 otherwise; authority and additional counts
            // are cleared because the reply carries no such records.
            reply[6] = 0; reply[7] = (byte)(found ? 1 : 0);
            reply[8] = reply[9] = reply[10] = reply[11] = 0;
            if (found)
                reply.AddRange(new byte[] { 0xC0, 0x0C, 0, 1, 0, 1, 0, 0, 0, 60, 0, 4, 127, 0, 0, 2 });
            return reply.ToArray();
        }

        /// <summary>An SNTP server answer of stratum 2 with the leap indicator given (3: alarm, clock not synchronized).</summary>
        private static byte[] NtpAnswer(byte[] request, byte leap)
        {
            // A 48-byte NTP packet with no extension fields; every field not set below stays zero.
            var reply = new byte[48];
            // The first byte packs the leap indicator (two bits), version 3 and mode 4 (server):
            // with leap 0 it is 0x1C, with leap 3 it is 0xDC.
            reply[0] = (byte)((leap << 6) | (3 << 3) | 4);
            reply[1] = 2;
            // The request's transmit timestamp (bytes 40-47) is echoed as the originate timestamp
            // (bytes 24-31), which lets the client match the reply to its request.
            Array.Copy(request, 40, reply, 24, 8);
            // Seconds since the NTP epoch of 1900 in UTC; the fractional halves of the timestamps
            // stay zero.
            var seconds = (ulong)(DateTime.UtcNow - new DateTime(1900, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
            // Writes the low 32 bits of the seconds big-endian into both the receive (offset 32)
            // and transmit (offset 40) timestamps: i = 0 shifts by 24 for the highest byte, i = 3
            // by 0 for the lowest.
            for (var i = 0; i < 4; i++)
                reply[32 + i] = reply[40 + i] = (byte)(seconds >> (24 - 8 * i));
            return reply;
        }

        /// <summary>
        /// Socket-level monitors: ping and TCP to 127.0.0.1, DNS, DNSBL and NTP against this test's UDP
        /// responders, domain expiration against its WHOIS responder; and each against a closed port or a
        /// failing answer.
        /// </summary>
        [Fact]
        public async Task SocketMonitorsReportPeersAndClosedPorts()
        {
            // 400 days ahead keeps the domain expiry well outside any warning window, so the whois
            // template is expected OK; the date it shows is compared in local time below.
            var expiry = DateTime.UtcNow.AddDays(400);
            // Each peer has its own port in the 30900-30999 range, distinct from the other tests'
            // peers and from the closed port.
            var dns = UdpPeer(30953, DnsAnswer);
            var ntp = UdpPeer(30923, q => NtpAnswer(q, 0));
            var ntpAlarm = UdpPeer(30924, q => NtpAnswer(q, 3));
            // The TCP peer accepts and closes at once; a completed connection is all the port
            // monitor is expected to need.
            var tcp = TcpPeer(30901, c => Task.CompletedTask);
            var whois = TcpPeer(30943, async c =>
            {
                var stream = c.GetStream();
                // Reads the single query line before answering, then replies with a WHOIS record
                // whose expiry date is in ISO 8601 UTC form; disposing the client afterwards
                // closes the connection and ends the record.
                await new StreamReader(stream).ReadLineAsync();
                var answer = Encoding.ASCII.GetBytes($"Domain Name: 127.0.0.1\r\nRegistry Expiry Date: {expiry:yyyy-MM-ddTHH:mm:ssZ}\r\n");
                await stream.WriteAsync(answer, 0, answer.Length);
            });
            try
            {
                // All templates run in one service session: reachable peers and right answers are
                // expected OK, closed ports and wrong or failing answers critical.
                var results = await RunAsync(
                    ("ping", new PingMonitorModel()),
                    ("tcp", new TcpPortMonitorModel { Port = 30901 }),
                    ("tcp closed", new TcpPortMonitorModel { Port = CLOSED_PORT }),
                    ("dns", new DnsMonitorModel { Port = 30953, TestHost = "www.h9.test", TestIP = "127.0.0.2", Timeout = 3000 }),
                    ("dns wrong address", new DnsMonitorModel { Port = 30953, TestHost = "www.h9.test", TestIP = "127.0.0.9", Timeout = 3000 }),
                    ("dns no such name", new DnsMonitorModel { Port = 30953, TestHost = "nothing.h9.test", Timeout = 3000 }),
                    ("dnsbl", new DNSBLMonitorModel { DnsServer = "127.0.0.1", DnsPort = 30953, DnsZones = new StringListModel { "clean.test", "listed.test" } }),
                    ("ntp", new NtpMonitorModel { NtpServer = "127.0.0.1", Port = 30923, Timeout = 3000 }),
                    ("ntp alarm", new NtpMonitorModel { NtpServer = "127.0.0.1", Port = 30924, Timeout = 3000 }),
                    ("ntp closed", new NtpMonitorModel { NtpServer = "127.0.0.1", Port = CLOSED_PORT, Timeout = 3000 }),
                    ("whois", new DomainExpirationMonitorModel { WhoIsServer = "127.0.0.1", WhoIsPort = 30943 }),
                    ("whois closed", new DomainExpirationMonitorModel { WhoIsServer = "127.0.0.1", WhoIsPort = CLOSED_PORT }));

                AssertResult(results, "ping", ResultState.OK, "127.0.0.1");
                AssertResult(results, "tcp", ResultState.OK, "30901");
                AssertResult(results, "tcp closed", ResultState.Critical, "30999");
                AssertResult(results, "dns", ResultState.OK, "127.0.0.2");
                AssertResult(results, "dns wrong address", ResultState.Critical, "127.0.0.9");
                AssertResult(results, "dns no such name", ResultState.Critical);
                AssertResult(results, "dnsbl", ResultState.Critical, "listed.test");
                // Only the listed zone may be named, showing that the clean zone's name-not-found
                // answer was not counted as a listing.
                Assert.DoesNotContain("clean.test", results["dnsbl"].DisplayMessage);
                AssertResult(results, "ntp", ResultState.OK);
                AssertResult(results, "ntp alarm", ResultState.Critical);
                AssertResult(results, "ntp closed", ResultState.Critical);
                // The monitor is expected to show the expiry as a local short date, so the
                // expected text is converted the same way.
                AssertResult(results, "whois", ResultState.OK, expiry.ToLocalTime().ToShortDateString());
                AssertResult(results, "whois closed", ResultState.Critical);
            }
            finally
            {
                // Closing the peers frees their ports and ends their loops.
                dns.Close();
                ntp.Close();
                ntpAlarm.Close();
                tcp.Stop();
                whois.Stop();
            }
        }

        /// <summary>
        /// Serves a line protocol on the port: sends the greeting, then for each line the answer (which may
        /// read further lines or write interim replies); the session ends after QUIT or LOGOUT.
        /// </summary>
        private static TcpListener LinePeer(int port, string greeting, Func<string, StreamReader, StreamWriter, string> answer)
        {
            // Every session reads and writes ASCII with CRLF line ends and flushes each write, so
            // interim replies written by the answer function reach the client before the final
            // one.
            return TcpPeer(port, async c =>
            {
                var stream = c.GetStream();
                var reader = new StreamReader(stream, Encoding.ASCII);
                var writer = new StreamWriter(stream, Encoding.ASCII) { NewLine = "\r\n", AutoFlush = true };
                await writer.WriteLineAsync(greeting);
                string line;
                while ((line = await reader.ReadLineAsync()) != null)
                {
                    // The answer may hold several lines joined by CRLF; WriteLineAsync adds the
                    // last line end.
                    await writer.WriteLineAsync(answer(line, reader, writer));
                    // The session ends after the reply to QUIT as the first word or to an IMAP
                    // tagged LOGOUT as the second word, so the closing reply is still sent first.
                    var words = line.ToUpperInvariant().Split(' ');
                    if (words[0] == "QUIT" || (words.Length > 1 && words[1] == "LOGOUT"))
                        break;
                }
            });
        }

        /// <summary>
        /// The credentials the mail peers accept; the wrong-password templates send anything else.
        /// </summary>
        private const string MAIL_USER = "h9", MAIL_PASSWORD = "secret";

        /// <summary>An SMTP server that takes PLAIN sign-in of the test's user and keeps the messages sent.</summary>
        private static string SmtpAnswer(string line, StreamReader reader, StreamWriter writer, List<string> mailbox)
        {
            var words = line.Split(' ');
            switch (words[0].ToUpperInvariant())
            {
                case "EHLO":
                case "HELO":
                    return "250-localhost\r\n250-AUTH PLAIN\r\n250 8BITMIME";
                case "AUTH":
                    // Expects the inline form AUTH PLAIN followed by base64, whose decoded value
                    // is an empty authorization id, the user and the password, each preceded by a
                    // NUL.
                    var plain = Encoding.UTF8.GetString(Convert.FromBase64String(words[2]));
                    return plain == $"\0{MAIL_USER}\0{MAIL_PASSWORD}" ? "235 2.7.0 Authentication successful" : "535 5.7.8 Authentication credentials invalid";
                case "DATA":
                    // The 354 go-ahead is written here directly before the body is read, since the
                    // final 250 can be returned only after the terminating dot line.
                    writer.WriteLine("354 End data with <CR><LF>.<CR><LF>");
                    var message = new StringBuilder();
                    string data;
                    // Reads body lines up to a lone dot and undoes dot-stuffing, so a sent line
                    // "..x" is stored as ".x"; every stored line ends in CRLF.
                    while ((data = reader.ReadLine()) != null && data != ".")
                        message.Append(data.StartsWith("..") ? data.Substring(1) : data).Append("\r\n");
                    // Locked because the POP3 peer reads and deletes from the same list on other
                    // connections.
                    lock (mailbox) mailbox.Add(message.ToString());
                    return "250 2.0.0 Ok: queued";
                case "QUIT":
                    return "221 2.0.0 Bye";
            }
            // Every other command, such as MAIL FROM, RCPT TO or RSET, is accepted with 250.
            return "250 2.0.0 Ok";
        }

        /// <summary>A POP3 server over the mailbox for the test's user (USER/PASS, STAT, TOP, RETR, DELE).</summary>
        private static Func<string, StreamReader, StreamWriter, string> Pop3Answer(List<string> mailbox)
        {
            // The user and the deletion marks live in the closure; the factory is called once in
            // the mail test, so every POP3 connection there shares them.
            string user = null;
            var deleted = new HashSet<int>();
            return (line, reader, writer) =>
            {
                var words = line.Split(' ');
                lock (mailbox)
                {
                    switch (words[0].ToUpperInvariant())
                    {
                        case "CAPA":
                            return "+OK\r\nUSER\r\nTOP\r\nUIDL\r\n.";
                        case "UIDL":
                            // Unique ids come from each message's hash code, numbered from 1 in
                            // list order.
                            return "+OK\r\n" + string.Concat(mailbox.Select((m, i) => $"{i + 1} h9-{m.GetHashCode():x}\r\n")) + ".";
                        case "USER":
                            user = words[1];
                            return "+OK";
                        case "PASS":
                            // Sign-in succeeds only when USER named the test's user and PASS
                            // carries its password.
                            return user == MAIL_USER && words[1] == MAIL_PASSWORD ? "+OK signed in" : "-ERR [AUTH] Authentication failed";
                        case "STAT":
                            // Reports the message count and the total length in characters.
                            return $"+OK {mailbox.Count} {mailbox.Sum(m => m.Length)}";
                        case "TOP":
                        case "RETR":
                            // Message numbers are 1-based, so number 1 is list index 0; TOP
                            // ignores any line-count argument and returns only the headers.
                            var text = mailbox[int.Parse(words[1]) - 1];
                            if (words[0].ToUpperInvariant() == "TOP")
                                text = text.Substring(0, text.IndexOf("\r\n\r\n") + 4);
                            // Dot-stuffs lines starting with a dot and rejoins with CRLF; as the
                            // stored text ends in CRLF the last split element is empty, so the
                            // join ends in CRLF and the appended dot forms the terminating line.
                            return "+OK\r\n" + string.Join("\r\n", text.Split(new[] { "\r\n" }, StringSplitOptions.None).Select(l => l.StartsWith(".") ? "." + l : l)) + ".";
                        case "DELE":
                            // DELE only marks the 0-based index; nothing is removed until QUIT.
                            deleted.Add(int.Parse(words[1]) - 1);
                            return "+OK";
                        case "QUIT":
                            // Removes in descending index order so each removal leaves the lower
                            // indices in place: marks 0 and 2 remove index 2, then index 0.
                            foreach (var i in deleted.OrderByDescending(i => i))
                                mailbox.RemoveAt(i);
                            return "+OK bye";
                    }
                }
                return "+OK";
            };
        }

        /// <summary>An IMAP server that takes LOGIN of the test's user and has an empty INBOX.</summary>
        private static string ImapAnswer(string line, StreamReader reader, StreamWriter writer)
        {
            var words = line.Split(' ');
            // The first word is the client's tag, echoed in every completion line.
            var tag = words[0];
            switch (words.Length > 1 ? words[1].ToUpperInvariant() : "")
            {
                case "CAPABILITY":
                    return $"* CAPABILITY IMAP4rev1\r\n{tag} OK CAPABILITY completed";
                case "LOGIN":
                    // Quoted and bare user names and passwords are both accepted; quotes are
                    // trimmed before comparing.
                    return words[2].Trim('"') == MAIL_USER && words[3].Trim('"') == MAIL_PASSWORD
                        ? $"{tag} OK [CAPABILITY IMAP4rev1] LOGIN completed"
                        : $"{tag} NO [AUTHENTICATIONFAILED] Invalid credentials";
                case "LIST":
                    // A LIST whose pattern is an empty string asks only for the hierarchy
                    // delimiter and gets a non-selectable root; any other pattern lists just
                    // INBOX.
                    return (line.EndsWith("\"\"") ? "* LIST (\\Noselect) \"/\" \"\"" : "* LIST (\\HasNoChildren) \"/\" INBOX") + $"\r\n{tag} OK LIST completed";
                case "LOGOUT":
                    return $"* BYE\r\n{tag} OK LOGOUT completed";
            }
            // Other commands, such as SELECT, get a plain tagged OK.
            return $"{tag} OK completed";
        }

        /// <summary>
        /// Mail monitors against this test's SMTP, POP3 and IMAP servers: each signs in (SMTP also sends its
        /// test message), the round trip sends through SMTP and finds and deletes the message through POP3;
        /// a wrong password and a closed port are critical with the server's or the socket's message.
        /// </summary>
        [Fact]
        public async Task MailMonitorsSignInAndReportRefusals()
        {
            // One mailbox is shared by the SMTP and POP3 peers, so a message sent by the round
            // trip can be found and deleted through POP3.
            var mailbox = new List<string>();
            var smtp = LinePeer(30925, "220 localhost ESMTP", (l, r, w) => SmtpAnswer(l, r, w, mailbox));
            var pop3 = LinePeer(30910, "+OK POP3 ready", Pop3Answer(mailbox));
            var imap = LinePeer(30914, "* OK [CAPABILITY IMAP4rev1] IMAP ready", ImapAnswer);
            try
            {
                // The email template sends through the SMTP peer and receives through the POP3
                // peer, with a longer timeout to cover both legs.
                var results = await RunAsync(
                    ("smtp", new SmtpMonitorModel { Port = 30925, UserName = MAIL_USER, Pswd = MAIL_PASSWORD, FromEmail = "sm@localhost", TestEmail = "h9@localhost", Timeout = 5000 }),
                    ("smtp wrong password", new SmtpMonitorModel { Port = 30925, UserName = MAIL_USER, Pswd = "wrong", Timeout = 5000 }),
                    ("pop3", new Pop3MonitorModel { Port = 30910, UserName = MAIL_USER, Pswd = MAIL_PASSWORD, Timeout = 5000 }),
                    ("pop3 wrong password", new Pop3MonitorModel { Port = 30910, UserName = MAIL_USER, Pswd = "wrong", Timeout = 5000 }),
                    ("imap", new ImapMonitorModel { Port = 30914, UserName = MAIL_USER, Pswd = MAIL_PASSWORD, Timeout = 5000 }),
                    ("imap wrong password", new ImapMonitorModel { Port = 30914, UserName = MAIL_USER, Pswd = "wrong", Timeout = 5000 }),
                    ("imap closed", new ImapMonitorModel { Port = CLOSED_PORT, Timeout = 5000 }),
                    ("email", new EmailMonitorModel { Port = 30925, UserName = MAIL_USER, Pswd = MAIL_PASSWORD, FromEmail = "sm@localhost", TestEmail = "h9@localhost", RecvType = EmailRecvTypes.POP3, RecvPort = 30910, RecvUserName = MAIL_USER, RecvPswd = MAIL_PASSWORD, Timeout = 10000 }));

                AssertResult(results, "smtp", ResultState.OK, "30925");
                // Each wrong password is expected to carry the peer's own refusal text in the
                // message.
                AssertResult(results, "smtp wrong password", ResultState.Critical, "Authentication credentials invalid");
                AssertResult(results, "pop3", ResultState.OK, "30910");
                AssertResult(results, "pop3 wrong password", ResultState.Critical, "Authentication failed");
                AssertResult(results, "imap", ResultState.OK, "30914");
                AssertResult(results, "imap wrong password", ResultState.Critical, "Invalid credentials");
                AssertResult(results, "imap closed", ResultState.Critical, "30999");
                AssertResult(results, "email", ResultState.OK, "h9@localhost");
                // Locked since peer tasks may still be touching the list.
                lock (mailbox)
                {
                    // The SMTP monitor's test messages are left; the round trip's own (its subject ends
                    // with a unique id) was deleted.
                    Assert.NotEmpty(mailbox);
                    // The pattern looks for 32 lowercase hex digits after "Subject:" with no
                    // further colon in between.
                    Assert.All(mailbox, m => Assert.DoesNotMatch("Subject:[^:]*[0-9a-f]{32}", m));
                }
            }
            finally
            {
                smtp.Stop();
                pop3.Stop();
                imap.Stop();
            }
        }

        /// <summary>
        /// HTTP against this test's HttpListener (page found, text missing, error code, closed port) and,
        /// over TLS with a certificate the test makes, HTTPS and the SSL certificate monitor: OK with the
        /// expiry date, a warning within the days, critical when the self-made chain is validated.
        /// </summary>
        [Fact]
        public async Task HttpAndCertificateMonitorsReadLocalListeners()
        {
            // Certificate files are made in a fresh temporary directory, deleted once the
            // certificate has been loaded into memory.
            var dir = Path.Combine(Path.GetTempPath(), "h9-tls-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            X509Certificate2 certificate;
            try
            {
                Openssl(dir, "req -x509 -newkey rsa:2048 -nodes -keyout key.pem -out cert.pem -days 100 -subj /CN=127.0.0.1");
                // Packs key and certificate into a PKCS#12 file protected by the password h9,
                // which the next line uses to load it.
                Openssl(dir, "pkcs12 -export -out cert.pfx -inkey key.pem -in cert.pem -passout pass:h9 -keypbe PBE-SHA1-3DES -certpbe PBE-SHA1-3DES -macalg sha1");
                certificate = new X509Certificate2(Path.Combine(dir, "cert.pfx"), "h9");
            }
            finally
            {
                Directory.Delete(dir, true);
            }

            // Plain HTTP peer: the root path answers 200 and any other path 404, both with the
            // same small page.
            var http = new HttpListener();
            http.Prefixes.Add("http://127.0.0.1:30980/");
            http.Start();
            // The loop ends when Close makes GetContextAsync throw one of the caught exception
            // types.
            var serving = Task.Run(async () =>
            {
                try
                {
                    while (true)
                    {
                        var context = await http.GetContextAsync();
                        var page = Encoding.UTF8.GetBytes("<html>hello h9</html>");
                        context.Response.StatusCode = context.Request.Url.AbsolutePath == "/" ? 200 : 404;
                        context.Response.OutputStream.Write(page, 0, page.Length);
                        context.Response.Close();
                    }
                }
                catch (Exception e) when (e is ObjectDisposedException || e is HttpListenerException || e is InvalidOperationException) { }
            });
            // TLS peer presenting the self-signed certificate; it reads the request headers up to
            // the blank line and answers one fixed HTTP response.
            var tls = TcpPeer(30944, async c =>
            {
                using (var ssl = new SslStream(c.GetStream()))
                {
                    await ssl.AuthenticateAsServerAsync(certificate);
                    var reader = new StreamReader(ssl, Encoding.ASCII);
                    string line;
                    while (!string.IsNullOrEmpty(line = await reader.ReadLineAsync())) { }
                    // Content-Length 13 matches the body "hello over h9": 5 + 1 + 4 + 1 + 2
                    // characters.
                    var answer = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Type: text/html\r\nContent-Length: 13\r\nConnection: close\r\n\r\nhello over h9");
                    await ssl.WriteAsync(answer, 0, answer.Length);
                }
            });
            try
            {
                // With the certificate valid 100 days, a 30-day threshold is expected OK and a
                // 200-day threshold covers the expiry, giving a warning; the chain check is
                // expected to fail because the certificate is self-signed.
                var results = await RunAsync(
                    ("http", new HttpMonitorModel { Port = 30980, Contains = "HELLO H9", DoesNotContain = "error", Timeout = 5000 }),
                    ("http text missing", new HttpMonitorModel { Port = 30980, Contains = "goodbye", Timeout = 5000 }),
                    ("http not found", new HttpMonitorModel { Port = 30980, Document = "missing.html", Timeout = 5000 }),
                    ("http closed", new HttpMonitorModel { Port = CLOSED_PORT, Timeout = 5000 }),
                    ("https", new HttpMonitorModel { Https = true, Port = 30944, Contains = "over h9", ValidateSslCertificate = false, Timeout = 5000 }),
                    ("ssl", new SSLCertificateMonitorModel { Port = 30944, Days = 30, ValidateChain = false }),
                    ("ssl expiring", new SSLCertificateMonitorModel { Port = 30944, Days = 200, ValidateChain = false }),
                    ("ssl chain", new SSLCertificateMonitorModel { Port = 30944, Days = 30, ValidateChain = true }),
                    ("ssl closed", new SSLCertificateMonitorModel { Port = CLOSED_PORT }));

                // The page says "hello h9" while the template looks for "HELLO H9", and OK is
                // expected, so the text check is expected to ignore case.
                AssertResult(results, "http", ResultState.OK, "200");
                AssertResult(results, "http text missing", ResultState.Critical, "goodbye");
                AssertResult(results, "http not found", ResultState.Critical, "404");
                AssertResult(results, "http closed", ResultState.Critical, "30999");
                // The HTTPS result is expected to name the URL it fetched, built from the host and
                // the port.
                AssertResult(results, "https", ResultState.OK, "https://127.0.0.1:30944/");
                AssertResult(results, "ssl", ResultState.OK, certificate.NotAfter.ToShortDateString());
                AssertResult(results, "ssl expiring", ResultState.Warning, certificate.NotAfter.ToShortDateString());
                AssertResult(results, "ssl chain", ResultState.Critical);
                AssertResult(results, "ssl closed", ResultState.Critical, "30999");
            }
            finally
            {
                // Closing the listener ends the serving loop; stopping the TLS listener ends its
                // accept loop.
                http.Close();
                tls.Stop();
            }
        }

        /// <summary>
        /// Runs the openssl command line in the given directory and fails the test with its
        /// combined output unless it exits with 0 within 30 seconds.
        /// </summary>
        private static void Openssl(string dir, string args)
        {
            var psi = new ProcessStartInfo("openssl", args) { WorkingDirectory = dir, UseShellExecute = false, RedirectStandardError = true, RedirectStandardOutput = true };
            using (var process = Process.Start(psi))
            {
                // Both streams are read to their end before waiting, so the process has finished
                // writing by the time its exit is checked.
                var output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
                Assert.True(process.WaitForExit(30000) && process.ExitCode == 0, output);
            }
        }

        /// <summary>Runs SQL as MariaDB's root through its client (the test's user is made and dropped this way).</summary>
        internal static void MariaDb(string sql)
        {
            // Runs the MariaDB client as root; the SQL goes in through standard input, so no
            // statement appears on the command line.
            var psi = new ProcessStartInfo("mariadb", "-u root") { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardError = true, RedirectStandardOutput = true };
            using (var process = Process.Start(psi))
            {
                process.StandardInput.Write(sql);
                // Closing standard input ends the client's input, so it runs the statements and
                // exits.
                process.StandardInput.Close();
                var output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
                Assert.True(process.WaitForExit(30000) && process.ExitCode == 0, output);
            }
        }

        /// <summary>
        /// The database monitor against MariaDB, through MySql.Data and through ODBC (unixODBC with MariaDB's
        /// driver): the query's value (OK, and critical when the trigger's comparison meets it) and a wrong
        /// password; SQL Server, Oracle, LDAP, SSH and the AD user monitor have no peer here and end in their
        /// client's connection failure.
        /// </summary>
        [Fact]
        public async Task DatabaseMonitorsQueryMariaDbAndReportClientFailures()
        {
            string user = "h9" + Guid.NewGuid().ToString("N").Substring(0, 8), password = Guid.NewGuid().ToString("N");
            MariaDb($"CREATE USER '{user}'@'localhost' IDENTIFIED BY '{password}'; CREATE USER '{user}'@'127.0.0.1' IDENTIFIED BY '{password}';");
            try
            {
                // MySql.Data connection string for port 3306 on the loopback address without TLS;
                // the 5 second connect timeout bounds a failed attempt.
                var mysql = $"Server=127.0.0.1;Port=3306;Uid={user};Pwd={password};SslMode=None;Connect Timeout=5";
                // The trigger compares the query's value 42 with Value: Equal to 41 is not met, so
                // OK is expected; Equal to 42 is met, so critical.
                var results = await RunAsync(
                    ("mysql", new DatabaseMonitorModel { DatabaseType = DatabaseMonitorTypes.MySql, ConnectionString = mysql, Query = "SELECT 6 * 7", Trigger = true, OperandType = OperandTypes.Equal, Value = "41" }),
                    ("mysql triggered", new DatabaseMonitorModel { DatabaseType = DatabaseMonitorTypes.MySql, ConnectionString = mysql, Query = "SELECT 6 * 7", Trigger = true, OperandType = OperandTypes.Equal, Value = "42" }),
                    ("mysql wrong password", new DatabaseMonitorModel { DatabaseType = DatabaseMonitorTypes.MySql, ConnectionString = mysql.Replace(password, "wrong"), Query = "SELECT 1" }),
                    ("sqlserver", new DatabaseMonitorModel { DatabaseType = DatabaseMonitorTypes.SqlServer, ConnectionString = $"Server=127.0.0.1,{CLOSED_PORT};User Id=sa;Password=x;Connect Timeout=5", Query = "SELECT 1" }),
                    ("oracle", new DatabaseMonitorModel { DatabaseType = DatabaseMonitorTypes.Oracle, ConnectionString = $"Data Source=127.0.0.1:{CLOSED_PORT}/XE;User Id=system;Password=x", Query = "SELECT 1 FROM DUAL" }),
                    ("odbc", new DatabaseMonitorModel { DatabaseType = DatabaseMonitorTypes.Odbc, ConnectionString = $"Driver={{MariaDB Unicode}};Server=127.0.0.1;Port=3306;Uid={user};Pwd={password}", Query = "SELECT 6 * 7" }),
                    ("ldap", new LdapMonitorModel { Port = CLOSED_PORT }),
                    ("ssh", new SshMonitorModel { Command = "echo h9", Timeout = 5000 }),
                    ("ad user", new ADUserMonitorModel { UserNames = new StringListModel { "h9" } }));

                AssertResult(results, "mysql", ResultState.OK, "42");
                AssertResult(results, "mysql triggered", ResultState.Critical, "42");
                // Client-library failures are expected as Error rather than Critical; the wrong
                // password shows the server's access-denied text.
                AssertResult(results, "mysql wrong password", ResultState.Error, "Access denied");
                AssertResult(results, "sqlserver", ResultState.Error);
                AssertResult(results, "oracle", ResultState.Error);
                // The ODBC string's doubled braces become single ones in the interpolated string,
                // naming the driver {MariaDB Unicode}.
                AssertResult(results, "odbc", ResultState.OK, "42");
                AssertResult(results, "ldap", ResultState.Critical);
                // The SSH template sets no port of its own and is expected to fail at the closed
                // port from the host's SFTP settings.
                AssertResult(results, "ssh", ResultState.Critical, "30999");
                // The AD user template reads the directory service RunAsync created at the closed
                // port.
                AssertResult(results, "ad user", ResultState.Error);
                // The failures checked without a fixed text have their state and message written
                // to the test output.
                foreach (var name in new[] { "sqlserver", "oracle", "ldap", "ssh", "ad user" })
                    output.WriteLine($"{name}: {results[name].State} {results[name].DisplayMessage}");
            }
            finally
            {
                // IF EXISTS lets the drop succeed even when one of the creates failed part way.
                MariaDb($"DROP USER IF EXISTS '{user}'@'localhost'; DROP USER IF EXISTS '{user}'@'127.0.0.1';");
            }
        }
    }
}
