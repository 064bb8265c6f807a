using System;
using System.IO;
using EvriVio;
using XPlatformShared;

namespace ServerManagerLibrary
{
    /// <summary>
    /// The kind of a file an action writes or attaches, by its extension. PdfAttachment is an
    /// email's PDF attachment. The other spellings are aliases.
    /// </summary>
    public enum FileTypes : byte
    {
        Html = 0,
        Csv = 1,
        Txt = 2,
        Pdf = 3,
        Xml = 4,
        Elf = 5,
        Slf = 6,
        PdfAttachment = 7,

        /// <summary>The 2018 edition's XML attachment of an email action.</summary>
        IXXml = Xml,
    }

    /// <summary>
    /// What an email action sends: the HTML report as the body, a text message, or the HTML body
    /// with the report attached as a file (FileType). The other spellings are aliases.
    /// </summary>
    public enum EmailTypes : byte
    {
        Html = 0,
        Text = 1,
        ContentAttachment = 2,
        Script = 3,

        Default = Html,
    }

    /// <summary>
    /// What a process, service or script action does.
    /// </summary>
    public enum ExecutableActionTypes : byte
    {
        Start = 0,
        Stop = 1,
        Restart = 2,
        /// <summary>Runs the file as a PowerShell script.</summary>
        PowerShell = 3,
    }

    /// <summary>
    /// Mail: recipients, subject (with {TAGS}), and what is sent (EmailType, FileType, template).
    /// </summary>
    [Serializable]
    public class EmailActionModel : BaseModel
    {
        /// <summary>What the 2018 edition also kept of a mail action (not saved): its address list, whether the host's addresses are added, attachments, zipping and Unicode.</summary>
        public StringListModel Addresses { get; set; } = new StringListModel();
        public AddressOptions AddressOptions { get; set; }
        public bool AttachFiles { get; set; }
        public bool Compress { get; set; }
        public bool Unicode { get; set; }
        
        public string To { get; set; }
        public string Cc { get; set; }
        public string Bcc { get; set; }
        public string Subject { get; set; } = "{NAME} - {STATE}";
        public EmailTypes EmailType { get; set; }
        public FileTypes FileType { get; set; }
        public bool IsMetaDataEnabled { get; set; } = true;
        public bool IsHtmlTemplateEnabled { get; set; }
        public string HtmlTemplate { get; set; }
        /// <summary>The body of a text mail, with {TAGS}.</summary>
        public string TextMessage { get; set; }

        public EmailActionModel() { }
        public EmailActionModel(BinaryReader br) : base(br) { }

        public override void SerializeIn(BinaryReader br)
        {
            base.SerializeIn(br);
            To = br.ReadString();
            Cc = br.ReadString();
            Bcc = br.ReadString();
            Subject = br.ReadString();
            EmailType = (EmailTypes)br.ReadByte();
            FileType = (FileTypes)br.ReadByte();
            IsMetaDataEnabled = br.ReadBoolean();
            IsHtmlTemplateEnabled = br.ReadBoolean();
            HtmlTemplate = br.ReadString();
            TextMessage = br.ReadString();
        }

        public override void SerializeOut(BinaryWriter bw)
        {
            base.SerializeOut(bw);
            bw.WriteString(To);
            bw.WriteString(Cc);
            bw.WriteString(Bcc);
            bw.WriteString(Subject);
            bw.Write((byte)EmailType);
            bw.Write((byte)FileType);
            bw.Write(IsMetaDataEnabled);
            bw.Write(IsHtmlTemplateEnabled);
            bw.WriteString(HtmlTemplate);
            bw.WriteString(TextMessage);
        }

        public override string ToString() => $"{To} {EmailType} {FileType} {Subject} {TextMessage}".Trim();
    }

    /// <summary>
    /// A file written in the format its extension names (html, csv, txt, pdf); tags in the name
    /// are replaced.
    /// </summary>
    [Serializable]
    public class FileActionModel : BaseModel
    {
        /// <summary>Write the file as Unicode (not saved).</summary>
        public bool Unicode { get; set; }
        public string FileName { get; set; }
        public SaveOptions SaveOptions { get; set; } = SaveOptions.Create;
        public bool IsMetaDataEnabled { get; set; } = true;
        public bool IsHtmlTemplateEnabled { get; set; }
        public string HtmlTemplate { get; set; }

        public FileActionModel() { }
        public FileActionModel(BinaryReader br) : base(br) { }

        public override void SerializeIn(BinaryReader br)
        {
            base.SerializeIn(br);
            FileName = br.ReadString();
            SaveOptions = (SaveOptions)br.ReadByte();
            IsMetaDataEnabled = br.ReadBoolean();
            IsHtmlTemplateEnabled = br.ReadBoolean();
            HtmlTemplate = br.ReadString();
        }

        public override void SerializeOut(BinaryWriter bw)
        {
            base.SerializeOut(bw);
            bw.WriteString(FileName);
            bw.Write((byte)SaveOptions);
            bw.Write(IsMetaDataEnabled);
            bw.Write(IsHtmlTemplateEnabled);
            bw.WriteString(HtmlTemplate);
        }

        public override string ToString() => $"{FileName} {SaveOptions}".Trim();
    }

    /// <summary>
    /// A syslog message sent to a collector (Host, Port; UDP unless UseTcp).
    /// </summary>
    [Serializable]
    public class SyslogActionModel : BaseModel
    {
        /// <summary>Whether the message carries Priority (not saved).</summary>
        public bool SetPriority { get; set; }
        public string Host { get; set; } = "localhost";
        public ushort Port { get; set; } = 514;
        public bool UseTcp { get; set; }
        public Facility Facility { get; set; } = Facility.User;
        public Priority Priority { get; set; } = Priority.Warning;
        public string Message { get; set; } = "{MESSAGE}";

        public SyslogActionModel() { }
        public SyslogActionModel(BinaryReader br) : base(br) { }

        public override void SerializeIn(BinaryReader br)
        {
            base.SerializeIn(br);
            Host = br.ReadString();
            Port = br.ReadUInt16();
            UseTcp = br.ReadBoolean();
            Facility = (Facility)br.ReadByte();
            Priority = (Priority)br.ReadByte();
            Message = br.ReadString();
        }

        public override void SerializeOut(BinaryWriter bw)
        {
            base.SerializeOut(bw);
            bw.WriteString(Host);
            bw.Write(Port);
            bw.Write(UseTcp);
            bw.Write((byte)Facility);
            bw.Write((byte)Priority);
            bw.WriteString(Message);
        }

        public override string ToString() => $"{Host}:{Port} {Priority} {Message}";
    }

    /// <summary>
    /// An entry written to an event log of a host.
    /// </summary>
    [Serializable]
    public class EventLogActionModel : BaseModel
    {
        /// <summary>The entry's category (not saved).</summary>
        public ushort Category { get; set; }
        public string Host { get; set; }
        public string Log { get; set; } = "Application";
        public string Source { get; set; } = "Server Manager";
        public Level Level { get; set; } = Level.Warning;
        public ushort EventId { get; set; } = 1000;
        public string Message { get; set; } = "{MESSAGE}";

        public EventLogActionModel() { }
        public EventLogActionModel(BinaryReader br) : base(br) { }

        public override void SerializeIn(BinaryReader br)
        {
            base.SerializeIn(br);
            Host = br.ReadString();
            Log = br.ReadString();
            Source = br.ReadString();
            Level = (Level)br.ReadByte();
            EventId = br.ReadUInt16();
            Message = br.ReadString();
        }

        public override void SerializeOut(BinaryWriter bw)
        {
            base.SerializeOut(bw);
            bw.WriteString(Host);
            bw.WriteString(Log);
            bw.WriteString(Source);
            bw.Write((byte)Level);
            bw.Write(EventId);
            bw.WriteString(Message);
        }

        public override string ToString() => $"{Host} {Log} {Level} {Message}";
    }

    /// <summary>
    /// An SNMP trap sent to a manager: the trap's OID (EnterpriseOid; by default under the
    /// documentation enterprise number of RFC 5612) with the message as its one variable.
    /// </summary>
    [Serializable]
    public class SnmpTrapActionModel : BaseModel
    {
        public string Host { get; set; } = "localhost";
        public ushort Port { get; set; } = 162;
        public SnmpVersionTypes Version { get; set; } = SnmpVersionTypes.V2;
        public string Community { get; set; } = "public";
        public string EnterpriseOid { get; set; } = "1.3.6.1.4.1.32473.1";
        public string Message { get; set; } = "{MESSAGE}";

        public SnmpTrapActionModel() { }
        public SnmpTrapActionModel(BinaryReader br) : base(br) { }

        public override void SerializeIn(BinaryReader br)
        {
            base.SerializeIn(br);
            Host = br.ReadString();
            Port = br.ReadUInt16();
            Version = (SnmpVersionTypes)br.ReadByte();
            Community = br.ReadString();
            EnterpriseOid = br.ReadString();
            Message = br.ReadString();
        }

        public override void SerializeOut(BinaryWriter bw)
        {
            base.SerializeOut(bw);
            bw.WriteString(Host);
            bw.Write(Port);
            bw.Write((byte)Version);
            bw.WriteString(Community);
            bw.WriteString(EnterpriseOid);
            bw.WriteString(Message);
        }

        public override string ToString() => $"{Host}:{Port} {EnterpriseOid} {Message}";
    }

    /// <summary>
    /// A text message sent through the SMS gateway at Url (its SimpleSMSsend call).
    /// </summary>
    [Serializable]
    public class SmsActionModel : BaseModel
    {
        /// <summary>What the 2018 gateways also needed (not saved): account, API id, gateway and the list of numbers.</summary>
        public string UserName { get; set; }
        public string Pswd { get; set; }
        public string ApiId { get; set; }
        public SmsTypes SmsType { get; set; }
        public StringListModel PhoneNumbers { get; set; } = new StringListModel();
        public string Url { get; set; } = "https://sms2.cdyne.com/sms.svc";
        public string LicenseKey { get; set; }
        public string PhoneNumber { get; set; }
        public string Message { get; set; } = "{TEXT_MESSAGE}";

        public SmsActionModel() { }
        public SmsActionModel(BinaryReader br) : base(br) { }

        public override void SerializeIn(BinaryReader br)
        {
            base.SerializeIn(br);
            Url = br.ReadString();
            LicenseKey = CryptographyCommands.Decrypt(br.ReadString());
            PhoneNumber = br.ReadString();
            Message = br.ReadString();
        }

        public override void SerializeOut(BinaryWriter bw)
        {
            base.SerializeOut(bw);
            bw.WriteString(Url);
            bw.WriteString(CryptographyCommands.Encrypt(LicenseKey));
            bw.WriteString(PhoneNumber);
            bw.WriteString(Message);
        }

        public override string ToString() => $"{PhoneNumber} {Message}";
    }

    /// <summary>
    /// Starts, stops or restarts a service of a host.
    /// </summary>
    [Serializable]
    public class ServiceActionModel : BaseModel
    {
        /// <summary>The 2018 names: Key is the service's name, Name its display name (not saved).</summary>
        public string Key { get => ServiceName; set => ServiceName = value; }
        public string Name { get; set; }
        public string Host { get; set; }
        public string ServiceName { get; set; }
        public ExecutableActionTypes ExecutableActionType { get; set; } = ExecutableActionTypes.Restart;
        /// <summary>Seconds to wait for the service to reach the state.</summary>
        public int Timeout { get; set; } = 60;

        public ServiceActionModel() { }
        public ServiceActionModel(BinaryReader br) : base(br) { }

        public override void SerializeIn(BinaryReader br)
        {
            base.SerializeIn(br);
            Host = br.ReadString();
            ServiceName = br.ReadString();
            ExecutableActionType = (ExecutableActionTypes)br.ReadByte();
            Timeout = br.ReadInt32();
        }

        public override void SerializeOut(BinaryWriter bw)
        {
            base.SerializeOut(bw);
            bw.WriteString(Host);
            bw.WriteString(ServiceName);
            bw.Write((byte)ExecutableActionType);
            bw.Write(Timeout);
        }

        public override string ToString() => $"{ExecutableActionType} {ServiceName} {Host}".Trim();
    }

    /// <summary>
    /// Runs a program or script on this machine (Start, Restart: stop the running copies first;
    /// Stop: end the running copies; PowerShell: run FileName as a script), with {TAGS} in the
    /// arguments; Wait waits for it to end.
    /// </summary>
    [Serializable]
    public class ExecutableActionModel : BaseModel
    {
        public ExecutableActionTypes ExecutableActionType { get; set; } = ExecutableActionTypes.Start;
        public string FileName { get; set; }
        public string Arguments { get; set; }
        public string WorkingDirectory { get; set; }
        public bool Wait { get; set; }
        /// <summary>Seconds to wait when Wait is set.</summary>
        public int Timeout { get; set; } = 300;

        public ExecutableActionModel() { }
        public ExecutableActionModel(BinaryReader br) : base(br) { }

        public override void SerializeIn(BinaryReader br)
        {
            base.SerializeIn(br);
            ExecutableActionType = (ExecutableActionTypes)br.ReadByte();
            FileName = br.ReadString();
            Arguments = br.ReadString();
            WorkingDirectory = br.ReadString();
            Wait = br.ReadBoolean();
            Timeout = br.ReadInt32();
        }

        public override void SerializeOut(BinaryWriter bw)
        {
            base.SerializeOut(bw);
            bw.Write((byte)ExecutableActionType);
            bw.WriteString(FileName);
            bw.WriteString(Arguments);
            bw.WriteString(WorkingDirectory);
            bw.Write(Wait);
            bw.Write(Timeout);
        }

        public override string ToString() => $"{ExecutableActionType} {FileName} {Arguments}".Trim();
    }

    /// <summary>
    /// SQL run against a data provider (0: the primary one); {TAGS} in it are passed as
    /// parameters (@TAG), not pasted into the text.
    /// </summary>
    [Serializable]
    public class DatabaseActionModel : BaseModel
    {
        public uint DataProviderId { get; set; }
        public string Sql { get; set; }

        public DatabaseActionModel() { }
        public DatabaseActionModel(BinaryReader br) : base(br) { }

        public override void SerializeIn(BinaryReader br)
        {
            base.SerializeIn(br);
            DataProviderId = br.ReadUInt32();
            Sql = br.ReadString();
        }

        public override void SerializeOut(BinaryWriter bw)
        {
            base.SerializeOut(bw);
            bw.Write(DataProviderId);
            bw.WriteString(Sql);
        }

        public override string ToString() => Sql;
    }

    /// <summary>
    /// The HTML templates the reports and actions use when they have none of their own.
    /// </summary>
    [Serializable]
    public class HtmlTemplatesModel : BaseModel
    {
        public const string DEFAULT_META_DATA_TEMPLATE = "meta-data-template.html";
        public const string DEFAULT_DATA_TABLE_TEMPLATE = "data-tables-template.html";

        private string metaDataTemplate;
        private string dataTableTemplate;

        public string MetaDataTemplate { get => metaDataTemplate; set => Set(ref metaDataTemplate, value); }
        public string DataTableTemplate { get => dataTableTemplate; set => Set(ref dataTableTemplate, value); }

        public HtmlTemplatesModel() { }
        public HtmlTemplatesModel(BinaryReader br) : base(br) { }

        /// <summary>Takes the other's paths; dirty only when one changed.</summary>
        public override void Copy(BaseModel model)
        {
            var other = (HtmlTemplatesModel)model;
            MetaDataTemplate = other.MetaDataTemplate;
            DataTableTemplate = other.DataTableTemplate;
        }

        public override void SerializeIn(BinaryReader br)
        {
            base.SerializeIn(br);
            metaDataTemplate = br.ReadString();
            dataTableTemplate = br.ReadString();
        }

        public override void SerializeOut(BinaryWriter bw)
        {
            base.SerializeOut(bw);
            bw.WriteString(metaDataTemplate);
            bw.WriteString(dataTableTemplate);
        }
    }

    /// <summary>
    /// The page of a log viewer's table that is mailed (EmailObject.EmailDataTablePageCollection):
    /// its name, how the viewer pages, which page of how many, the counts, and the page's first and
    /// last times (or positions in a text log).
    /// </summary>
    [Serializable]
    public class PageCollectionModel : BaseModel
    {
        public string Name { get; set; }
        public LogViewerPageTypes PageType { get; set; }
        public int CurrentPage { get; set; }
        public int TotalPages { get; set; }
        public long FilteredCount { get; set; }
        public long TotalEntryCount { get; set; }
        public DateTime? PageLatestDT { get; set; }
        public DateTime? PageOldestDT { get; set; }
        public long PageLatestPosition { get; set; }
        public long PageOldestPosition { get; set; }

        public PageCollectionModel() { }
        public PageCollectionModel(BinaryReader br) : base(br) { }

        public override void SerializeIn(BinaryReader br)
        {
            base.SerializeIn(br);
            Name = br.ReadString();
            PageType = (LogViewerPageTypes)br.ReadByte();
            CurrentPage = br.ReadInt32();
            TotalPages = br.ReadInt32();
            FilteredCount = br.ReadInt64();
            TotalEntryCount = br.ReadInt64();
            PageLatestDT = br.ReadNullableDateTime();
            PageOldestDT = br.ReadNullableDateTime();
            PageLatestPosition = br.ReadInt64();
            PageOldestPosition = br.ReadInt64();
        }

        public override void SerializeOut(BinaryWriter bw)
        {
            base.SerializeOut(bw);
            bw.WriteString(Name);
            bw.Write((byte)PageType);
            bw.Write(CurrentPage);
            bw.Write(TotalPages);
            bw.Write(FilteredCount);
            bw.Write(TotalEntryCount);
            bw.WriteNullableDateTime(PageLatestDT);
            bw.WriteNullableDateTime(PageOldestDT);
            bw.Write(PageLatestPosition);
            bw.Write(PageOldestPosition);
        }
    }

    /// <summary>
    /// The header colours of the HTML templates: a template's header uses HEADER_BACKGROUND_COLOR,
    /// which is replaced by the colour of the action data's state.
    /// </summary>
    public static class ReplacementTag
    {
        public const string HEADER_BACKGROUND_COLOR = "background-color: #1E88E5;";
        public const string HEADER_BACKGROUND_COLOR_STARTED = "background-color: #388e3c;";
        public const string HEADER_BACKGROUND_COLOR_COMPLETED = "background-color: #1976D2;";
        public const string HEADER_BACKGROUND_COLOR_TRIGGERED = "background-color: #fbc02d;";
        public const string HEADER_BACKGROUND_COLOR_CRITICAL_TRIGGERED = "background-color: #e64a19;";
        public const string HEADER_BACKGROUND_COLOR_ERRORED = "background-color: #d32f2f;";
        public const string HEADER_BACKGROUND_COLOR_RECOVERED = "background-color: #1976D2;";
        public const string HEADER_BACKGROUND_COLOR_TEST = "background-color: #1976D2;";
        public const string HEADER_BACKGROUND_COLOR_IDLE = "background-color: #e64a19;";
    }
}
