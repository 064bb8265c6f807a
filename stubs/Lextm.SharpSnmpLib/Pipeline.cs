// Stand-in for #SNMP (Lextm.SharpSnmpLib), which no registry here serves. This file: the UDP
// listener and the receiving pipeline (engine, community/user checks, handlers for v1 traps, v2
// traps and informs), as the service's trap receiver uses them.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Lextm.SharpSnmpLib.Messaging;
using Lextm.SharpSnmpLib.Security;

namespace Lextm.SharpSnmpLib.Messaging
{
    public sealed class MessageReceivedEventArgs : EventArgs
    {
        public MessageReceivedEventArgs(IPEndPoint sender, ISnmpMessage message, ListenerBinding binding)
        {
            Sender = sender;
            Message = message;
            Binding = binding;
        }

        public IPEndPoint Sender { get; }
        public ISnmpMessage Message { get; }
        public ListenerBinding Binding { get; }
    }

    /// <summary>One bound UDP socket of a listener.</summary>
    public sealed class ListenerBinding : IDisposable
    {
        private readonly Socket socket;
        private readonly Listener listener;

        internal ListenerBinding(Listener listener, IPEndPoint endpoint)
        {
            this.listener = listener;
            Endpoint = endpoint;
            socket = new Socket(endpoint.AddressFamily, SocketType.Dgram, ProtocolType.Udp);
            socket.Bind(endpoint);
            Task.Factory.StartNew(Receive, TaskCreationOptions.LongRunning);
        }

        public IPEndPoint Endpoint { get; }

        public void SendResponse(ISnmpMessage response, EndPoint receiver) => socket.SendTo(response.ToBytes(), receiver);

        private void Receive()
        {
            var buffer = new byte[65536];
            while (true)
            {
                EndPoint from = new IPEndPoint(Endpoint.AddressFamily == AddressFamily.InterNetworkV6 ? IPAddress.IPv6Any : IPAddress.Any, 0);
                int count;
                try { count = socket.ReceiveFrom(buffer, ref from); }
                catch (ObjectDisposedException) { return; }
                catch (SocketException ex)
                {
                    if (ex.SocketErrorCode == SocketError.ConnectionReset) continue;
                    if (!listener.Active) return;
                    listener.RaiseException(ex);
                    return;
                }
                try
                {
                    // Only the first message parsed from the datagram is raised in this stub,
                    // while #SNMP raises MessageReceived once for each message it parses.
                    var message = MessageFactory.ParseMessages(buffer.Take(count).ToArray(), listener.Users)[0];
                    listener.RaiseMessageReceived(new MessageReceivedEventArgs((IPEndPoint)from, message, this));
                }
                catch (Exception ex)
                {
                    listener.RaiseException(ex);
                }
            }
        }

        public void Dispose() => socket.Close();
    }

    /// <summary>Receives SNMP datagrams on its bindings.</summary>
    public sealed class Listener : IDisposable
    {
        private readonly List<IPEndPoint> endpoints = new List<IPEndPoint>();
        private readonly List<ListenerBinding> bindings = new List<ListenerBinding>();

        public UserRegistry Users { get; } = new UserRegistry();
        public bool Active { get; private set; }

        public event EventHandler<ExceptionRaisedEventArgs> ExceptionRaised;
        public event EventHandler<MessageReceivedEventArgs> MessageReceived;

        public void AddBinding(IPEndPoint endpoint)
        {
            lock (bindings)
            {
                endpoints.Add(endpoint);
                if (Active) bindings.Add(new ListenerBinding(this, endpoint));
            }
        }

        public void Start()
        {
            lock (bindings)
            {
                if (Active) return;
                try
                {
                    foreach (var endpoint in endpoints) bindings.Add(new ListenerBinding(this, endpoint));
                    Active = true;
                }
                catch
                {
                    foreach (var binding in bindings) binding.Dispose();
                    bindings.Clear();
                    throw;
                }
            }
        }

        public void Stop()
        {
            lock (bindings)
            {
                Active = false;
                foreach (var binding in bindings) binding.Dispose();
                bindings.Clear();
            }
        }

        internal void RaiseException(Exception ex) => ExceptionRaised?.Invoke(this, new ExceptionRaisedEventArgs(ex));
        internal void RaiseMessageReceived(MessageReceivedEventArgs e) => MessageReceived?.Invoke(this, e);

        public void Dispose() => Stop();
    }
}

namespace Lextm.SharpSnmpLib.Pipeline
{
    /// <summary>One received message on its way through the pipeline.</summary>
    public interface ISnmpContext
    {
        ISnmpMessage Request { get; }
        IPEndPoint Sender { get; }
        ListenerBinding Binding { get; }
        ISnmpMessage Response { get; }
        Exception LastException { get; set; }
        void Respond(ISnmpMessage response);
    }

    internal sealed class SnmpContext : ISnmpContext
    {
        public SnmpContext(ISnmpMessage request, IPEndPoint sender, ListenerBinding binding)
        {
            Request = request;
            Sender = sender;
            Binding = binding;
        }

        public ISnmpMessage Request { get; }
        public IPEndPoint Sender { get; }
        public ListenerBinding Binding { get; }
        public ISnmpMessage Response { get; private set; }
        public Exception LastException { get; set; }

        public void Respond(ISnmpMessage response)
        {
            Response = response;
            Binding.SendResponse(response, Sender);
        }
    }

    /// <summary>Told of every message the engine handled.</summary>
    public interface ILogger
    {
        void Log(ISnmpContext context);
    }

    /// <summary>The managed objects an agent serves; the trap receiver serves none.</summary>
    public sealed class ObjectStore
    {
    }

    /// <summary>The engine's identity for v3 (engine id, boots, time).</summary>
    public sealed class EngineGroup
    {
        private readonly DateTime start = DateTime.UtcNow;
        public EngineGroup() { EngineId = new OctetString(Guid.NewGuid().ToByteArray().Take(12).ToArray()); }
        public OctetString EngineId { get; }
        public int EngineBoots => 1;
        public int EngineTime => (int)(DateTime.UtcNow - start).TotalSeconds;
    }

    public interface IMembershipProvider
    {
        bool AuthenticateRequest(ISnmpContext context);
    }

    /// <summary>v1: the community must be the get community (the set community for set requests).</summary>
    public sealed class Version1MembershipProvider : IMembershipProvider
    {
        private readonly OctetString get, set;
        public Version1MembershipProvider(OctetString getCommunity, OctetString setCommunity) { get = getCommunity; set = setCommunity; }

        public bool AuthenticateRequest(ISnmpContext context)
            => context.Request.Version == VersionCode.V1
               && context.Request.Parameters.UserName == (context.Request.TypeCode() == SnmpType.SetRequestPdu ? set : get);
    }

    /// <summary>v2c: as for v1.</summary>
    public sealed class Version2MembershipProvider : IMembershipProvider
    {
        private readonly OctetString get, set;
        public Version2MembershipProvider(OctetString getCommunity, OctetString setCommunity) { get = getCommunity; set = setCommunity; }

        public bool AuthenticateRequest(ISnmpContext context)
            => context.Request.Version == VersionCode.V2
               && context.Request.Parameters.UserName == (context.Request.TypeCode() == SnmpType.SetRequestPdu ? set : get);
    }

    /// <summary>v3: users are checked (authentication, decryption) when the message is read.</summary>
    public sealed class Version3MembershipProvider : IMembershipProvider
    {
        public bool AuthenticateRequest(ISnmpContext context) => context.Request.Version == VersionCode.V3;
    }

    public sealed class ComposedMembershipProvider : IMembershipProvider
    {
        private readonly IMembershipProvider[] providers;
        public ComposedMembershipProvider(IMembershipProvider[] providers) { this.providers = providers; }
        public bool AuthenticateRequest(ISnmpContext context) => providers.Any(p => p.AuthenticateRequest(context));
    }

    public interface IMessageHandler
    {
        void Handle(ISnmpContext context, ObjectStore store);
    }

    public sealed class TrapV1MessageReceivedEventArgs : EventArgs
    {
        public TrapV1MessageReceivedEventArgs(IPEndPoint sender, TrapV1Message message, ListenerBinding binding)
        {
            Sender = sender;
            TrapV1Message = message;
            Binding = binding;
        }

        public IPEndPoint Sender { get; }
        public TrapV1Message TrapV1Message { get; }
        public ListenerBinding Binding { get; }
    }

    public sealed class TrapV2MessageReceivedEventArgs : EventArgs
    {
        public TrapV2MessageReceivedEventArgs(IPEndPoint sender, TrapV2Message message, ListenerBinding binding)
        {
            Sender = sender;
            TrapV2Message = message;
            Binding = binding;
        }

        public IPEndPoint Sender { get; }
        public TrapV2Message TrapV2Message { get; }
        public ListenerBinding Binding { get; }
    }

    public sealed class InformRequestMessageReceivedEventArgs : EventArgs
    {
        public InformRequestMessageReceivedEventArgs(IPEndPoint sender, InformRequestMessage message, ListenerBinding binding)
        {
            Sender = sender;
            InformRequestMessage = message;
            Binding = binding;
        }

        public IPEndPoint Sender { get; }
        public InformRequestMessage InformRequestMessage { get; }
        public ListenerBinding Binding { get; }
    }

    public sealed class TrapV1MessageHandler : IMessageHandler
    {
        public event EventHandler<TrapV1MessageReceivedEventArgs> MessageReceived;

        public void Handle(ISnmpContext context, ObjectStore store)
            => MessageReceived?.Invoke(this, new TrapV1MessageReceivedEventArgs(context.Sender, (TrapV1Message)context.Request, context.Binding));
    }

    public sealed class TrapV2MessageHandler : IMessageHandler
    {
        public event EventHandler<TrapV2MessageReceivedEventArgs> MessageReceived;

        public void Handle(ISnmpContext context, ObjectStore store)
            => MessageReceived?.Invoke(this, new TrapV2MessageReceivedEventArgs(context.Sender, (TrapV2Message)context.Request, context.Binding));
    }

    /// <summary>Acknowledges an inform with a response carrying the same variables (v2c; v3 informs are passed on but not acknowledged).</summary>
    public sealed class InformRequestMessageHandler : IMessageHandler
    {
        public event EventHandler<InformRequestMessageReceivedEventArgs> MessageReceived;

        public void Handle(ISnmpContext context, ObjectStore store)
        {
            var inform = (InformRequestMessage)context.Request;
            if (inform.Version != VersionCode.V3)
            {
                var pdu = (SnmpPdu)inform.Scope.Pdu;
                var all = new List<Variable> { new Variable(new ObjectIdentifier("1.3.6.1.2.1.1.3.0"), new TimeTicks(pdu.TimeStamp)), new Variable(new ObjectIdentifier("1.3.6.1.6.3.1.1.4.1.0"), pdu.Enterprise) };
                all.AddRange(pdu.Variables);
                context.Respond(new ResponseMessage(pdu.RequestId.ToInt32(), inform.Version, inform.Parameters.UserName, ErrorCode.NoError, 0, all));
            }
            MessageReceived?.Invoke(this, new InformRequestMessageReceivedEventArgs(context.Sender, inform, context.Binding));
        }
    }

    /// <summary>Which handler takes which messages: versions ("v1", "v2", "v3", comma separated, or "*") and command ("TRAPV1", "TRAPV2", "INFORM", "GET", "GETNEXT", "GETBULK", "SET" or "*").</summary>
    public sealed class HandlerMapping
    {
        private readonly string[] versions;
        private readonly string command;

        public HandlerMapping(string version, string command, IMessageHandler handler)
        {
            versions = version.Split(',').Select(v => v.Trim().ToUpperInvariant()).ToArray();
            this.command = command.Trim().ToUpperInvariant();
            Handler = handler;
        }

        public IMessageHandler Handler { get; }

        public bool CanHandle(ISnmpMessage message)
        {
            var version = message.Version == VersionCode.V1 ? "V1" : message.Version == VersionCode.V3 ? "V3" : "V2";
            if (!versions.Contains("*") && !versions.Contains(version)) return false;
            if (command == "*") return true;
            switch (message.TypeCode())
            {
                case SnmpType.TrapV1Pdu: return command == "TRAPV1";
                case SnmpType.TrapV2Pdu: return command == "TRAPV2";
                case SnmpType.InformRequestPdu: return command == "INFORM";
                case SnmpType.GetRequestPdu: return command == "GET";
                case SnmpType.GetNextRequestPdu: return command == "GETNEXT";
                case SnmpType.GetBulkRequestPdu: return command == "GETBULK";
                case SnmpType.SetRequestPdu: return command == "SET";
                default: return false;
            }
        }
    }

    public sealed class MessageHandlerFactory
    {
        private readonly HandlerMapping[] mappings;
        public MessageHandlerFactory(HandlerMapping[] mappings) { this.mappings = mappings; }
        public IMessageHandler GetHandler(ISnmpMessage message) => mappings.FirstOrDefault(m => m.CanHandle(message))?.Handler;
    }

    public sealed class SnmpApplicationFactory
    {
        public SnmpApplicationFactory(ILogger logger, ObjectStore store, IMembershipProvider membershipProvider, MessageHandlerFactory factory)
        {
            Logger = logger;
            Store = store;
            MembershipProvider = membershipProvider;
            HandlerFactory = factory;
        }

        public ILogger Logger { get; }
        public ObjectStore Store { get; }
        public IMembershipProvider MembershipProvider { get; }
        public MessageHandlerFactory HandlerFactory { get; }
    }

    /// <summary>Runs each message the listener receives through the membership check and its handler; messages that fail the check are dropped.</summary>
    public sealed class SnmpEngine : IDisposable
    {
        private readonly SnmpApplicationFactory factory;

        public SnmpEngine(SnmpApplicationFactory factory, Listener listener, EngineGroup group)
        {
            this.factory = factory;
            Listener = listener;
            Group = group;
        }

        public Listener Listener { get; }
        public EngineGroup Group { get; }
        public bool Active => Listener.Active;

        public void Start()
        {
            Listener.MessageReceived -= OnMessageReceived;
            Listener.MessageReceived += OnMessageReceived;
            Listener.Start();
        }

        public void Stop()
        {
            Listener.MessageReceived -= OnMessageReceived;
            Listener.Stop();
        }

        private void OnMessageReceived(object sender, MessageReceivedEventArgs e)
        {
            var context = new SnmpContext(e.Message, e.Sender, e.Binding);
            try
            {
                if (!factory.MembershipProvider.AuthenticateRequest(context))
                {
                    context.LastException = new SnmpException("authentication failed: unknown community or user " + e.Message.Parameters.UserName);
                }
                else
                {
                    factory.HandlerFactory.GetHandler(e.Message)?.Handle(context, factory.Store);
                }
            }
            catch (Exception ex)
            {
                context.LastException = ex;
            }
            factory.Logger?.Log(context);
        }

        public void Dispose() => Stop();
    }
}
