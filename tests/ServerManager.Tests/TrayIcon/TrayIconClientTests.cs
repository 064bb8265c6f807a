/*
 * Drives the tray icon client against a real objects server on the loopback interface.
 * TestTrayIconObject is registered under the tray-icon id: it returns a fixed status and raises
 * its three events through FireEventSubscriptions on request. Each test instance writes a
 * temporary users file, picks a free port and starts a server with keep-alive, sign-in and
 * remote-object protocols; Dispose closes the server and deletes the file. Tests connect through
 * Connect, which retries while the listener is not up yet, then subscribe and read each event from
 * a blocking collection with a bounded wait.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using ServerManagerLibrary;
using ServerManagerTrayIcon;
using XPlatformServer;
using XPlatformServer.Protocols;
using XPlatformShared;
using XPlatformShared.Configuration;
using XPlatformShared.Protocols;
using XPlatformShared.Protocols.KeepAlive;
using XPlatformWindowsShared.Protocols;
using Xunit;

namespace ServerManager.Tests.TrayIcon
{
    /// <summary>
    /// The three delegates give the remote events their parameter shapes: an action with a status,
    /// a status alone, and raw bytes.
    /// </summary>
    public delegate void DesktopExActionEventDelegate(DesktopActionModel model, GlobalStatus globalStatus);

    public delegate void DesktopActionEventDelegate(GlobalStatus globalStatus);

    public delegate void SoundActionEventDelegate(byte[] bytes);

    /// <summary>
    /// The service's tray-icon object as the tray icon sees it (003 TrayIconObject: the same id,
    /// GetGlobalStatus and the three events), firing what the test asks.
    /// </summary>
    public class TestTrayIconObject : ObjectImplementationBase
    {
        /// <summary>
        /// A fixed status lets the test compare exactly what GetGlobalStatus returns across the
        /// connection.
        /// </summary>
        public static readonly GlobalStatus Status = new GlobalStatus { State = ResultState.Warning, Title = "Server Manager", Message = "2 monitors in warning" };

        /// <summary>
        /// Registering under TrayIconClient.OBJECT_ID is what lets the client find this object on
        /// the server.
        /// </summary>
        public TestTrayIconObject() : base(TrayIconClient.OBJECT_ID, "Tray Icon Object", "") { }

        [ObjectInterface]
        public GlobalStatus GetGlobalStatus(object sender)
        {
            return Status;
        }

        /// <summary>
        /// Events marked ObjectInterface can be subscribed to remotely; the Fire methods below
        /// raise them by name through nameof.
        /// </summary>
        [ObjectInterface]
        public event DesktopExActionEventDelegate DesktopActionExEvent;
        [ObjectInterface]
        public event DesktopActionEventDelegate DesktopActionEvent;
        [ObjectInterface]
        public event SoundActionEventDelegate SoundActionEvent;

        /// <summary>
        /// The argument array is built in the delegate's parameter order: action first, then
        /// status.
        /// </summary>
        public void FireDesktopActionEvent(DesktopActionModel model, GlobalStatus globalStatus)
        {
            FireEventSubscriptions(nameof(DesktopActionExEvent), new object[] { model, globalStatus });
        }

        public void FireDesktopActionEvent(GlobalStatus globalStatus)
        {
            FireEventSubscriptions(nameof(DesktopActionEvent), new object[] { globalStatus });
        }

        public void FireSoundActionEvent(byte[] bytes)
        {
            FireEventSubscriptions(nameof(SoundActionEvent), new object[] { bytes });
        }
    }

    /// <summary>
    /// The tray icon's connection through a real object server on 127.0.0.1: sign-in, finding the
    /// tray-icon object, the status, and each event handed on as the tray icon shows it.
    /// </summary>
    public class TrayIconClientTests : IDisposable
    {
        /// <summary>
        /// Ten seconds bounds both the connection retries and each wait for an event, so a lost
        /// event fails the test instead of hanging it.
        /// </summary>
        private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(10);

        /// <summary>
        /// A fresh file name per test instance keeps runs from sharing the same users.
        /// </summary>
        private readonly string usersFile = Path.Combine(Path.GetTempPath(), $"tray-users-{Guid.NewGuid():N}.xml");

        private readonly string password = Guid.NewGuid().ToString("N");

        private readonly Logger logger = new Logger();

        private readonly ObjectsServer server;

        private readonly int port;

        public TrayIconClientTests()
        {
            // Two users are written: "anonymous" with no password for the event test, and a second
            // with the random password for the sign-in test.
            WinAuthUserStore.SetUser(usersFile, "anonymous", null, null);
            WinAuthUserStore.SetUser(usersFile, "carol", null, password);

            // Binding to port 0 lets the system choose a free port; the listener is stopped
            // straight away so the server can bind that port.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();

            // The remote-object protocol is numbered 16, matching its key in the protocol table,
            // and creates TestTrayIconObject under the tray-icon id.
            var roap = new RemoteObjectAccessProtocolConfiguration(16, typeof(RemoteObjectAccessProtocolServer));
            roap.AddObject(TrayIconClient.OBJECT_ID, new ObjectConfiguration(TrayIconClient.OBJECT_ID, typeof(TestTrayIconObject)));
            var protocols = new Dictionary<ushort, ProtocolConfiguration>
            {
                { 1, new ProtocolConfiguration(1, typeof(KeepAliveProtocol)) },
                { 2, new WinAuthProtocolConfiguration(2, typeof(WinAuthProtocolServer)) { UsersFile = usersFile } },
                { 16, roap },
            };
            server = new ObjectsServer(new ServerConfiguration { Host = "127.0.0.1", Port = (uint)port }, protocols, logger);
        }

        public void Dispose()
        {
            // Closing the server frees the port before the temporary users file is removed.
            server.Close();
            File.Delete(usersFile);
        }

        /// <summary>Connects, waiting while the server may still be starting to listen.</summary>
        private ConnectionData Connect(IpcServerModel model)
        {
            // Only a SocketException is retried, and only until the deadline; any other failure,
            // such as a refused sign-in, propagates at once.
            DateTime until = DateTime.Now.Add(Timeout);
            while (true)
            {
                try
                {
                    return new TrayIconClient(logger).Connect(model);
                }
                catch (SocketException) when (DateTime.Now < until)
                {
                    Thread.Sleep(100);
                }
            }
        }

        private static T Take<T>(BlockingCollection<T> received)
        {
            // TryTake waits up to Timeout and returns false if nothing arrives, which turns a
            // missing event into a failed assertion.
            Assert.True(received.TryTake(out T item, Timeout), "nothing arrived");
            return item;
        }

        [Fact]
        public async Task EachEventOfTheTrayIconObjectArrivesAsTheTrayIconShowsIt()
        {
            // Id 7 comes back as the message's IpcServerModelId, showing that each message is
            // tagged with the server it came from.
            var model = new IpcServerModel { Id = 7, Name = "local", Host = "127.0.0.1", Port = port, User = "anonymous" };
            var messages = new BlockingCollection<MessageViewModel>();
            var statuses = new BlockingCollection<GlobalStatus>();
            var sounds = new BlockingCollection<byte[]>();
            var client = new TrayIconClient(logger);

            ConnectionData cd = Connect(model);
            try
            {
                Assert.Same(model, cd.IpcServerModel);
                Assert.Equal(TrayIconClient.OBJECT_ID, cd.Oid.ObjectInterface.Id);
                // Subscribing happens before any event is fired, so each Take below has something
                // to wait for.
                await client.SubscribeAsync(cd, messages.Add, statuses.Add, sounds.Add);

                GlobalStatus status = await client.GetGlobalStatusAsync(cd);
                Assert.Equal(ResultState.Warning, status.State);
                Assert.Equal("2 monitors in warning", status.Message);

                // The server builds the object from its configured type, so the instance is
                // fetched from the server in order to fire events on it.
                var obj = (TestTrayIconObject)server.GetObject(TrayIconClient.OBJECT_ID);
                obj.FireDesktopActionEvent(
                    new DesktopActionModel { Font = "Arial, 12pt", BackgroundColor = "#000000" },
                    new GlobalStatus { State = ResultState.Error, Title = "Disk C:", Message = "Disk full" });
                // The action leaves SetLevel off, so the Error state decides the level and style,
                // while the "12pt" font string gives a size of 12.
                MessageViewModel message = Take(messages);
                Assert.Equal(7u, message.IpcServerModelId);
                Assert.Equal(Level.Error, message.Level);
                Assert.Equal("TrayIconErrorStyle", message.ImageStyle);
                Assert.Equal("Disk C:", message.SubTitle);
                Assert.Equal("Disk full", message.Message);
                Assert.Equal(12f, message.FontSize);

                // The single-argument overload raises DesktopActionEvent, which reaches the status
                // handler rather than the message handler.
                obj.FireDesktopActionEvent(new GlobalStatus { State = ResultState.OK, Title = "Server Manager", Message = "All monitors OK" });
                Assert.Equal("All monitors OK", Take(statuses).Message);

                // The sound payload must arrive byte for byte unchanged.
                obj.FireSoundActionEvent(new byte[] { 82, 73, 70, 70 });
                Assert.Equal(new byte[] { 82, 73, 70, 70 }, Take(sounds));
            }
            finally
            {
                // Closing in finally releases the connection even when an assertion fails.
                cd.Client.Close();
            }
        }

        [Fact]
        public void AServerWithAPasswordSignsInWithItAndAWrongOneIsRefused()
        {
            var good = new IpcServerModel { Host = "127.0.0.1", Port = port, User = "carol", Pswd = password };
            ConnectionData cd = Connect(good);
            Assert.True(cd.Client.IsConnected);
            cd.Client.Close();

            var bad = new IpcServerModel { Host = "127.0.0.1", Port = port, User = "carol", Pswd = "wrong" };
            // ThrowsAny accepts any exception type; the message must be the access-denied resource
            // text, and because that is no SocketException, Connect does not retry.
            var ex = Assert.ThrowsAny<Exception>(() => Connect(bad));
            Assert.Equal(ServerManagerLibrary.Resources.ERROR_ACCESS_DENIED, ex.Message);
        }
    }
}
