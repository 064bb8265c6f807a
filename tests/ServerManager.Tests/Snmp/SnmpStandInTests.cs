using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Lextm.SharpSnmpLib;
using Lextm.SharpSnmpLib.Messaging;
using Lextm.SharpSnmpLib.Pipeline;
using Xunit;

namespace ServerManager.Tests.Snmp
{
    /// <summary>
    /// The SNMP stand-in (stubs/Lextm.SharpSnmpLib) encodes and decodes real SNMP messages: a
    /// v2c get answered by a small agent on 127.0.0.1, and a v2c trap sent to its receiver.
    /// </summary>
    public class SnmpStandInTests
    {
        private static readonly ObjectIdentifier SysDescr = new ObjectIdentifier("1.3.6.1.2.1.1.1.0");

        /// <summary>Answers one get request for the community "public" with sysDescr; other communities get no answer, as agents do.</summary>
        private static Task RunAgent(UdpClient agent, string description)
        {
            return Task.Run(async () =>
            {
                var received = await agent.ReceiveAsync();
                var request = MessageFactory.ParseMessages(received.Buffer, null)[0];
                Assert.Equal(SnmpType.GetRequestPdu, request.TypeCode());
                if (request.Parameters.UserName.ToString() != "public")
                    return;
                var response = new ResponseMessage(request.RequestId(), request.Version, request.Parameters.UserName, ErrorCode.NoError, 0,
                    request.Pdu().Variables.Select(v => new Variable(v.Id, new OctetString(description))).ToList());
                var bytes = response.ToBytes();
                await agent.SendAsync(bytes, bytes.Length, received.RemoteEndPoint);
            });
        }

        [Fact]
        public async Task GetRequestIsAnsweredWithTheAgentsValue()
        {
            using (var agent = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            {
                var endpoint = (IPEndPoint)agent.Client.LocalEndPoint;
                var agentTask = RunAgent(agent, "Linux test agent");
                var variables = await Task.Run(() => Messenger.Get(VersionCode.V2, endpoint, new OctetString("public"), new List<Variable> { new Variable(SysDescr) }, 5000));
                await agentTask;
                Assert.Single(variables);
                Assert.Equal(SysDescr, variables[0].Id);
                Assert.Equal("Linux test agent", variables[0].Data.ToString());
            }
        }

        [Fact]
        public async Task WrongCommunityTimesOut()
        {
            using (var agent = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            {
                var endpoint = (IPEndPoint)agent.Client.LocalEndPoint;
                var agentTask = RunAgent(agent, "unused");
                var ex = await Assert.ThrowsAsync<Lextm.SharpSnmpLib.Messaging.TimeoutException>(() => Task.Run(() => Messenger.Get(VersionCode.V2, endpoint, new OctetString("wrong"), new List<Variable> { new Variable(SysDescr) }, 500)));
                await agentTask;
                Assert.Contains("timed out", ex.Message);
            }
        }

        private sealed class ContextLog : ILogger
        {
            public readonly List<ISnmpContext> Contexts = new List<ISnmpContext>();
            public void Log(ISnmpContext context) { lock (Contexts) Contexts.Add(context); }
        }

        [Fact]
        public void V2TrapRoundTrip()
        {
            int port;
            using (var probe = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
                port = ((IPEndPoint)probe.Client.LocalEndPoint).Port;

            var received = new ManualResetEventSlim();
            TrapV2MessageReceivedEventArgs trap = null;
            var handler = new TrapV2MessageHandler();
            handler.MessageReceived += (s, e) => { trap = e; received.Set(); };
            var log = new ContextLog();
            var membership = new ComposedMembershipProvider(new IMembershipProvider[] { new Version2MembershipProvider(new OctetString("public"), new OctetString("public")) });
            var factory = new SnmpApplicationFactory(log, new ObjectStore(), membership, new MessageHandlerFactory(new[] { new HandlerMapping("v2,v3", "TRAPV2", handler) }));
            using (var listener = new Listener())
            using (var engine = new SnmpEngine(factory, listener, new EngineGroup()))
            {
                engine.Listener.AddBinding(new IPEndPoint(IPAddress.Loopback, port));
                engine.Start();

                var enterprise = new ObjectIdentifier("1.3.6.1.4.1.8072.2.3.0.1");
                var target = new IPEndPoint(IPAddress.Loopback, port);
                // A trap with the wrong community is dropped by the membership check.
                Messenger.SendTrapV2(1, VersionCode.V2, target, new OctetString("other"), enterprise, 42, new List<Variable> { new Variable(SysDescr, new OctetString("dropped")) });
                Messenger.SendTrapV2(2, VersionCode.V2, target, new OctetString("public"), enterprise, 4200,
                    new List<Variable> { new Variable(SysDescr, new OctetString("hello trap")), new Variable(new ObjectIdentifier("1.3.6.1.2.1.2.2.1.1.3"), new Integer32(-7)) });

                Assert.True(received.Wait(5000));
                Assert.Equal(enterprise, trap.TrapV2Message.Enterprise);
                Assert.Equal(4200u, trap.TrapV2Message.TimeStamp);
                var variables = trap.TrapV2Message.Scope.Pdu.Variables;
                Assert.Equal(2, variables.Count);
                Assert.Equal("hello trap", variables[0].Data.ToString());
                Assert.Equal(-7, ((Integer32)variables[1].Data).ToInt32());
                Assert.Equal(IPAddress.Loopback, trap.Sender.Address);
                lock (log.Contexts)
                    Assert.Contains(log.Contexts, c => c.LastException != null);
            }
        }
    }
}
