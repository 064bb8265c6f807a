/*
 * Builds one object server for the server tests. The constructor writes three accounts into a
 * temporary users file and reserves a free loopback port. It then registers four objects and their
 * permissions under protocol 16, next to keep-alive (1) and authentication (2), and creates the
 * server. NewClient retries connecting until the listener answers. SignIn sets up authentication,
 * then keep-alive, then object access. Dispose closes the server and deletes the users file.
 * CapturingUploadObject replaces the upload object so tests can read back what arrived.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using XPlatform.Client;
using XPlatformServer;
using XPlatformServer.Protocols;
using XPlatformShared;
using XPlatformShared.Configuration;
using XPlatformShared.Protocols;
using XPlatformShared.Protocols.KeepAlive;
using XPlatformShared.Protocols.WinAuth;
using XPlatformWindowsShared.Protocols;

namespace ServerManager.Tests.Server
{
    /// <summary>
    /// One object server for the server tests, on 127.0.0.1 and a free port, with its own users file:
    /// alice (password, role Operators), bob (password, no role), anonymous (no password).
    /// Hello is for the Operators role and for bob, but its HelloMethod for the Operators role only; the License
    /// object is for alice only.
    /// </summary>
    public class ServerFixture : IDisposable
    {
        /// <summary>
        /// Passwords are random for each fixture, so no fixed secret appears in the tests.
        /// </summary>
        public readonly string AlicePassword = Guid.NewGuid().ToString("N");

        public readonly string BobPassword = Guid.NewGuid().ToString("N");

        public readonly Logger Logger = new Logger();

        public readonly ObjectsServer Server;

        public readonly int Port;

        private readonly string usersFile = Path.Combine(Path.GetTempPath(), $"xps-users-{Guid.NewGuid():N}.xml");

        public ServerFixture()
        {
            // Only alice gets the Operators role, which Hello and its HelloMethod grant to.
            WinAuthUserStore.SetUser(usersFile, "alice", null, AlicePassword, "Operators");
            WinAuthUserStore.SetUser(usersFile, "bob", null, BobPassword);
            WinAuthUserStore.SetUser(usersFile, "anonymous", null, null);

            // Port 0 lets the system pick a free port. The listener is stopped right away so the
            // server can bind the same number.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();

            // The protocol id 16 must match both its key in the server's dictionary and the
            // client's entry.
            var roap = new RemoteObjectAccessProtocolConfiguration(16, typeof(RemoteObjectAccessProtocolServer));
            var license = new ObjectConfiguration(LicenseObject.OBJECT_ID, typeof(LicenseObject));
            license.AddUserPermission(new ObjectPermissions("alice", PermissionTypes.All));
            roap.AddObject(LicenseObject.OBJECT_ID, license);
            roap.AddObject(LogObject.OBJECT_ID, new ObjectConfiguration(LogObject.OBJECT_ID, typeof(LogObject)));
            roap.AddObject(UploadObject.OBJECT_ID, new ObjectConfiguration(UploadObject.OBJECT_ID, typeof(CapturingUploadObject)));
            var hello = new ObjectConfiguration(HelloObject.HelloObjectImplementation.OBJECT_ID, typeof(HelloObject.HelloObjectImplementation));
            hello.AddRolePermission(new ObjectPermissions("Operators", PermissionTypes.All));
            // bob's user grant covers the whole Hello object, but only with Execute.
            hello.AddUserPermission(new ObjectPermissions("bob", PermissionTypes.Execute));
            // This method-level grant narrows HelloMethod to the Operators role, overriding bob's
            // object-wide grant for that one method.
            hello.AddMethodRolePermission("HelloMethod", new ObjectPermissions("Operators", PermissionTypes.Execute));
            roap.AddObject(HelloObject.HelloObjectImplementation.OBJECT_ID, hello);

            var protocols = new Dictionary<ushort, ProtocolConfiguration>
            {
                { 1, new ProtocolConfiguration(1, typeof(KeepAliveProtocol)) },
                { 2, new WinAuthProtocolConfiguration(2, typeof(WinAuthProtocolServer)) { UsersFile = usersFile } },
                { 16, roap },
            };

            // The server gets the reserved port, and its host matches the one clients connect to.
            Server = new ObjectsServer(new ServerConfiguration { Host = "127.0.0.1", Port = (uint)Port }, protocols, Logger);
        }

        /// <summary>A connected client (the server may still be starting to listen).</summary>
        public BaseClient NewClient()
        {
            var protocols = new Dictionary<ushort, ProtocolConfiguration>
            {
                { 1, new ProtocolConfiguration(1, typeof(KeepAliveProtocol)) },
                { 2, new ProtocolConfiguration(2, typeof(WinAuthProtocolClient)) },
                { 16, new ProtocolConfiguration(16, typeof(RemoteObjectAccessProtocolClient)) },
            };
            var client = new Client(new ServerConfiguration { Host = "127.0.0.1", Port = (uint)Port }, protocols, Logger, true);
            // A refused connection is retried every 100 ms for up to 10 seconds. Once the deadline
            // passes, the exception filter is false and the SocketException propagates.
            DateTime until = DateTime.Now.AddSeconds(10);
            while (true)
            {
                try
                {
                    client.Connect();
                    return client;
                }
                catch (SocketException) when (DateTime.Now < until)
                {
                    Thread.Sleep(100);
                }
            }
        }

        /// <summary>Connects, signs in (a null password: sign-in by name only) and starts keep-alive and object access.</summary>
        public (BaseClient Client, WinAuthProtocolClient Auth, RemoteObjectAccessProtocolClient Roap) SignIn(string user, string password)
        {
            BaseClient client = NewClient();
            // Authentication is set up and performed before keep-alive and object access are
            // initialised.
            var auth = (WinAuthProtocolClient)client.Initialize(2);
            if (password == null)
            {
                // With no password only the name is sent, which succeeds only for accounts stored
                // without a password.
                auth.Authenticate(user);
            }
            else
            {
                auth.Authenticate(user, password, null);
            }
            client.Initialize(1);
            return (client, auth, (RemoteObjectAccessProtocolClient)client.Initialize(16));
        }

        public void Dispose()
        {
            Server.Close();
            File.Delete(usersFile);
        }
    }

    /// <summary>The upload object, keeping what it received for the test to check.</summary>
    public class CapturingUploadObject : UploadObject
    {
        /// <summary>
        /// The server creates the object from its type, so results go into static fields that the
        /// tests read through the class.
        /// </summary>
        public static byte[] LastBytes;

        public static uint LastUserCommand;

        public static string LastFileName;

        public static readonly ManualResetEventSlim Uploaded = new ManualResetEventSlim();

        public override void OnStreamUploaded(SessionBase session, ushort commandId, FileInfo fi, uint userCommand, string fileName)
        {
            // The bytes are copied from the received file before the base class handles the
            // upload.
            LastBytes = File.ReadAllBytes(fi.FullName);
            LastUserCommand = userCommand;
            LastFileName = fileName;
            base.OnStreamUploaded(session, commandId, fi, userCommand, fileName);
            // The signal is set last, so a waiting test finds every field already filled.
            Uploaded.Set();
        }
    }
}
