using System;
using System.IO;

namespace ServerManagerLibrary
{
    /// <summary>
    /// Pings the host: error when no echo reply comes within Timeout milliseconds.
    /// </summary>
    [Serializable]
    public class PingMonitorModel : BaseTemplateTypeModel
    {
        public int Timeout { get; set; } = 1000;
        /// <summary>Bytes of data sent with each echo request.</summary>
        public int BufferLength { get; set; } = 32;

        public PingMonitorModel() { }
        public PingMonitorModel(BinaryReader br) : base(br) { }

        public override ResultTypes ResultType => ResultTypes.Ping;

        public override void SerializeIn(BinaryReader br)
        {
            base.SerializeIn(br);
            Timeout = br.ReadInt32();
            BufferLength = br.ReadInt32();
        }

        public override void SerializeOut(BinaryWriter bw)
        {
            base.SerializeOut(bw);
            bw.Write(Timeout);
            bw.Write(BufferLength);
        }
    }

    /// <summary>
    /// The echo reply: the address that answered and the round trip in milliseconds.
    /// </summary>
    [Serializable]
    public class PingMonitorResultModel : BaseResultModel
    {
        public string Address { get; set; }
        public uint RoundTripTime { get; set; }

        public PingMonitorResultModel() { }
        public PingMonitorResultModel(BinaryReader br) : base(br) { }

        public string RoundTripTimeSpanString => $"{RoundTripTime} ms";

        public override void SerializeIn(BinaryReader br)
        {
            base.SerializeIn(br);
            Address = ReadNullableString(br);
            RoundTripTime = br.ReadUInt32();
        }

        public override void SerializeOut(BinaryWriter bw)
        {
            base.SerializeOut(bw);
            WriteNullableString(bw, Address);
            bw.Write(RoundTripTime);
        }
    }

    /// <summary>
    /// How long a server took to answer, in milliseconds (SMTP, IMAP, POP3 and LDAP monitors).
    /// </summary>
    [Serializable]
    public class ResponseTimeResultModel : BaseResultModel
    {
        public long ResponseTime { get; set; }

        public ResponseTimeResultModel() { }
        public ResponseTimeResultModel(BinaryReader br) : base(br) { }

        public override void SerializeIn(BinaryReader br)
        {
            base.SerializeIn(br);
            ResponseTime = br.ReadInt64();
        }

        public override void SerializeOut(BinaryWriter bw)
        {
            base.SerializeOut(bw);
            bw.Write(ResponseTime);
        }
    }

    /// <summary>
    /// Requests a document from the host's web server: error when the request fails, times out,
    /// answers with an error code (unless IgnoreHttpResponseCode) or the page does not contain
    /// Contains or does contain DoesNotContain (text or, with UseRegEx, a pattern).
    /// </summary>
    [Serializable]
    public class HttpMonitorModel : BaseTemplateTypeModel
    {
        public bool Https { get; set; }
        public ushort Port { get; set; } = 80;
        public string Document { get; set; } = "/";
        public string UserName { get; set; }
        public string Pswd { get; set; }
        public bool MatchCase { get; set; }
        public bool UseRegEx { get; set; }
        public string Contains { get; set; }
        public string DoesNotContain { get; set; }
        public int Timeout { get; set; } = 30000;
        public bool IgnoreHttpResponseCode { get; set; }
        public bool ValidateSslCertificate { get; set; } = true;

        public HttpMonitorModel() { }
        public HttpMonitorModel(BinaryReader br) : base(br) { }

        public override ResultTypes ResultType => ResultTypes.Http;

        public override void SerializeIn(BinaryReader br)
        {
            base.SerializeIn(br);
            Https = br.ReadBoolean();
            Port = br.ReadUInt16();
            Document = br.ReadString();
            UserName = br.ReadString();
            Pswd = CryptographyCommands.Decrypt(br.ReadString());
            MatchCase = br.ReadBoolean();
            UseRegEx = br.ReadBoolean();
            Contains = br.ReadString();
            DoesNotContain = br.ReadString();
            Timeout = br.ReadInt32();
            IgnoreHttpResponseCode = br.ReadBoolean();
            ValidateSslCertificate = br.ReadBoolean();
        }

        public override void SerializeOut(BinaryWriter bw)
        {
            base.SerializeOut(bw);
            bw.Write(Https);
            bw.Write(Port);
            bw.WriteString(Document);
            bw.WriteString(UserName);
            bw.WriteString(CryptographyCommands.Encrypt(Pswd));
            bw.Write(MatchCase);
            bw.Write(UseRegEx);
            bw.WriteString(Contains);
            bw.WriteString(DoesNotContain);
            bw.Write(Timeout);
            bw.Write(IgnoreHttpResponseCode);
            bw.Write(ValidateSslCertificate);
        }
    }

    [Serializable]
    public class HttpMonitorResultModel : BaseResultModel
    {
        public int StatusCode { get; set; }
        public long ResponseTime { get; set; }

        public HttpMonitorResultModel() { }
        public HttpMonitorResultModel(BinaryReader br) : base(br) { }

        public override void SerializeIn(BinaryReader br)
        {
            base.SerializeIn(br);
            StatusCode = br.ReadInt32();
            ResponseTime = br.ReadInt64();
        }

        public override void SerializeOut(BinaryWriter bw)
        {
            base.SerializeOut(bw);
            bw.Write(StatusCode);
            bw.Write(ResponseTime);
        }
    }

    /// <summary>
    /// Asks the host, as a DNS server on Port, for the addresses of TestHost: error when it does
    /// not answer or, with TestIP set, when TestIP is not among the answers.
    /// </summary>
    [Serializable]
    public class DnsMonitorModel : BaseTemplateTypeModel
    {
        public ushort Port { get; set; } = 53;
        public string TestHost { get; set; }
        public string TestIP { get; set; }
        public int Timeout { get; set; } = 5000;

        public DnsMonitorModel() { }
        public DnsMonitorModel(BinaryReader br) : base(br) { }

        public override ResultTypes ResultType => ResultTypes.Dns;

        public override void SerializeIn(BinaryReader br)
        {
            base.SerializeIn(br);
            Port = br.ReadUInt16();
            TestHost = br.ReadString();
            TestIP = br.ReadString();
            Timeout = br.ReadInt32();
        }

        public override void SerializeOut(BinaryWriter bw)
        {
            base.SerializeOut(bw);
            bw.Write(Port);
            bw.WriteString(TestHost);
            bw.WriteString(TestIP);
            bw.Write(Timeout);
        }
    }

    [Serializable]
    public class DnsMonitorResultModel : BaseResultModel
    {
        /// <summary>The answered addresses, comma separated.</summary>
        public string Addresses { get; set; }
        public long ResponseTime { get; set; }

        public DnsMonitorResultModel() { }
        public DnsMonitorResultModel(BinaryReader br) : base(br) { }

        public override void SerializeIn(BinaryReader br)
        {
            base.SerializeIn(br);
            Addresses = ReadNullableString(br);
            ResponseTime = br.ReadInt64();
        }

        public override void SerializeOut(BinaryWriter bw)
        {
            base.SerializeOut(bw);
            WriteNullableString(bw, Addresses);
            bw.Write(ResponseTime);
        }
    }

    /// <summary>
    /// Looks the host's IPv4 address up in DNS block lists (DnsZones): critical when a zone lists
    /// it. The lists are asked through DnsServer on DnsPort, or through the system's resolvers
    /// when DnsServer is empty.
    /// </summary>
    [Serializable]
    public class DNSBLMonitorModel : BaseTemplateTypeModel
    {
        public StringListModel DnsZones { get; set; } = new StringListModel();
        public string DnsServer { get; set; }
        public ushort DnsPort { get; set; } = 53;

        public DNSBLMonitorModel() { }
        public DNSBLMonitorModel(BinaryReader br) : base(br) { }

        public override ResultTypes ResultType => ResultTypes.Dnsbl;

        public override void SerializeIn(BinaryReader br)
        {
            base.SerializeIn(br);
            DnsZones = new StringListModel(br);
            DnsServer = br.ReadString();
            DnsPort = br.ReadUInt16();
        }

        public override void SerializeOut(BinaryWriter bw)
        {
            base.SerializeOut(bw);
            DnsZones.SerializeOut(bw);
            bw.WriteString(DnsServer);
            bw.Write(DnsPort);
        }
    }

    [Serializable]
    public class DNSBLMonitorResultModel : BaseResultModel
    {
        /// <summary>The address looked up.</summary>
        public string Address { get; set; }
        /// <summary>The zones that list the address.</summary>
        public StringListModel ListedZones { get; set; } = new StringListModel();

        public DNSBLMonitorResultModel() { }
        public DNSBLMonitorResultModel(BinaryReader br) : base(br) { }

        public override void SerializeIn(BinaryReader br)
        {
            base.SerializeIn(br);
            Address = ReadNullableString(br);
            ListedZones = new StringListModel(br);
        }

        public override void SerializeOut(BinaryWriter bw)
        {
            base.SerializeOut(bw);
            WriteNullableString(bw, Address);
            ListedZones.SerializeOut(bw);
        }
    }

    /// <summary>
    /// Asks the time server NtpServer (port Port) for the time: error when it does not answer
    /// within Timeout milliseconds or reports its clock as not synchronized.
    /// </summary>
    [Serializable]
    public class NtpMonitorModel : BaseTemplateTypeModel
    {
        public string NtpServer { get; set; }
        public ushort Port { get; set; } = 123;
        public int Timeout { get; set; } = 5000;

        public NtpMonitorModel() { }
        public NtpMonitorModel(BinaryReader br) : base(br) { }

        public override ResultTypes ResultType => ResultTypes.Ntp;

        public override void SerializeIn(BinaryReader br)
        {
            base.SerializeIn(br);
            NtpServer = br.ReadString();
            Port = br.ReadUInt16();
            Timeout = br.ReadInt32();
        }

        public override void SerializeOut(BinaryWriter bw)
        {
            base.SerializeOut(bw);
            bw.WriteString(NtpServer);
            bw.Write(Port);
            bw.Write(Timeout);
        }
    }

    /// <summary>
    /// The server's answer: its stratum, its time, and the offset of this machine's clock from it
    /// and the round trip, in milliseconds.
    /// </summary>
    [Serializable]
    public class NtpMonitorResultModel : BaseResultModel
    {
        public byte Stratum { get; set; }
        public DateTime ServerTime { get; set; }
        public double Offset { get; set; }
        public double RoundTripDelay { get; set; }

        public NtpMonitorResultModel() { }
        public NtpMonitorResultModel(BinaryReader br) : base(br) { }

        public override void SerializeIn(BinaryReader br)
        {
            base.SerializeIn(br);
            Stratum = br.ReadByte();
            ServerTime = new DateTime(br.ReadInt64());
            Offset = br.ReadDouble();
            RoundTripDelay = br.ReadDouble();
        }

        public override void SerializeOut(BinaryWriter bw)
        {
            base.SerializeOut(bw);
            bw.Write(Stratum);
            bw.Write(ServerTime.Ticks);
            bw.Write(Offset);
            bw.Write(RoundTripDelay);
        }
    }

    /// <summary>
    /// Reads the certificate the host presents on Port over TLS (Protocol, a SslProtocols value;
    /// 0 lets the system choose): warning when it expires within Days days or is not valid yet,
    /// error when it has expired or, with ValidateChain, its chain does not validate.
    /// </summary>
    [Serializable]
    public class SSLCertificateMonitorModel : BaseTemplateTypeModel
    {
        public ushort Port { get; set; } = 443;
        public ushort Days { get; set; } = 30;
        public int Protocol { get; set; }
        public bool ValidateChain { get; set; } = true;

        public SSLCertificateMonitorModel() { }
        public SSLCertificateMonitorModel(BinaryReader br) : base(br) { }

        public override ResultTypes ResultType => ResultTypes.SslCertificate;

        public override void SerializeIn(BinaryReader br)
        {
            base.SerializeIn(br);
            Port = br.ReadUInt16();
            Days = br.ReadUInt16();
            Protocol = br.ReadInt32();
            ValidateChain = br.ReadBoolean();
        }

        public override void SerializeOut(BinaryWriter bw)
        {
            base.SerializeOut(bw);
            bw.Write(Port);
            bw.Write(Days);
            bw.Write(Protocol);
            bw.Write(ValidateChain);
        }
    }

    [Serializable]
    public class SSLCertificateMonitorResultModel : BaseResultModel
    {
        public X509Certificate2Model Model { get; set; }

        public SSLCertificateMonitorResultModel() { }
        public SSLCertificateMonitorResultModel(BinaryReader br) : base(br) { }

        public override void SerializeIn(BinaryReader br)
        {
            base.SerializeIn(br);
            Model = (X509Certificate2Model)br.ReadNullableSerializable();
        }

        public override void SerializeOut(BinaryWriter bw)
        {
            base.SerializeOut(bw);
            bw.WriteNullableSerializable(Model);
        }
    }

    /// <summary>
    /// Checks the certificates of the host's personal store (StoreLocation, a StoreLocation value),
    /// except those whose thumbprints are in Exclusions, as the SSL certificate monitor checks one.
    /// </summary>
    [Serializable]
    public class WindowsSSLCertificateMonitorModel : BaseTemplateTypeModel
    {
        public ushort Days { get; set; } = 30;
        public bool ValidateChain { get; set; }
        public byte StoreLocation { get; set; } = 2;
        public StringListModel Exclusions { get; set; } = new StringListModel();

        public WindowsSSLCertificateMonitorModel() { }
        public WindowsSSLCertificateMonitorModel(BinaryReader br) : base(br) { }

        public override ResultTypes ResultType => ResultTypes.WindowsSslCertificate;

        public override void SerializeIn(BinaryReader br)
        {
            base.SerializeIn(br);
            Days = br.ReadUInt16();
            ValidateChain = br.ReadBoolean();
            StoreLocation = br.ReadByte();
            Exclusions = new StringListModel(br);
        }

        public override void SerializeOut(BinaryWriter bw)
        {
            base.SerializeOut(bw);
            bw.Write(Days);
            bw.Write(ValidateChain);
            bw.Write(StoreLocation);
            Exclusions.SerializeOut(bw);
        }
    }

    /// <summary>
    /// The check of one certificate of the store, keyed by its thumbprint.
    /// </summary>
    [Serializable]
    public class WindowsSSLCertificateItemResultModel : BaseKeyResultModel
    {
        public X509Certificate2Model Model { get; set; }

        public WindowsSSLCertificateItemResultModel() { }
        public WindowsSSLCertificateItemResultModel(BinaryReader br) : base(br) { }
        public WindowsSSLCertificateItemResultModel(string key) : base(key) { }

        public override void SerializeIn(BinaryReader br)
        {
            base.SerializeIn(br);
            Model = (X509Certificate2Model)br.ReadNullableSerializable();
        }

        public override void SerializeOut(BinaryWriter bw)
        {
            base.SerializeOut(bw);
            bw.WriteNullableSerializable(Model);
        }
    }

    /// <summary>
    /// Asks the WHOIS server WhoIsServer (port WhoIsPort) when the host's domain expires: warning
    /// within Days days, error once expired or when no expiration date is given.
    /// </summary>
    [Serializable]
    public class DomainExpirationMonitorModel : BaseTemplateTypeModel
    {
        public string WhoIsServer { get; set; } = "whois.crsnic.net";
        public ushort WhoIsPort { get; set; } = 43;
        public ushort Days { get; set; } = 30;

        public DomainExpirationMonitorModel() { }
        public DomainExpirationMonitorModel(BinaryReader br) : base(br) { }

        public override ResultTypes ResultType => ResultTypes.DomainExpiration;

        public override void SerializeIn(BinaryReader br)
        {
            base.SerializeIn(br);
            WhoIsServer = br.ReadString();
            WhoIsPort = br.ReadUInt16();
            Days = br.ReadUInt16();
        }

        public override void SerializeOut(BinaryWriter bw)
        {
            base.SerializeOut(bw);
            bw.WriteString(WhoIsServer);
            bw.Write(WhoIsPort);
            bw.Write(Days);
        }
    }

    [Serializable]
    public class DomainExpirationMonitorResultModel : BaseResultModel
    {
        public DateTime? ExpirationDate { get; set; }

        public DomainExpirationMonitorResultModel() { }
        public DomainExpirationMonitorResultModel(BinaryReader br) : base(br) { }

        public override void SerializeIn(BinaryReader br)
        {
            base.SerializeIn(br);
            ExpirationDate = br.ReadNullableDateTime();
        }

        public override void SerializeOut(BinaryWriter bw)
        {
            base.SerializeOut(bw);
            bw.WriteNullableDateTime(ExpirationDate);
        }
    }

    /// <summary>
    /// A mail server of the host on Port, over TLS from the start when UseSsl, signed in to when
    /// UserName is set.
    /// </summary>
    [Serializable]
    public abstract class BaseMailServerMonitorModel : BaseTemplateTypeModel
    {
        public ushort Port { get; set; }
        public bool UseSsl { get; set; }
        public string UserName { get; set; }
        public string Pswd { get; set; }
        public int Timeout { get; set; } = 30000;

        protected BaseMailServerMonitorModel() { }
        protected BaseMailServerMonitorModel(BinaryReader br) : base(br) { }

        public override void SerializeIn(BinaryReader br)
        {
            base.SerializeIn(br);
            Port = br.ReadUInt16();
            UseSsl = br.ReadBoolean();
            UserName = br.ReadString();
            Pswd = CryptographyCommands.Decrypt(br.ReadString());
            Timeout = br.ReadInt32();
        }

        public override void SerializeOut(BinaryWriter bw)
        {
            base.SerializeOut(bw);
            bw.Write(Port);
            bw.Write(UseSsl);
            bw.WriteString(UserName);
            bw.WriteString(CryptographyCommands.Encrypt(Pswd));
            bw.Write(Timeout);
        }
    }

    /// <summary>
    /// Connects to the host's SMTP server and, with TestEmail set, sends a test message from
    /// FromEmail to it.
    /// </summary>
    [Serializable]
    public class SmtpMonitorModel : BaseMailServerMonitorModel
    {
        public string FromName { get; set; }
        public string FromEmail { get; set; }
        public string TestEmail { get; set; }

        public SmtpMonitorModel() { Port = 25; }
        public SmtpMonitorModel(BinaryReader br) : base(br) { }

        public override ResultTypes ResultType => ResultTypes.Smtp;

        public override void SerializeIn(BinaryReader br)
        {
            base.SerializeIn(br);
            FromName = br.ReadString();
            FromEmail = br.ReadString();
            TestEmail = br.ReadString();
        }

        public override void SerializeOut(BinaryWriter bw)
        {
            base.SerializeOut(bw);
            bw.WriteString(FromName);
            bw.WriteString(FromEmail);
            bw.WriteString(TestEmail);
        }
    }

    [Serializable]
    public class ImapMonitorModel : BaseMailServerMonitorModel
    {
        public ImapMonitorModel() { Port = 143; }
        public ImapMonitorModel(BinaryReader br) : base(br) { }

        public override ResultTypes ResultType => ResultTypes.Imap;
    }

    [Serializable]
    public class Pop3MonitorModel : BaseMailServerMonitorModel
    {
        public Pop3MonitorModel() { Port = 110; }
        public Pop3MonitorModel(BinaryReader br) : base(br) { }

        public override ResultTypes ResultType => ResultTypes.Pop3;
    }

    /// <summary>
    /// How the round-trip email monitor reads its test message back.
    /// </summary>
    public enum EmailRecvTypes : byte
    {
        POP3,
        IMAP
    }

    /// <summary>
    /// Sends a test message through the host's SMTP server (the inherited settings) to TestEmail
    /// and waits up to Timeout milliseconds for it to arrive in the mailbox read with RecvType
    /// from RecvServer (the host when empty); the message is then deleted.
    /// </summary>
    [Serializable]
    public class EmailMonitorModel : SmtpMonitorModel
    {
        public EmailRecvTypes RecvType { get; set; }
        public string RecvServer { get; set; }
        public ushort RecvPort { get; set; } = 110;
        public bool RecvUseSsl { get; set; }
        public string RecvUserName { get; set; }
        public string RecvPswd { get; set; }

        public EmailMonitorModel() { Timeout = 60000; }
        public EmailMonitorModel(BinaryReader br) : base(br) { }

        public override ResultTypes ResultType => ResultTypes.Email;

        public override void SerializeIn(BinaryReader br)
        {
            base.SerializeIn(br);
            RecvType = (EmailRecvTypes)br.ReadByte();
            RecvServer = br.ReadString();
            RecvPort = br.ReadUInt16();
            RecvUseSsl = br.ReadBoolean();
            RecvUserName = br.ReadString();
            RecvPswd = CryptographyCommands.Decrypt(br.ReadString());
        }

        public override void SerializeOut(BinaryWriter bw)
        {
            base.SerializeOut(bw);
            bw.Write((byte)RecvType);
            bw.WriteString(RecvServer);
            bw.Write(RecvPort);
            bw.Write(RecvUseSsl);
            bw.WriteString(RecvUserName);
            bw.WriteString(CryptographyCommands.Encrypt(RecvPswd));
        }
    }

    /// <summary>
    /// The time from sending the test message to finding it in the mailbox, in milliseconds.
    /// </summary>
    [Serializable]
    public class EmailMonitorResultModel : BaseResultModel
    {
        public long RoundTripTime { get; set; }

        public EmailMonitorResultModel() { }
        public EmailMonitorResultModel(BinaryReader br) : base(br) { }

        public override void SerializeIn(BinaryReader br)
        {
            base.SerializeIn(br);
            RoundTripTime = br.ReadInt64();
        }

        public override void SerializeOut(BinaryWriter bw)
        {
            base.SerializeOut(bw);
            bw.Write(RoundTripTime);
        }
    }

    /// <summary>
    /// Binds to the host's LDAP server on Port at Path (a distinguished name; the root when
    /// empty), with UserName and Pswd when Authenticate, else anonymously, and reads the entry.
    /// </summary>
    [Serializable]
    public class LdapMonitorModel : BaseTemplateTypeModel
    {
        public ushort Port { get; set; } = 389;
        public string Path { get; set; }
        public bool Authenticate { get; set; }
        public string UserName { get; set; }
        public string Pswd { get; set; }

        public LdapMonitorModel() { }
        public LdapMonitorModel(BinaryReader br) : base(br) { }

        public override ResultTypes ResultType => ResultTypes.Ldap;

        public override void SerializeIn(BinaryReader br)
        {
            base.SerializeIn(br);
            Port = br.ReadUInt16();
            Path = br.ReadString();
            Authenticate = br.ReadBoolean();
            UserName = br.ReadString();
            Pswd = CryptographyCommands.Decrypt(br.ReadString());
        }

        public override void SerializeOut(BinaryWriter bw)
        {
            base.SerializeOut(bw);
            bw.Write(Port);
            bw.WriteString(Path);
            bw.Write(Authenticate);
            bw.WriteString(UserName);
            bw.WriteString(CryptographyCommands.Encrypt(Pswd));
        }
    }

    /// <summary>
    /// Runs Command on the host over SSH (the host's SFTP settings give the port and the
    /// credentials): error when it exits with a code other than 0. The terminal settings are those
    /// of the interactive shell the console opens with the template; Commands is the script the
    /// console's test plays in that shell (the service's monitor runs Command only).
    /// </summary>
    [Serializable]
    public class SshMonitorModel : BaseTemplateTypeModel
    {
        public string Command { get; set; }
        public int Timeout { get; set; } = 60000;
        public string TerminalName { get; set; } = "xterm";
        public uint Columns { get; set; } = 80;
        public uint Rows { get; set; } = 24;
        public uint Width { get; set; } = 800;
        public uint Height { get; set; } = 600;
        public int BufferSize { get; set; } = 1024;
        public ListModel<SshCommandModel> Commands { get; set; } = new ListModel<SshCommandModel>();

        public SshMonitorModel() { }
        public SshMonitorModel(BinaryReader br) : base(br) { }

        public override ResultTypes ResultType => ResultTypes.Ssh;

        public override void SerializeIn(BinaryReader br)
        {
            base.SerializeIn(br);
            Command = br.ReadString();
            Timeout = br.ReadInt32();
            TerminalName = br.ReadString();
            Columns = br.ReadUInt32();
            Rows = br.ReadUInt32();
            Width = br.ReadUInt32();
            Height = br.ReadUInt32();
            BufferSize = br.ReadInt32();
            Commands = new ListModel<SshCommandModel>(br);
        }

        public override void SerializeOut(BinaryWriter bw)
        {
            base.SerializeOut(bw);
            bw.WriteString(Command);
            bw.Write(Timeout);
            bw.WriteString(TerminalName);
            bw.Write(Columns);
            bw.Write(Rows);
            bw.Write(Width);
            bw.Write(Height);
            bw.Write(BufferSize);
            Commands.SerializeOut(bw);
        }
    }

    /// <summary>
    /// A step of the SSH monitor's script: the command line written to the shell, then, after
    /// Timeout milliseconds, the Response (when not empty) written as the answer to its prompt (a
    /// password prompt's answer is shown as asterisks).
    /// </summary>
    [Serializable]
    public class SshCommandModel : BaseModel
    {
        public string Command { get; set; }
        public string Response { get; set; }
        public int Timeout { get; set; } = 1000;

        public SshCommandModel() { }
        public SshCommandModel(BinaryReader br) : base(br) { }

        public override void SerializeIn(BinaryReader br)
        {
            base.SerializeIn(br);
            Command = br.ReadString();
            Response = br.ReadString();
            Timeout = br.ReadInt32();
        }

        public override void SerializeOut(BinaryWriter bw)
        {
            base.SerializeOut(bw);
            bw.WriteString(Command);
            bw.WriteString(Response);
            bw.Write(Timeout);
        }
    }

    [Serializable]
    public class SshMonitorResultModel : BaseResultModel
    {
        public int ExitStatus { get; set; }
        public string Output { get; set; }

        public SshMonitorResultModel() { }
        public SshMonitorResultModel(BinaryReader br) : base(br) { }

        public override void SerializeIn(BinaryReader br)
        {
            base.SerializeIn(br);
            ExitStatus = br.ReadInt32();
            Output = ReadNullableString(br);
        }

        public override void SerializeOut(BinaryWriter bw)
        {
            base.SerializeOut(bw);
            bw.Write(ExitStatus);
            WriteNullableString(bw, Output);
        }
    }

    /// <summary>
    /// Measures the throughput of the host's FTP server on Port: uploads the local file FileName
    /// to InitialDirectory, downloads it back and deletes it; warning when either way is slower
    /// than its minimum (bits per second, 0 for none).
    /// </summary>
    [Serializable]
    public class TRMonitorModel : BaseTemplateTypeModel
    {
        public ushort Port { get; set; } = 21;
        public bool Anonymous { get; set; }
        public string UserName { get; set; }
        public string Pswd { get; set; }
        public string InitialDirectory { get; set; }
        public bool EnableTLS { get; set; }
        public string FileName { get; set; }
        public uint MinimumDownloadBitsPerSecond { get; set; }
        public uint MinimumUploadBitsPerSecond { get; set; }

        public TRMonitorModel() { }
        public TRMonitorModel(BinaryReader br) : base(br) { }

        public override ResultTypes ResultType => ResultTypes.Throughput;

        public override void SerializeIn(BinaryReader br)
        {
            base.SerializeIn(br);
            Port = br.ReadUInt16();
            Anonymous = br.ReadBoolean();
            UserName = br.ReadString();
            Pswd = CryptographyCommands.Decrypt(br.ReadString());
            InitialDirectory = br.ReadString();
            EnableTLS = br.ReadBoolean();
            FileName = br.ReadString();
            MinimumDownloadBitsPerSecond = br.ReadUInt32();
            MinimumUploadBitsPerSecond = br.ReadUInt32();
        }

        public override void SerializeOut(BinaryWriter bw)
        {
            base.SerializeOut(bw);
            bw.Write(Port);
            bw.Write(Anonymous);
            bw.WriteString(UserName);
            bw.WriteString(CryptographyCommands.Encrypt(Pswd));
            bw.WriteString(InitialDirectory);
            bw.Write(EnableTLS);
            bw.WriteString(FileName);
            bw.Write(MinimumDownloadBitsPerSecond);
            bw.Write(MinimumUploadBitsPerSecond);
        }
    }

    [Serializable]
    public class TRMonitorResultModel : BaseResultModel
    {
        public double UploadBitsPerSecond { get; set; }
        public double DownloadBitsPerSecond { get; set; }

        public TRMonitorResultModel() { }
        public TRMonitorResultModel(BinaryReader br) : base(br) { }

        public override void SerializeIn(BinaryReader br)
        {
            base.SerializeIn(br);
            UploadBitsPerSecond = br.ReadDouble();
            DownloadBitsPerSecond = br.ReadDouble();
        }

        public override void SerializeOut(BinaryWriter bw)
        {
            base.SerializeOut(bw);
            bw.Write(UploadBitsPerSecond);
            bw.Write(DownloadBitsPerSecond);
        }
    }
}
