/*
 * Exercises the object server end to end through its client library. Each test signs in through
 * the shared fixture, looks up object definitions by id, and then lists them, invokes methods,
 * subscribes to events or uploads a file before closing its own client. The fixture's permissions
 * drive every expectation: which accounts authenticate, which objects each account sees, and which
 * calls fail with "Access denied.". All tests share one server instance, so each test opens and
 * closes its own connection.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using XPlatformShared;
using XPlatformShared.Protocols;
using Xunit;

namespace ServerManager.Tests.Server
{
    /// <summary>
    /// The object server and its client library talking over TCP on 127.0.0.1.
    /// </summary>
    public class ObjectServerTests : IClassFixture<ServerFixture>
    {
        /// <summary>
        /// Bounds each remote call and each wait for events or uploads, so a missing answer fails
        /// the test instead of hanging it.
        /// </summary>
        private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(10);

        private readonly ServerFixture fixture;

        public ObjectServerTests(ServerFixture fixture)
        {
            this.fixture = fixture;
        }

        /// <summary>
        /// Single throws when the id is absent or appears twice. An object hidden from the caller
        /// therefore fails the lookup rather than yielding null.
        /// </summary>
        private static ObjectInterfaceDefinition Find(RemoteObjectAccessProtocolClient roap, string id)
        {
            return roap.GetInterfaceDefinitions().Single(d => d.ObjectInterface.Id == id);
        }

        [Fact]
        public void SignedInClientListsTheObjectDefinitions()
        {
            var (client, auth, roap) = fixture.SignIn("alice", fixture.AlicePassword);
            Assert.True(auth.IsAuthenticated);
            Assert.Equal("alice", auth.UserName);

            var ids = roap.GetInterfaceDefinitions().Select(d => d.ObjectInterface.Id).ToArray();
            Assert.Contains(LicenseObject.OBJECT_ID, ids);
            Assert.Contains(LogObject.OBJECT_ID, ids);
            Assert.Contains(UploadObject.OBJECT_ID, ids);
            var hello = Find(roap, HelloObject.HelloObjectImplementation.OBJECT_ID);
            // The three parameters match the three arguments passed when the method is invoked:
            // the caller object, a string and an integer.
            Assert.Contains(hello.ObjectInterface.Methods, m => m.Name == "HelloMethod" && m.Parameters.Length == 3);
            Assert.Contains(hello.ObjectInterface.Events, e => e.Name == "HelloEvent");
            client.Close();
        }

        [Fact]
        public void WrongPasswordIsRefusedAndObjectsStayClosed()
        {
            var (client, auth, roap) = fixture.SignIn("alice", "wrong");
            Assert.False(auth.IsAuthenticated);
            // After a refused sign-in, even listing the objects throws, and the message comes from
            // the server.
            var ex = Assert.ThrowsAny<Exception>(() => roap.GetInterfaceDefinitions());
            Assert.Equal("Access denied.", ex.Message);
            client.Close();
        }

        [Fact]
        public void AccountWithoutPasswordSignsInByNameOnlyAndPasswordAccountDoesNot()
        {
            // The anonymous account has no password in the users file, so a name-only sign-in
            // works for it. The same sign-in fails for alice, who has a password.
            var (anonymous, anonymousAuth, _) = fixture.SignIn("anonymous", null);
            var (alice, aliceAuth, _) = fixture.SignIn("alice", null);
            Assert.True(anonymousAuth.IsAuthenticated);
            Assert.False(aliceAuth.IsAuthenticated);
            anonymous.Close();
            alice.Close();
        }

        [Fact]
        public async Task HelloAnswersTheSignedInCaller()
        {
            var (client, _, roap) = fixture.SignIn("alice", fixture.AlicePassword);
            var hello = Find(roap, HelloObject.HelloObjectImplementation.OBJECT_ID);

            object result = await roap.InvokeMethodAsync(hello, "HelloMethod", new object[] { this, "abc", 7 }, Timeout);

            // CallerId is the signed-in account name, which the call's arguments do not contain,
            // so the server takes it from the session.
            Assert.Equal("Hello World!!!  CallerId=alice  Value=abc  Index=7", result);
            client.Close();
        }

        [Fact]
        public async Task MethodPermissionsOverrideTheObjectsGrant()
        {
            var (client, _, roap) = fixture.SignIn("bob", fixture.BobPassword);
            var hello = Find(roap, HelloObject.HelloObjectImplementation.OBJECT_ID);

            // bob holds Execute on the whole object, but the method-level grant for HelloMethod
            // lists only the Operators role, which bob lacks.
            var ex = await Assert.ThrowsAnyAsync<Exception>(() => roap.InvokeMethodAsync(hello, "HelloMethod", new object[] { this, "abc", 7 }, Timeout));
            Assert.Equal("Access denied.", ex.Message);
            // The object's own grant still covers its other methods.
            Assert.Null(await roap.InvokeMethodAsync(hello, "VoidTest", new object[] { this }, Timeout));
            client.Close();
        }

        [Fact]
        public void ObjectOfAUserIsHiddenFromOthers()
        {
            var (client, _, roap) = fixture.SignIn("bob", fixture.BobPassword);
            // The License object's only grant is a user permission for alice, so bob's listing
            // omits it entirely.
            Assert.DoesNotContain(roap.GetInterfaceDefinitions(), d => d.ObjectInterface.Id == LicenseObject.OBJECT_ID);
            client.Close();
        }

        [Fact]
        public async Task LicenseReadGivesTheEvaluationAndItsDaysLeft()
        {
            var (client, _, roap) = fixture.SignIn("alice", fixture.AlicePassword);
            var license = Find(roap, LicenseObject.OBJECT_ID);

            var licenses = (License[])await roap.InvokeMethodAsync(license, "Read", new object[] { this }, Timeout);

            var demo = Assert.Single(licenses);
            Assert.True(demo.IsDemo);
            // The upper bound DEMO_PERIOD + 1 allows for how the remaining days are rounded at the
            // period's start.
            Assert.InRange(demo.DaysRemaining, 1, DemoLicense.DEMO_PERIOD + 1);
            Assert.Equal("EvriVio Server Manager", demo.ProductName);
            client.Close();
        }

        [Fact]
        public async Task LogSubscriberReceivesTheServerLog()
        {
            var (client, _, roap) = fixture.SignIn("alice", fixture.AlicePassword);
            var log = Find(roap, LogObject.OBJECT_ID);
            var hello = Find(roap, HelloObject.HelloObjectImplementation.OBJECT_ID);
            var messages = new BlockingCollection<string>();
            // The test subscribes to both the single and the batched log event. Parameter 1
            // carries the message or an array of messages, and both feed one queue.
            await roap.SubscribeAsync(log, "LogEvent", (oid, e, p) => messages.Add((string)p[1]));
            await roap.SubscribeAsync(log, "LogEvents", (oid, e, p) => { foreach (string m in (string[])p[1]) messages.Add(m); });

            await roap.InvokeMethodAsync(hello, "VoidTest", new object[] { this }, Timeout);

            DateTime until = DateTime.Now + Timeout;
            string message = null;
            // Drains the queue until a message mentions VoidTest, the deadline passes or TryTake
            // times out. On a timeout, message is null, so the following assertion fails.
            while (DateTime.Now < until && messages.TryTake(out message, until - DateTime.Now) && !message.Contains("VoidTest called"))
            {
            }
            Assert.Equal("Hello Object - VoidTest called", message);
            client.Close();
        }

        [Fact]
        public async Task UploadedFileArrivesWithItsBytes()
        {
            var (client, _, roap) = fixture.SignIn("alice", fixture.AlicePassword);
            var upload = Find(roap, UploadObject.OBJECT_ID);
            // A fixed seed of 1 makes the random content the same on every run.
            byte[] bytes = new byte[150000];
            new Random(1).NextBytes(bytes);
            string fileName = Path.Combine(Path.GetTempPath(), $"xps-upload-{Guid.NewGuid():N}.dat");
            File.WriteAllBytes(fileName, bytes);
            // The capture fields are static and outlive single tests, so the signal is reset
            // before this upload.
            CapturingUploadObject.Uploaded.Reset();

            try
            {
                // 42 is the user command, which must reach the server as an unsigned integer.
                await roap.SendFileAsync(upload, new FileInfo(fileName), 42, null);

                // The server may finish storing the upload after SendFileAsync returns, so the
                // test waits for the capture signal before reading the fields.
                Assert.True(CapturingUploadObject.Uploaded.Wait(Timeout));
                Assert.Equal(bytes, CapturingUploadObject.LastBytes);
                Assert.Equal(42u, CapturingUploadObject.LastUserCommand);
                Assert.Equal(Path.GetFileName(fileName), CapturingUploadObject.LastFileName);
            }
            finally
            {
                File.Delete(fileName);
                client.Close();
            }
        }
    }
}
