// Stand-in for #SNMP (Lextm.SharpSnmpLib), which no registry here serves. This file: SNMP messages
// (v1, v2c and v3/USM), their PDUs, and the client calls (get, get-next, walk, bulk walk, v3
// discovery, traps) over UDP.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Lextm.SharpSnmpLib.Security;

namespace Lextm.SharpSnmpLib.Messaging
{
    public enum WalkMode
    {
        Default,
        WithinSubtree
    }

    public enum GenericCode
    {
        ColdStart = 0, WarmStart = 1, LinkDown = 2, LinkUp = 3, AuthenticationFailure = 4, EgpNeighborLoss = 5, EnterpriseSpecific = 6
    }

    /// <summary>A PDU: request id, error status and index (for get-bulk: non-repeaters and max-repetitions), variables.</summary>
    public interface ISnmpPdu : ISnmpData
    {
        Integer32 RequestId { get; }
        Integer32 ErrorStatus { get; }
        Integer32 ErrorIndex { get; }
        IList<Variable> Variables { get; }
    }

    public class SnmpPdu : ISnmpPdu
    {
        internal static readonly ObjectIdentifier SysUpTime = new ObjectIdentifier("1.3.6.1.2.1.1.3.0");
        internal static readonly ObjectIdentifier TrapOid = new ObjectIdentifier("1.3.6.1.6.3.1.1.4.1.0");
        private readonly List<Variable> all;

        public SnmpPdu(SnmpType type, int requestId, int errorStatus, int errorIndex, IList<Variable> variables)
        {
            TypeCode = type;
            RequestId = new Integer32(requestId);
            ErrorStatus = new Integer32(errorStatus);
            ErrorIndex = new Integer32(errorIndex);
            all = variables.ToList();
        }

        /// <summary>A v2 trap or inform PDU: sysUpTime.0 and snmpTrapOID.0 go first on the wire.</summary>
        public SnmpPdu(SnmpType type, int requestId, ObjectIdentifier enterprise, uint timestamp, IList<Variable> variables)
            : this(type, requestId, 0, 0, new[] { new Variable(SysUpTime, new TimeTicks(timestamp)), new Variable(TrapOid, enterprise) }.Concat(variables).ToList())
        {
        }

        public SnmpType TypeCode { get; }
        public Integer32 RequestId { get; }
        public Integer32 ErrorStatus { get; }
        public Integer32 ErrorIndex { get; }

        private bool IsNotification => TypeCode == SnmpType.TrapV2Pdu || TypeCode == SnmpType.InformRequestPdu;
        private bool HasHeaderVariables => IsNotification && all.Count >= 2 && all[0].Id.Equals(SysUpTime) && all[1].Id.Equals(TrapOid);

        /// <summary>The variables; for v2 traps and informs without sysUpTime.0 and snmpTrapOID.0.</summary>
        public IList<Variable> Variables => HasHeaderVariables ? all.Skip(2).ToList() : all;

        /// <summary>For v2 traps and informs: the trap OID (snmpTrapOID.0).</summary>
        public ObjectIdentifier Enterprise => HasHeaderVariables ? all[1].Data as ObjectIdentifier : null;

        public uint TimeStamp => HasHeaderVariables && all[0].Data is TimeTicks t ? t.ToUInt32() : 0;

        public void AppendBytesTo(Stream stream)
        {
            using (var ms = new MemoryStream())
            {
                RequestId.AppendBytesTo(ms);
                ErrorStatus.AppendBytesTo(ms);
                ErrorIndex.AppendBytesTo(ms);
                Variable.ToSequence(all).AppendBytesTo(ms);
                Ber.WriteTlv(stream, (int)TypeCode, ms.ToArray());
            }
        }

        internal static SnmpPdu Decode(SnmpType type, List<ISnmpData> items)
        {
            if (items.Count != 4) throw new SnmpException("malformed PDU");
            return new SnmpPdu(type, ((Integer32)items[0]).ToInt32(), ((Integer32)items[1]).ToInt32(), ((Integer32)items[2]).ToInt32(), Variable.FromSequence(items[3]));
        }
    }

    /// <summary>The v1 trap PDU (RFC 1157).</summary>
    public sealed class TrapV1Pdu : ISnmpPdu
    {
        public TrapV1Pdu(ObjectIdentifier enterprise, IP agent, Integer32 generic, Integer32 specific, TimeTicks timestamp, IList<Variable> variables)
        {
            Enterprise = enterprise;
            AgentAddress = agent;
            Generic = (GenericCode)generic.ToInt32();
            Specific = specific.ToInt32();
            TimeStamp = timestamp;
            Variables = variables;
        }

        public SnmpType TypeCode => SnmpType.TrapV1Pdu;
        public ObjectIdentifier Enterprise { get; }
        public IP AgentAddress { get; }
        public GenericCode Generic { get; }
        public int Specific { get; }
        public TimeTicks TimeStamp { get; }
        public Integer32 RequestId => new Integer32(0);
        public Integer32 ErrorStatus => new Integer32(0);
        public Integer32 ErrorIndex => new Integer32(0);
        public IList<Variable> Variables { get; }

        public void AppendBytesTo(Stream stream)
        {
            using (var ms = new MemoryStream())
            {
                Enterprise.AppendBytesTo(ms);
                AgentAddress.AppendBytesTo(ms);
                new Integer32((int)Generic).AppendBytesTo(ms);
                new Integer32(Specific).AppendBytesTo(ms);
                TimeStamp.AppendBytesTo(ms);
                Variable.ToSequence(Variables).AppendBytesTo(ms);
                Ber.WriteTlv(stream, (int)TypeCode, ms.ToArray());
            }
        }

        internal static TrapV1Pdu Decode(List<ISnmpData> items)
        {
            if (items.Count != 6) throw new SnmpException("malformed v1 trap PDU");
            return new TrapV1Pdu((ObjectIdentifier)items[0], (IP)items[1], (Integer32)items[2], (Integer32)items[3], (TimeTicks)items[4], Variable.FromSequence(items[5]));
        }
    }

    /// <summary>Context of a v3 scoped PDU; for v1/v2c just the PDU.</summary>
    public sealed class Scope
    {
        public Scope(ISnmpPdu pdu) : this(OctetString.Empty, OctetString.Empty, pdu) { }
        public Scope(OctetString contextEngineId, OctetString contextName, ISnmpPdu pdu)
        {
            ContextEngineId = contextEngineId;
            ContextName = contextName;
            Pdu = pdu;
        }

        public OctetString ContextEngineId { get; }
        public OctetString ContextName { get; }
        public ISnmpPdu Pdu { get; }

        internal Sequence ToSequence() => new Sequence(ContextEngineId, ContextName, Pdu);
    }

    /// <summary>The v3 message header (msgGlobalData).</summary>
    public sealed class Header
    {
        public const byte AuthFlag = 1, PrivFlag = 2, ReportableFlag = 4;

        public Header(int messageId, int maxSize, byte flags)
        {
            MessageId = messageId;
            MaxSize = maxSize;
            Flags = flags;
        }

        public int MessageId { get; }
        public int MaxSize { get; }
        public byte Flags { get; }
        public static readonly Header Empty = new Header(0, 0, 0);
    }

    /// <summary>USM security parameters; for v1/v2c only UserName is set, to the community.</summary>
    public sealed class SecurityParameters
    {
        public SecurityParameters(OctetString engineId, Integer32 engineBoots, Integer32 engineTime, OctetString userName, OctetString authenticationParameters, OctetString privacyParameters)
        {
            EngineId = engineId;
            EngineBoots = engineBoots;
            EngineTime = engineTime;
            UserName = userName;
            AuthenticationParameters = authenticationParameters;
            PrivacyParameters = privacyParameters;
        }

        public static SecurityParameters Create(OctetString userName)
            => new SecurityParameters(OctetString.Empty, new Integer32(0), new Integer32(0), userName, OctetString.Empty, OctetString.Empty);

        public OctetString EngineId { get; }
        public Integer32 EngineBoots { get; }
        public Integer32 EngineTime { get; }
        public OctetString UserName { get; }
        public OctetString AuthenticationParameters { get; internal set; }
        public OctetString PrivacyParameters { get; internal set; }

        internal Sequence ToSequence() => new Sequence(EngineId, EngineBoots, EngineTime, UserName, AuthenticationParameters, PrivacyParameters);
    }

    public interface ISnmpMessage
    {
        VersionCode Version { get; }
        Header Header { get; }
        SecurityParameters Parameters { get; }
        Scope Scope { get; }
        IPrivacyProvider Privacy { get; }
        byte[] ToBytes();
    }

    /// <summary>Any SNMP message; the subclasses only name the PDU kind.</summary>
    public abstract class SnmpMessage : ISnmpMessage
    {
        protected SnmpMessage(VersionCode version, Header header, SecurityParameters parameters, Scope scope, IPrivacyProvider privacy)
        {
            Version = version;
            Header = header;
            Parameters = parameters;
            Scope = scope;
            Privacy = privacy ?? new DefaultPrivacyProvider(DefaultAuthenticationProvider.Instance);
        }

        /// <summary>A v1/v2c message.</summary>
        protected SnmpMessage(VersionCode version, OctetString community, ISnmpPdu pdu)
            : this(version, Header.Empty, SecurityParameters.Create(community), new Scope(pdu), null)
        {
        }

        /// <summary>A v3 request made after discovery: the engine parameters come from the report.</summary>
        protected SnmpMessage(int messageId, OctetString userName, ISnmpPdu pdu, IPrivacyProvider privacy, int maxMessageSize, ISnmpMessage report)
            : this(VersionCode.V3,
                  new Header(messageId, maxMessageSize, (byte)(Header.ReportableFlag
                    | (privacy.AuthenticationProvider is DefaultAuthenticationProvider ? 0 : Header.AuthFlag)
                    | (privacy.IsPrivate ? Header.PrivFlag : 0))),
                  new SecurityParameters(report.Parameters.EngineId, report.Parameters.EngineBoots, report.Parameters.EngineTime, userName, OctetString.Empty, OctetString.Empty),
                  new Scope(report.Scope.ContextEngineId.GetRaw().Length > 0 ? report.Scope.ContextEngineId : report.Parameters.EngineId, OctetString.Empty, pdu),
                  privacy)
        {
        }

        public VersionCode Version { get; }
        public Header Header { get; }
        public SecurityParameters Parameters { get; }
        public Scope Scope { get; }
        public IPrivacyProvider Privacy { get; }
        public OctetString Community => Parameters.UserName;

        public byte[] ToBytes()
        {
            if (Version != VersionCode.V3)
                return new Sequence(new Integer32((int)Version), Parameters.UserName, Scope.Pdu).ToBytes();

            var scoped = Scope.ToSequence().ToBytes();
            ISnmpData data = Scope.ToSequence();
            if ((Header.Flags & Header.PrivFlag) != 0)
            {
                data = new OctetString(Privacy.Encrypt(scoped, Parameters, out var privacyParameters));
                Parameters.PrivacyParameters = new OctetString(privacyParameters);
            }
            var auth = Privacy.AuthenticationProvider;
            var authenticated = (Header.Flags & Header.AuthFlag) != 0;
            Parameters.AuthenticationParameters = new OctetString(new byte[authenticated ? auth.DigestLength : 0]);
            var bytes = Encode(data);
            if (authenticated)
            {
                Parameters.AuthenticationParameters = new OctetString(auth.ComputeHash(bytes, Parameters.EngineId.GetRaw()));
                bytes = Encode(data);
            }
            return bytes;
        }

        private byte[] Encode(ISnmpData data)
            => new Sequence(
                new Integer32(3),
                new Sequence(new Integer32(Header.MessageId), new Integer32(Header.MaxSize), new OctetString(new[] { Header.Flags }), new Integer32(3)),
                new OctetString(Parameters.ToSequence().ToBytes()),
                data).ToBytes();

        public override string ToString()
            => string.Format("{0} {1} request id {2}: {3} variable(s)", GetType().Name, Version, Scope.Pdu.RequestId, Scope.Pdu.Variables.Count);
    }

    public sealed class GetRequestMessage : SnmpMessage
    {
        /// <summary>
        /// This constructor, and the other community constructors in this stub, accept
        /// VersionCode.V3 without a check and build a message with an empty header and no USM
        /// security; #SNMP's community constructors throw an ArgumentException for v3.
        /// </summary>
        public GetRequestMessage(int requestId, VersionCode version, OctetString community, IList<Variable> variables)
            : base(version, community, new SnmpPdu(SnmpType.GetRequestPdu, requestId, 0, 0, variables)) { }
        public GetRequestMessage(VersionCode version, int messageId, int requestId, OctetString userName, IList<Variable> variables, IPrivacyProvider privacy, int maxMessageSize, ISnmpMessage report)
            : base(messageId, userName, new SnmpPdu(SnmpType.GetRequestPdu, requestId, 0, 0, variables), privacy, maxMessageSize, report) { }
        internal GetRequestMessage(VersionCode v, Header h, SecurityParameters p, Scope s, IPrivacyProvider pr) : base(v, h, p, s, pr) { }
    }

    public sealed class GetNextRequestMessage : SnmpMessage
    {
        public GetNextRequestMessage(int requestId, VersionCode version, OctetString community, IList<Variable> variables)
            : base(version, community, new SnmpPdu(SnmpType.GetNextRequestPdu, requestId, 0, 0, variables)) { }
        public GetNextRequestMessage(VersionCode version, int messageId, int requestId, OctetString userName, IList<Variable> variables, IPrivacyProvider privacy, int maxMessageSize, ISnmpMessage report)
            : base(messageId, userName, new SnmpPdu(SnmpType.GetNextRequestPdu, requestId, 0, 0, variables), privacy, maxMessageSize, report) { }
        internal GetNextRequestMessage(VersionCode v, Header h, SecurityParameters p, Scope s, IPrivacyProvider pr) : base(v, h, p, s, pr) { }
    }

    public sealed class GetBulkRequestMessage : SnmpMessage
    {
        public GetBulkRequestMessage(int requestId, VersionCode version, OctetString community, int nonRepeaters, int maxRepetitions, IList<Variable> variables)
            : base(version, community, new SnmpPdu(SnmpType.GetBulkRequestPdu, requestId, nonRepeaters, maxRepetitions, variables)) { }
        public GetBulkRequestMessage(VersionCode version, int messageId, int requestId, OctetString userName, int nonRepeaters, int maxRepetitions, IList<Variable> variables, IPrivacyProvider privacy, int maxMessageSize, ISnmpMessage report)
            : base(messageId, userName, new SnmpPdu(SnmpType.GetBulkRequestPdu, requestId, nonRepeaters, maxRepetitions, variables), privacy, maxMessageSize, report) { }
        internal GetBulkRequestMessage(VersionCode v, Header h, SecurityParameters p, Scope s, IPrivacyProvider pr) : base(v, h, p, s, pr) { }
    }

    public sealed class ResponseMessage : SnmpMessage
    {
        public ResponseMessage(int requestId, VersionCode version, OctetString community, ErrorCode error, int index, IList<Variable> variables)
            : base(version, community, new SnmpPdu(SnmpType.ResponsePdu, requestId, (int)error, index, variables)) { }
        internal ResponseMessage(VersionCode v, Header h, SecurityParameters p, Scope s, IPrivacyProvider pr) : base(v, h, p, s, pr) { }
    }

    public sealed class ReportMessage : SnmpMessage
    {
        internal ReportMessage(VersionCode v, Header h, SecurityParameters p, Scope s, IPrivacyProvider pr) : base(v, h, p, s, pr) { }
    }

    public sealed class TrapV1Message : SnmpMessage
    {
        public TrapV1Message(VersionCode version, IPAddress agent, OctetString community, ObjectIdentifier enterprise, GenericCode generic, int specific, uint time, IList<Variable> variables)
            : base(version, community, new TrapV1Pdu(enterprise, new IP(agent), new Integer32((int)generic), new Integer32(specific), new TimeTicks(time), variables)) { }
        internal TrapV1Message(VersionCode v, Header h, SecurityParameters p, Scope s, IPrivacyProvider pr) : base(v, h, p, s, pr) { }

        private TrapV1Pdu Pdu => (TrapV1Pdu)Scope.Pdu;
        public ObjectIdentifier Enterprise => Pdu.Enterprise;
        public IPAddress AgentAddress => Pdu.AgentAddress.ToIPAddress();
        public GenericCode Generic => Pdu.Generic;
        public int Specific => Pdu.Specific;
        public uint TimeStamp => Pdu.TimeStamp.ToUInt32();
    }

    public sealed class TrapV2Message : SnmpMessage
    {
        public TrapV2Message(int requestId, VersionCode version, OctetString community, ObjectIdentifier enterprise, uint time, IList<Variable> variables)
            : base(version, community, new SnmpPdu(SnmpType.TrapV2Pdu, requestId, enterprise, time, variables)) { }
        internal TrapV2Message(VersionCode v, Header h, SecurityParameters p, Scope s, IPrivacyProvider pr) : base(v, h, p, s, pr) { }

        public ObjectIdentifier Enterprise => ((SnmpPdu)Scope.Pdu).Enterprise;
        public uint TimeStamp => ((SnmpPdu)Scope.Pdu).TimeStamp;
    }

    public sealed class InformRequestMessage : SnmpMessage
    {
        public InformRequestMessage(int requestId, VersionCode version, OctetString community, ObjectIdentifier enterprise, uint time, IList<Variable> variables)
            : base(version, community, new SnmpPdu(SnmpType.InformRequestPdu, requestId, enterprise, time, variables)) { }
        internal InformRequestMessage(VersionCode v, Header h, SecurityParameters p, Scope s, IPrivacyProvider pr) : base(v, h, p, s, pr) { }

        public ObjectIdentifier Enterprise => ((SnmpPdu)Scope.Pdu).Enterprise;
        public uint TimeStamp => ((SnmpPdu)Scope.Pdu).TimeStamp;
    }

    /// <summary>Reads messages off the wire.</summary>
    public static class MessageFactory
    {
        /// <summary>One datagram to its message. v3 users are looked up in the registry, else the given privacy provider is used.</summary>
        public static IList<ISnmpMessage> ParseMessages(byte[] buffer, UserRegistry registry)
            => new List<ISnmpMessage> { Parse(buffer, registry, null) };

        internal static ISnmpMessage Parse(byte[] buffer, UserRegistry registry, IPrivacyProvider privacy)
        {
            var message = DataFactory.CreateSnmpData(buffer) as Sequence;
            if (message == null || message.Length < 3) throw new SnmpException("not an SNMP message");
            var version = (VersionCode)((Integer32)message[0]).ToInt32();
            if (version != VersionCode.V3)
            {
                var community = (OctetString)message[1];
                var pdu = (ISnmpPdu)message[2];
                return Create(version, Header.Empty, SecurityParameters.Create(community), new Scope(pdu), null);
            }

            var global = (Sequence)message[1];
            var header = new Header(((Integer32)global[0]).ToInt32(), ((Integer32)global[1]).ToInt32(), ((OctetString)global[2]).GetRaw().FirstOrDefault());
            var usm = (Sequence)DataFactory.CreateSnmpData(((OctetString)message[2]).GetRaw());
            var parameters = new SecurityParameters((OctetString)usm[0], (Integer32)usm[1], (Integer32)usm[2], (OctetString)usm[3], (OctetString)usm[4], (OctetString)usm[5]);
            var provider = registry?.Find(parameters.UserName) ?? privacy ?? new DefaultPrivacyProvider(DefaultAuthenticationProvider.Instance);

            if ((header.Flags & Header.AuthFlag) != 0)
            {
                var digest = parameters.AuthenticationParameters.GetRaw();
                var auth = provider.AuthenticationProvider;
                if (auth.DigestLength != digest.Length) throw new SnmpException("authentication failed: unknown user or wrong authentication protocol for " + parameters.UserName);
                var index = IndexOf(buffer, digest);
                var copy = (byte[])buffer.Clone();
                Array.Clear(copy, index, digest.Length);
                if (!auth.ComputeHash(copy, parameters.EngineId.GetRaw()).SequenceEqual(digest))
                    throw new SnmpException("authentication failed for user " + parameters.UserName);
            }

            Sequence scoped;
            if ((header.Flags & Header.PrivFlag) != 0)
            {
                if (!provider.IsPrivate) throw new SnmpException("cannot decrypt the message of user " + parameters.UserName);
                var plain = provider.Decrypt(((OctetString)message[3]).GetRaw(), parameters);
                using (var ms = new MemoryStream(plain))
                    scoped = (Sequence)DataFactory.CreateSnmpData(ms);
            }
            else scoped = (Sequence)message[3];

            return Create(version, header, parameters, new Scope((OctetString)scoped[0], (OctetString)scoped[1], (ISnmpPdu)scoped[2]), provider);
        }

        private static int IndexOf(byte[] buffer, byte[] pattern)
        {
            for (var i = 0; i <= buffer.Length - pattern.Length; i++)
            {
                var j = 0;
                while (j < pattern.Length && buffer[i + j] == pattern[j]) j++;
                if (j == pattern.Length) return i;
            }
            throw new SnmpException("authentication parameters not found");
        }

        private static ISnmpMessage Create(VersionCode v, Header h, SecurityParameters p, Scope s, IPrivacyProvider pr)
        {
            switch (s.Pdu.TypeCode)
            {
                case SnmpType.GetRequestPdu: return new GetRequestMessage(v, h, p, s, pr);
                case SnmpType.GetNextRequestPdu: return new GetNextRequestMessage(v, h, p, s, pr);
                case SnmpType.GetBulkRequestPdu: return new GetBulkRequestMessage(v, h, p, s, pr);
                case SnmpType.ResponsePdu: return new ResponseMessage(v, h, p, s, pr);
                case SnmpType.ReportPdu: return new ReportMessage(v, h, p, s, pr);
                case SnmpType.TrapV1Pdu: return new TrapV1Message(v, h, p, s, pr);
                case SnmpType.TrapV2Pdu: return new TrapV2Message(v, h, p, s, pr);
                case SnmpType.InformRequestPdu: return new InformRequestMessage(v, h, p, s, pr);
                default: throw new SnmpException("unsupported PDU " + s.Pdu.TypeCode);
            }
        }
    }

    public class OperationException : SnmpException
    {
        public OperationException(string message) : base(message) { }
        public IPAddress Agent { get; protected set; }
    }

    /// <summary>No answer within the time-out.</summary>
    public sealed class TimeoutException : OperationException
    {
        public TimeoutException(string message, IPAddress agent, int timeout) : base(message)
        {
            Agent = agent;
            Timeout = timeout;
        }

        public int Timeout { get; }

        public static TimeoutException Create(IPAddress agent, int timeout)
            => new TimeoutException(string.Format("Request timed out after {0}-ms.", timeout), agent, timeout);
    }

    /// <summary>The agent answered with an error status.</summary>
    public sealed class ErrorException : OperationException
    {
        private ErrorException(string message) : base(message) { }
        public ISnmpMessage Body { get; private set; }

        public static ErrorException Create(string message, IPAddress agent, ISnmpMessage body)
            => new ErrorException(message) { Agent = agent, Body = body };
    }

    public sealed class ExceptionRaisedEventArgs : EventArgs
    {
        public ExceptionRaisedEventArgs(Exception exception) { Exception = exception; }
        public Exception Exception { get; }
    }

    public static class SnmpMessageExtension
    {
        public static ISnmpPdu Pdu(this ISnmpMessage message) => message.Scope.Pdu;
        public static IList<Variable> Variables(this ISnmpMessage message) => message.Scope.Pdu.Variables;
        public static SnmpType TypeCode(this ISnmpMessage message) => message.Scope.Pdu.TypeCode;
        public static int RequestId(this ISnmpMessage message) => message.Scope.Pdu.RequestId.ToInt32();

        /// <summary>Sends a message that has no answer (a trap).</summary>
        public static void Send(this ISnmpMessage message, EndPoint manager)
        {
            var bytes = message.ToBytes();
            using (var socket = new Socket(manager.AddressFamily, SocketType.Dgram, ProtocolType.Udp))
                socket.SendTo(bytes, manager);
        }

        private static readonly Dictionary<string, string> UsmStats = new Dictionary<string, string>
        {
            { "1.3.6.1.6.3.15.1.1.1.0", "unsupported security level" },
            { "1.3.6.1.6.3.15.1.1.2.0", "not in time window" },
            { "1.3.6.1.6.3.15.1.1.3.0", "unknown user name" },
            { "1.3.6.1.6.3.15.1.1.4.0", "unknown engine id" },
            { "1.3.6.1.6.3.15.1.1.5.0", "wrong digest (authentication failed)" },
            { "1.3.6.1.6.3.15.1.1.6.0", "decryption error" },
        };

        private static string ReportReason(ISnmpMessage report)
        {
            var id = report.Pdu().Variables.FirstOrDefault()?.Id.ToString();
            return "the agent answered with a report: " + (id != null && UsmStats.TryGetValue(id, out var reason) ? reason : id);
        }

        /// <summary>Sends the request and waits for the answer with the same request (v1/v2c) or message (v3) id.</summary>
        public static ISnmpMessage GetResponse(this ISnmpMessage request, int timeout, IPEndPoint receiver)
        {
            var bytes = request.ToBytes();
            using (var socket = new Socket(receiver.AddressFamily, SocketType.Dgram, ProtocolType.Udp))
            {
                socket.Bind(new IPEndPoint(receiver.AddressFamily == AddressFamily.InterNetworkV6 ? IPAddress.IPv6Any : IPAddress.Any, 0));
                socket.SendTo(bytes, receiver);
                var deadline = DateTime.UtcNow.AddMilliseconds(timeout);
                var buffer = new byte[65536];
                while (true)
                {
                    var left = (int)(deadline - DateTime.UtcNow).TotalMilliseconds;
                    if (left <= 0 || !socket.Poll(left * 1000, SelectMode.SelectRead))
                        throw TimeoutException.Create(receiver.Address, timeout);
                    EndPoint from = new IPEndPoint(receiver.AddressFamily == AddressFamily.InterNetworkV6 ? IPAddress.IPv6Any : IPAddress.Any, 0);
                    int count;
                    try { count = socket.ReceiveFrom(buffer, ref from); }
                    catch (SocketException ex) when (ex.SocketErrorCode == SocketError.ConnectionReset)
                    {
                        // An ICMP port-unreachable: nothing listens there; wait out the time-out as an agent that drops the request.
                        continue;
                    }
                    var response = MessageFactory.Parse(buffer.Take(count).ToArray(), null, request.Privacy);
                    var matches = request.Version == VersionCode.V3
                        ? response.Header.MessageId == request.Header.MessageId
                        : response.RequestId() == request.RequestId();
                    // A datagram whose request id (v1/v2c) or message id (v3) differs is dropped
                    // here, and the wait goes on until the deadline. In #SNMP, GetResponse throws
                    // an OperationException for a wrong response sequence, and also for a PDU that
                    // is neither a response nor a report. It returns reports to the caller, where
                    // this stub throws an ErrorException for a report to a request that carries a
                    // user.
                    if (!matches) continue;
                    // A report answering a request that carries a user is the agent refusing it (USM, RFC 3414 3.2).
                    if (response is ReportMessage && request.Parameters.UserName.GetRaw().Length > 0)
                        throw ErrorException.Create(ReportReason(response), receiver.Address, response);
                    return response;
                }
            }
        }
    }

    /// <summary>The first v3 step: an unauthenticated request that the agent answers with a report carrying its engine id, boots and time.</summary>
    public sealed class Discovery
    {
        private readonly GetRequestMessage message;

        public Discovery(int messageId, int requestId, int maxMessageSize, SnmpType type)
        {
            var pdu = new SnmpPdu(type == SnmpType.GetBulkRequestPdu ? SnmpType.GetBulkRequestPdu : SnmpType.GetRequestPdu, requestId, 0, 0, new List<Variable>());
            message = new GetRequestMessage(VersionCode.V3, new Header(messageId, maxMessageSize, Header.ReportableFlag),
                SecurityParameters.Create(OctetString.Empty), new Scope(pdu), null);
        }

        public ReportMessage GetResponse(int timeout, IPEndPoint receiver)
        {
            var response = message.GetResponse(timeout, receiver);
            return response as ReportMessage ?? throw new SnmpException("the agent did not answer the discovery with a report");
        }
    }

    public static class Messenger
    {
        private static int messageId = new Random().Next(1, 100000);
        private static int requestId = new Random().Next(1, 100000);

        public const int MaxMessageSize = 0xFFE3;
        public static int NextMessageId => Interlocked.Increment(ref messageId);
        public static int NextRequestId => Interlocked.Increment(ref requestId);

        public static Discovery GetNextDiscovery(SnmpType type) => new Discovery(NextMessageId, NextRequestId, MaxMessageSize, type);

        public static IList<Variable> Get(VersionCode version, IPEndPoint endpoint, OctetString community, IList<Variable> variables, int timeout)
        {
            if (version == VersionCode.V3) throw new NotSupportedException("SNMP v3 is only supported through discovery");
            var request = new GetRequestMessage(NextRequestId, version, community, variables);
            var response = request.GetResponse(timeout, endpoint);
            var pdu = response.Pdu();
            if (pdu.ErrorStatus.ToInt32() != 0)
                throw ErrorException.Create(string.Format("error in response: {0}; index: {1}", pdu.ErrorStatus.ToErrorCode(), pdu.ErrorIndex), endpoint.Address, response);
            return pdu.Variables;
        }

        public static int Walk(VersionCode version, IPEndPoint endpoint, OctetString community, ObjectIdentifier table, IList<Variable> list, int timeout, WalkMode mode, CancellationToken token)
        {
            var seed = new Variable(table);
            while (true)
            {
                token.ThrowIfCancellationRequested();
                var response = new GetNextRequestMessage(NextRequestId, version, community, new List<Variable> { seed }).GetResponse(timeout, endpoint);
                var pdu = response.Pdu();
                var error = pdu.ErrorStatus.ToErrorCode();
                if (error == ErrorCode.NoSuchName) break;
                if (error != ErrorCode.NoError)
                    throw ErrorException.Create(string.Format("error in response: {0}; index: {1}", error, pdu.ErrorIndex), endpoint.Address, response);
                var next = pdu.Variables.FirstOrDefault();
                if (next == null || next.Data.TypeCode == SnmpType.EndOfMibView) break;
                if (mode == WalkMode.WithinSubtree && !next.Id.StartsWith(table)) break;
                if (next.Id.CompareTo(seed.Id) <= 0) throw new SnmpException("the agent does not return OIDs in increasing order");
                list.Add(next);
                seed = next;
            }
            return list.Count;
        }

        /// <summary>A walk with get-bulk (v2c and v3; for v3 the discovery report gives the engine parameters).</summary>
        public static int BulkWalk(VersionCode version, IPEndPoint endpoint, OctetString community, OctetString contextName, ObjectIdentifier table, IList<Variable> list, int timeout, int maxRepetitions, WalkMode mode, IPrivacyProvider privacy, ISnmpMessage report, CancellationToken token)
        {
            var seed = new Variable(table);
            while (true)
            {
                token.ThrowIfCancellationRequested();
                var request = version == VersionCode.V3
                    ? new GetBulkRequestMessage(VersionCode.V3, NextMessageId, NextRequestId, community, 0, maxRepetitions, new List<Variable> { seed }, privacy, MaxMessageSize, report)
                    : new GetBulkRequestMessage(NextRequestId, version, community, 0, maxRepetitions, new List<Variable> { seed });
                var response = request.GetResponse(timeout, endpoint);
                if (response is ReportMessage)
                    throw ErrorException.Create("the agent answered with a report: " + string.Join(", ", response.Pdu().Variables.Select(v => v.Id.ToString())), endpoint.Address, response);
                var pdu = response.Pdu();
                if (pdu.ErrorStatus.ToInt32() != 0)
                    throw ErrorException.Create(string.Format("error in response: {0}; index: {1}", pdu.ErrorStatus.ToErrorCode(), pdu.ErrorIndex), endpoint.Address, response);
                if (pdu.Variables.Count == 0) break;
                foreach (var next in pdu.Variables)
                {
                    if (next.Data.TypeCode == SnmpType.EndOfMibView || (mode == WalkMode.WithinSubtree && !next.Id.StartsWith(table)))
                        return list.Count;
                    list.Add(next);
                    seed = next;
                }
            }
            return list.Count;
        }

        public static void SendTrapV2(int requestId, VersionCode version, EndPoint receiver, OctetString community, ObjectIdentifier enterprise, uint timestamp, IList<Variable> variables)
        {
            if (version == VersionCode.V1) throw new ArgumentException("a v2 trap cannot be sent as v1", nameof(version));
            new TrapV2Message(requestId, version, community, enterprise, timestamp, variables).Send(receiver);
        }

        public static void SendTrapV1(EndPoint receiver, IPAddress agent, OctetString community, ObjectIdentifier enterprise, GenericCode generic, int specific, uint timestamp, IList<Variable> variables)
            => new TrapV1Message(VersionCode.V1, agent, community, enterprise, generic, specific, timestamp, variables).Send(receiver);
    }
}
