using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace ServerManagerLibrary
{
    /// <summary>
    /// SNMP protocol version of a host's agent; the numbers are the ones SNMP writes on the wire.
    /// </summary>
    public enum SnmpVersionTypes : byte
    {
        V1 = 0,
        V2 = 1,
        V2U = 2,
        V3 = 3,
    }

    /// <summary>
    /// SNMPv3 authentication protocol. MD5_Pswd is MD5 with the user's own pass phrase; MD5 takes
    /// the fixed phrase "authentication".
    /// </summary>
    public enum AuthenticationMethodTypes : byte
    {
        None = 0,
        MD5 = 1,
        MD5_Pswd = 2,
        SHA1 = 3,
        SHA256 = 4,
        SHA384 = 5,
        SHA512 = 6,
    }

    /// <summary>
    /// SNMPv3 privacy (encryption) protocol. The other spellings are aliases.
    /// </summary>
    public enum PrivacyMethodTypes : byte
    {
        None = 0,
        DES = 1,
        AES128 = 2,
        AES192 = 3,
        AES256 = 4,

        AES = AES128,
    }

    /// <summary>
    /// How the SNMP trap and syslog receivers name the host a message came from: by the sender's
    /// address as it is, by the name DNS gives for it, or by its fully qualified name. The other
    /// spellings are aliases.
    /// </summary>
    public enum HostIdMethodTypes : byte
    {
        TrapDispatcherInformation = 0,
        HostResolution = 1,
        IP2FQDN = 2,

        DnsLookup = HostResolution,
    }

    /// <summary>
    /// How a host's SNMP agent is reached: version, port, time-out, communities (v1/v2c) and the
    /// v3 user with its authentication and privacy settings and engine ids.
    /// </summary>
    [Serializable]
    public class SnmpClientModel : BaseModel
    {
        public bool Enabled { get; set; }
        public SnmpVersionTypes Version { get; set; } = SnmpVersionTypes.V2;
        public ushort Port { get; set; } = 161;
        /// <summary>Seconds to wait for an answer.</summary>
        public ushort Timeout { get; set; } = 5;
        public string CommunityGet { get; set; } = "public";
        public string CommunitySet { get; set; } = "private";
        public string UserName { get; set; }
        public AuthenticationMethodTypes AuthenticationMethod { get; set; }
        public string AuthPswd { get; set; }
        public PrivacyMethodTypes PrivacyMethod { get; set; }
        public string PrivacyPswd { get; set; }
        /// <summary>The agent's engine id (hex), found by discovery.</summary>
        public string EngineId { get => engineId; set => Set(ref engineId, value); }
        private string engineId;
        /// <summary>The engine id (hex) the host sends its v3 traps with.</summary>
        public string TrapEngineId { get; set; }

        /// <summary>The time-out in milliseconds.</summary>
        public int TimeoutTicks => Timeout * 1000;

        public SnmpClientModel() { }
        public SnmpClientModel(BinaryReader br) : base(br) { }

        public override void SerializeIn(BinaryReader br)
        {
            base.SerializeIn(br);
            Enabled = br.ReadBoolean();
            Version = (SnmpVersionTypes)br.ReadByte();
            Port = br.ReadUInt16();
            Timeout = br.ReadUInt16();
            CommunityGet = br.ReadString();
            CommunitySet = br.ReadString();
            UserName = br.ReadString();
            AuthenticationMethod = (AuthenticationMethodTypes)br.ReadByte();
            AuthPswd = CryptographyCommands.Decrypt(br.ReadString());
            PrivacyMethod = (PrivacyMethodTypes)br.ReadByte();
            PrivacyPswd = CryptographyCommands.Decrypt(br.ReadString());
            EngineId = br.ReadString();
            TrapEngineId = br.ReadString();
        }

        public override void SerializeOut(BinaryWriter bw)
        {
            base.SerializeOut(bw);
            bw.Write(Enabled);
            bw.Write((byte)Version);
            bw.Write(Port);
            bw.Write(Timeout);
            bw.WriteString(CommunityGet);
            bw.WriteString(CommunitySet);
            bw.WriteString(UserName);
            bw.Write((byte)AuthenticationMethod);
            bw.WriteString(CryptographyCommands.Encrypt(AuthPswd));
            bw.Write((byte)PrivacyMethod);
            bw.WriteString(CryptographyCommands.Encrypt(PrivacyPswd));
            bw.WriteString(EngineId);
            bw.WriteString(TrapEngineId);
        }
    }

    /// <summary>
    /// An SNMPv3 user the trap receiver accepts traps from.
    /// </summary>
    [Serializable]
    public class SnmpUserModel : BaseModel
    {
        public string Name { get; set; }
        public bool Enabled { get; set; } = true;
        public AuthenticationMethodTypes AuthMethodType { get; set; }
        public string AuthPhrase { get; set; }
        public PrivacyMethodTypes PrivacyMethodType { get; set; }
        public string PrivacyPhrase { get; set; }

        public SnmpUserModel() { }
        public SnmpUserModel(BinaryReader br) : base(br) { }

        public override void SerializeIn(BinaryReader br)
        {
            base.SerializeIn(br);
            Name = br.ReadString();
            Enabled = br.ReadBoolean();
            AuthMethodType = (AuthenticationMethodTypes)br.ReadByte();
            AuthPhrase = CryptographyCommands.Decrypt(br.ReadString());
            PrivacyMethodType = (PrivacyMethodTypes)br.ReadByte();
            PrivacyPhrase = CryptographyCommands.Decrypt(br.ReadString());
        }

        public override void SerializeOut(BinaryWriter bw)
        {
            base.SerializeOut(bw);
            bw.WriteString(Name);
            bw.Write(Enabled);
            bw.Write((byte)AuthMethodType);
            bw.WriteString(CryptographyCommands.Encrypt(AuthPhrase));
            bw.Write((byte)PrivacyMethodType);
            bw.WriteString(CryptographyCommands.Encrypt(PrivacyPhrase));
        }
    }

    /// <summary>
    /// The SNMP trap receiver's settings: where it listens (Port 162 by default; a setting, so runs
    /// can use an unprivileged port), the communities it accepts, the v3 users, how senders are
    /// named and what is done with new senders (SaveAll: make them hosts; MonitorAll: give them
    /// the ping template), and the assignments new hosts get.
    /// </summary>
    [Serializable]
    public class SnmpTrapServerModel : BaseModel
    {
        /// <summary>Names given to trap OIDs (OID, alias).</summary>
        public Dictionary<string, string> Mappings { get; set; } = new Dictionary<string, string>();
        public bool Enabled { get; set; } = true;
        public string BindAddress { get; set; }
        public ushort Port { get; set; } = 162;
        public List<string> Communities { get; set; } = new List<string>();
        public ListModel<SnmpUserModel> Users { get; set; } = new ListModel<SnmpUserModel>();
        public HostIdMethodTypes IdMethodType { get; set; }
        public bool SaveAll { get; set; } = true;
        public bool MonitorAll { get; set; }
        public HostAssignmentsModel HostAssignmentsModel { get; set; } = new HostAssignmentsModel();

        public SnmpTrapServerModel() { }
        public SnmpTrapServerModel(BinaryReader br) : base(br) { }

        /// <summary>A copy, made by writing the model out and reading it back.</summary>
        public SnmpTrapServerModel(SnmpTrapServerModel model)
        {
            Copy(model);
            IsDirty = false;
        }

        public override void SerializeIn(BinaryReader br)
        {
            base.SerializeIn(br);
            Enabled = br.ReadBoolean();
            BindAddress = br.ReadString();
            Port = br.ReadUInt16();
            Communities = br.ReadStrings().ToList();
            Users = new ListModel<SnmpUserModel>(br);
            IdMethodType = (HostIdMethodTypes)br.ReadByte();
            SaveAll = br.ReadBoolean();
            MonitorAll = br.ReadBoolean();
            HostAssignmentsModel = new HostAssignmentsModel(br);
            Mappings = new Dictionary<string, string>();
            var count = br.ReadInt32();
            for (var i = 0; i < count; i++)
                Mappings[br.ReadString()] = br.ReadString();
        }

        public override void SerializeOut(BinaryWriter bw)
        {
            base.SerializeOut(bw);
            bw.Write(Enabled);
            bw.WriteString(BindAddress);
            bw.Write(Port);
            bw.Write(Communities.ToArray());
            Users.SerializeOut(bw);
            bw.Write((byte)IdMethodType);
            bw.Write(SaveAll);
            bw.Write(MonitorAll);
            HostAssignmentsModel.SerializeOut(bw);
            bw.Write(Mappings.Count);
            foreach (var kvp in Mappings)
            {
                bw.WriteString(kvp.Key);
                bw.WriteString(kvp.Value);
            }
        }
    }

    /// <summary>
    /// What a receiver (SNMP trap, syslog UDP or TCP) reports about itself.
    /// </summary>
    [Serializable]
    public abstract class BaseServerStatsModel : BaseModel
    {
        public bool IsEnabled { get; set; }
        public bool IsRunning { get; set; }
        public string LastErrorMessage { get; set; }
        public int ActiveClientCount { get; set; }
        public uint CummulativeConnectionCount { get; set; }

        protected BaseServerStatsModel() { }
        protected BaseServerStatsModel(BinaryReader br) : base(br) { }

        public override void SerializeIn(BinaryReader br)
        {
            base.SerializeIn(br);
            IsEnabled = br.ReadBoolean();
            IsRunning = br.ReadBoolean();
            LastErrorMessage = br.ReadString();
            ActiveClientCount = br.ReadInt32();
            CummulativeConnectionCount = br.ReadUInt32();
        }

        public override void SerializeOut(BinaryWriter bw)
        {
            base.SerializeOut(bw);
            bw.Write(IsEnabled);
            bw.Write(IsRunning);
            bw.WriteString(LastErrorMessage);
            bw.Write(ActiveClientCount);
            bw.Write(CummulativeConnectionCount);
        }
    }

    [Serializable]
    public class SnmpTrapServerStatsModel : BaseServerStatsModel
    {
        public uint TrapReceiveCount { get; set; }
        public DateTime? LastTrapDT { get; set; }

        public SnmpTrapServerStatsModel() { }
        public SnmpTrapServerStatsModel(BinaryReader br) : base(br) { }

        public override void SerializeIn(BinaryReader br)
        {
            base.SerializeIn(br);
            TrapReceiveCount = br.ReadUInt32();
            LastTrapDT = br.ReadNullableDateTime();
        }

        public override void SerializeOut(BinaryWriter bw)
        {
            base.SerializeOut(bw);
            bw.Write(TrapReceiveCount);
            bw.WriteNullableDateTime(LastTrapDT);
        }
    }

    /// <summary>
    /// The syslog receiver's settings: the UDP and TCP listeners (ports 514 by default; settings, so
    /// runs can use unprivileged ports), how senders are named and whether new senders become
    /// hosts (SaveAll), with the assignments they get.
    /// </summary>
    [Serializable]
    public class SyslogServerModel : BaseModel
    {
        public bool UdpEnabled { get; set; } = true;
        public string UdpBindAddress { get; set; }
        public ushort UdpPort { get; set; } = 514;
        /// <summary>Receive buffer of the UDP socket, in bytes (0: the system's).</summary>
        public int QueueSize { get; set; }
        public bool TcpEnabled { get; set; } = true;
        public string TcpBindAddress { get; set; }
        public ushort TcpPort { get; set; } = 514;
        /// <summary>Seconds a TCP connection may stay silent before it is closed.</summary>
        public int TcpIdleTimeout { get; set; } = 300;
        /// <summary>The character that ends a message on a TCP stream when it is not octet-counted (RFC 6587).</summary>
        public char TcpMessageDelimiter { get; set; } = '\n';
        public HostIdMethodTypes IdMethodType { get; set; }
        public bool SaveAll { get; set; } = true;
        /// <summary>Log every received message at debug level.</summary>
        public bool Verbose { get; set; }
        public HostAssignmentsModel HostAssignmentsModel { get; set; } = new HostAssignmentsModel();

        public SyslogServerModel() { }
        public SyslogServerModel(BinaryReader br) : base(br) { }

        /// <summary>A copy, made by writing the model out and reading it back.</summary>
        public SyslogServerModel(SyslogServerModel model)
        {
            Copy(model);
            IsDirty = false;
        }

        public override void SerializeIn(BinaryReader br)
        {
            base.SerializeIn(br);
            UdpEnabled = br.ReadBoolean();
            UdpBindAddress = br.ReadString();
            UdpPort = br.ReadUInt16();
            QueueSize = br.ReadInt32();
            TcpEnabled = br.ReadBoolean();
            TcpBindAddress = br.ReadString();
            TcpPort = br.ReadUInt16();
            TcpIdleTimeout = br.ReadInt32();
            TcpMessageDelimiter = br.ReadChar();
            IdMethodType = (HostIdMethodTypes)br.ReadByte();
            SaveAll = br.ReadBoolean();
            Verbose = br.ReadBoolean();
            HostAssignmentsModel = new HostAssignmentsModel(br);
        }

        public override void SerializeOut(BinaryWriter bw)
        {
            base.SerializeOut(bw);
            bw.Write(UdpEnabled);
            bw.WriteString(UdpBindAddress);
            bw.Write(UdpPort);
            bw.Write(QueueSize);
            bw.Write(TcpEnabled);
            bw.WriteString(TcpBindAddress);
            bw.Write(TcpPort);
            bw.Write(TcpIdleTimeout);
            bw.Write(TcpMessageDelimiter);
            bw.Write((byte)IdMethodType);
            bw.Write(SaveAll);
            bw.Write(Verbose);
            HostAssignmentsModel.SerializeOut(bw);
        }
    }

    /// <summary>
    /// One syslog listener's state ("UDP" or "TCP").
    /// </summary>
    [Serializable]
    public class SyslogServerStatsModel : BaseServerStatsModel
    {
        public string Protocol { get; set; }
        public uint MessageReceiveCount { get; set; }
        public DateTime? LastMessageDT { get; set; }

        public SyslogServerStatsModel() { }
        public SyslogServerStatsModel(string protocol) { Protocol = protocol; }
        public SyslogServerStatsModel(BinaryReader br) : base(br) { }

        public override void SerializeIn(BinaryReader br)
        {
            base.SerializeIn(br);
            Protocol = br.ReadString();
            MessageReceiveCount = br.ReadUInt32();
            LastMessageDT = br.ReadNullableDateTime();
        }

        public override void SerializeOut(BinaryWriter bw)
        {
            base.SerializeOut(bw);
            bw.WriteString(Protocol);
            bw.Write(MessageReceiveCount);
            bw.WriteNullableDateTime(LastMessageDT);
        }
    }

    /// <summary>
    /// One SNMP variable binding: its OID, type and value (in the one field its type uses).
    /// </summary>
    [Serializable]
    public class SnmpVariableModel : BaseModel
    {
        public string Oid { get; set; }
        public EvriVio.SnmpDataTypes DataType { get; set; }
        public string StringValue { get; set; }
        public int IntValue { get; set; }
        public uint UIntValue { get; set; }
        public ulong ULongValue { get; set; }
        public TimeSpan TimeSpanValue { get; set; }

        public SnmpVariableModel() { }
        public SnmpVariableModel(BinaryReader br) : base(br) { }

        /// <summary>The value as text, whatever its type.</summary>
        public string Value
        {
            get
            {
                switch (DataType)
                {
                    case EvriVio.SnmpDataTypes.Int32: return IntValue.ToString();
                    case EvriVio.SnmpDataTypes.Counter32:
                    case EvriVio.SnmpDataTypes.Gauge32: return UIntValue.ToString();
                    case EvriVio.SnmpDataTypes.Counter64: return ULongValue.ToString();
                    case EvriVio.SnmpDataTypes.TimeTicks: return TimeSpanValue.ToString();
                    default: return StringValue;
                }
            }
        }

        public override void SerializeIn(BinaryReader br)
        {
            base.SerializeIn(br);
            Oid = br.ReadString();
            DataType = (EvriVio.SnmpDataTypes)br.ReadByte();
            StringValue = br.ReadString();
            IntValue = br.ReadInt32();
            UIntValue = br.ReadUInt32();
            ULongValue = br.ReadUInt64();
            TimeSpanValue = new TimeSpan(br.ReadInt64());
        }

        public override void SerializeOut(BinaryWriter bw)
        {
            base.SerializeOut(bw);
            bw.WriteString(Oid);
            bw.Write((byte)DataType);
            bw.WriteString(StringValue);
            bw.Write(IntValue);
            bw.Write(UIntValue);
            bw.Write(ULongValue);
            bw.Write(TimeSpanValue.Ticks);
        }

        public override string ToString() => Oid + " = " + Value;
    }

    /// <summary>
    /// OID to name table, filled from the MIB files under CBPath.MibPath when the trap receiver
    /// starts.
    /// </summary>
    public static class SnmpMibDefinitions
    {
        public static readonly Dictionary<string, string> Oids = new Dictionary<string, string>();
    }

    /// <summary>
    /// The OID names known to the service, as sent to the console.
    /// </summary>
    [Serializable]
    public class SnmpMibDefinitionModel : BaseModel
    {
        public Dictionary<string, string> Oids { get; private set; } = new Dictionary<string, string>();

        public SnmpMibDefinitionModel() { }
        public SnmpMibDefinitionModel(BinaryReader br) : base(br) { }

        public SnmpMibDefinitionModel(Dictionary<string, string> oids)
        {
            lock (oids)
            {
                Oids = new Dictionary<string, string>(oids);
            }
        }

        public override void SerializeIn(BinaryReader br)
        {
            base.SerializeIn(br);
            Oids = new Dictionary<string, string>();
            var count = br.ReadInt32();
            for (var i = 0; i < count; i++)
            {
                Oids[br.ReadString()] = br.ReadString();
            }
        }

        public override void SerializeOut(BinaryWriter bw)
        {
            base.SerializeOut(bw);
            bw.Write(Oids.Count);
            foreach (var kvp in Oids)
            {
                bw.WriteString(kvp.Key);
                bw.WriteString(kvp.Value);
            }
        }
    }

    public delegate void SnmpTrapServerUpdatedEventDelegate(SnmpTrapServerModel model);
    public delegate void SnmpTrapReceivedEventDelegate(uint hostId, string trapOid, SnmpTrapEntry[] entries);
    public delegate void SyslogServerUpdatedEventDelegate(SyslogServerModel model);
    public delegate void SyslogEntriesReceivedEventDelegate(uint subscriptionId, SyslogEntry[] entries);

    /// <summary>The SNMP trap receiver object, as the service serves it.</summary>
    public interface ISnmpTrapServerObject
    {
    }

    /// <summary>The syslog receiver object, as the service serves it.</summary>
    public interface ISyslogServerObject
    {
    }
}
