using System;
using System.IO;
using XPlatformShared.Data;

namespace ServerManagerLibrary
{
    /// <summary>
    /// A template: a named, typed monitor, report or action definition; TypeModel holds the
    /// settings of its kind and is written with its type name.
    /// </summary>
    [Serializable]
    public class TemplateModel : BaseExecutableModel
    {
        public BaseTemplateTypeModel TypeModel { get; set; }

        public TemplateModel() { }
        public TemplateModel(BinaryReader br) : base(br) { }

        /// <summary>A copy, made by writing the model out and reading it back.</summary>
        public TemplateModel(TemplateModel model)
        {
            Copy(model);
            IsDirty = false;
        }

        public override void SerializeIn(BinaryReader br)
        {
            base.SerializeIn(br);
            TypeModel = (BaseTemplateTypeModel)br.ReadNullableSerializable();
        }

        public override void SerializeOut(BinaryWriter bw)
        {
            base.SerializeOut(bw);
            bw.WriteNullableSerializable(TypeModel);
        }
    }

    /// <summary>
    /// A report definition.
    /// </summary>
    [Serializable]
    public class ReportModel : BaseExecutableModel
    {
        public ReportModel() { }
        public ReportModel(BinaryReader br) : base(br) { }

        /// <summary>A copy, made by writing the model out and reading it back.</summary>
        public ReportModel(ReportModel model)
        {
            Copy(model);
            IsDirty = false;
        }
    }

    /// <summary>
    /// A filter that log entries are matched against.
    /// </summary>
    [Serializable]
    public class FilterModel : BaseGroupAssignmentModel
    {
        public string Description { get; set; }

        public FilterModel() { }
        public FilterModel(BinaryReader br) : base(br) { }

        public override void SerializeIn(BinaryReader br)
        {
            base.SerializeIn(br);
            Description = br.ReadString();
        }

        public override void SerializeOut(BinaryWriter bw)
        {
            base.SerializeOut(bw);
            bw.WriteString(Description);
        }
    }

    /// <summary>
    /// An action run when a monitor fires (mail, message, program, ...).
    /// </summary>
    [Serializable]
    public class ActionModel : BaseGroupAssignmentModel
    {
        public string Description { get; set; }
        public bool Enabled { get; set; } = true;

        public ActionModel() { }
        public ActionModel(BinaryReader br) : base(br) { }

        public override void SerializeIn(BinaryReader br)
        {
            base.SerializeIn(br);
            Description = br.ReadString();
            Enabled = br.ReadBoolean();
        }

        public override void SerializeOut(BinaryWriter bw)
        {
            base.SerializeOut(bw);
            bw.WriteString(Description);
            bw.Write(Enabled);
        }
    }

    /// <summary>
    /// When templates and reports run.
    /// </summary>
    [Serializable]
    public class ScheduleModel : BaseGroupAssignmentModel
    {
        public string Description { get; set; }
        public bool Enabled { get; set; } = true;
        public FixedScheduleModel FixedModel { get; set; }

        public ScheduleModel() { }
        public ScheduleModel(BinaryReader br) : base(br) { }

        public override void SerializeIn(BinaryReader br)
        {
            base.SerializeIn(br);
            Description = br.ReadString();
            Enabled = br.ReadBoolean();
            FixedModel = (FixedScheduleModel)br.ReadNullableSerializable();
        }

        public override void SerializeOut(BinaryWriter bw)
        {
            base.SerializeOut(bw);
            bw.WriteString(Description);
            bw.Write(Enabled);
            bw.WriteNullableSerializable(FixedModel);
        }
    }

    /// <summary>
    /// A directory service (LDAP) to look users and groups up in.
    /// </summary>
    [Serializable]
    public class DirectoryServiceModel : BaseGroupAssignmentModel
    {
        public string Path { get; set; }
        public string UserName { get; set; }
        public string Pswd { get; set; }

        public DirectoryServiceModel() { }
        public DirectoryServiceModel(BinaryReader br) : base(br) { }

        public override void SerializeIn(BinaryReader br)
        {
            base.SerializeIn(br);
            Path = br.ReadString();
            UserName = br.ReadString();
            Pswd = CryptographyCommands.Decrypt(br.ReadString());
        }

        public override void SerializeOut(BinaryWriter bw)
        {
            base.SerializeOut(bw);
            bw.WriteString(Path);
            bw.WriteString(UserName);
            bw.WriteString(CryptographyCommands.Encrypt(Pswd));
        }
    }

    /// <summary>
    /// The console's own options.
    /// </summary>
    [Serializable]
    public class OptionsModel : BaseModel
    {
        /// <summary>
        /// The culture name the programs show text in, e.g. "en-US".
        /// </summary>
        public string Language { get; set; } = "en-US";

        public OptionsModel() { }
        public OptionsModel(BinaryReader br) : base(br) { }

        public override void SerializeIn(BinaryReader br)
        {
            base.SerializeIn(br);
            Language = br.ReadString();
        }

        public override void SerializeOut(BinaryWriter bw)
        {
            base.SerializeOut(bw);
            bw.WriteString(Language);
        }
    }

    /// <summary>
    /// A server the console, tray icon or command line connect to, and how to sign in there.
    /// </summary>
    [Serializable]
    public class IpcServerModel : BasePkNameModel
    {
        public string Host { get; set; }
        public int Port { get; set; } = 21843;
        public string User { get; set; }
        public string Pswd { get; set; }
        public string Domain { get; set; }
        /// <summary>
        /// Use TLS on the connection.
        /// </summary>
        public bool Encrypt { get; set; }
        /// <summary>Not in the saved list yet: it has no id.</summary>
        public bool IsNew => Id == 0;
        /// <summary>The console theme chosen for this server (not saved with it).</summary>
        public ThemeTypes Theme { get; set; }

        /// <summary>
        /// The client's connection settings made from this server: host, port and TLS.
        /// </summary>
        public XPlatformShared.Configuration.ServerConfiguration InternalModel => new XPlatformShared.Configuration.ServerConfiguration
        {
            Host = Host,
            Port = (uint)Port,
            TlsConfiguration = new XPlatformShared.Configuration.TlsConfiguration { Enabled = Encrypt }
        };

        public IpcServerModel() { }
        public IpcServerModel(BinaryReader br) : base(br) { }

        /// <summary>
        /// The server a "server" configuration section names (host, port and TLS).
        /// </summary>
        public IpcServerModel(XPlatformShared.Configuration.ServerConfiguration section)
        {
            Host = section.Host;
            Port = (int)section.Port;
            Encrypt = section.TlsConfiguration.Enabled;
        }

        public override void SerializeIn(BinaryReader br)
        {
            base.SerializeIn(br);
            Host = br.ReadString();
            Port = br.ReadInt32();
            User = br.ReadString();
            Pswd = CryptographyCommands.Decrypt(br.ReadString());
            Domain = br.ReadString();
            Encrypt = br.ReadBoolean();
        }

        public override void SerializeOut(BinaryWriter bw)
        {
            base.SerializeOut(bw);
            bw.WriteString(Host);
            bw.Write(Port);
            bw.WriteString(User);
            bw.WriteString(CryptographyCommands.Encrypt(Pswd));
            bw.WriteString(Domain);
            bw.Write(Encrypt);
        }
    }

    /// <summary>
    /// A chart handed to the image generator: titles and the data type of its values.
    /// </summary>
    [Serializable]
    public class ChartModel : BaseModel
    {
        public string Title { get; set; }
        public string YAxixTitle { get; set; }
        public DataTableDataTypes DataType { get; set; }

        public ChartModel() { }
        public ChartModel(BinaryReader br) : base(br) { }

        public override void SerializeIn(BinaryReader br)
        {
            base.SerializeIn(br);
            Title = br.ReadString();
            YAxixTitle = br.ReadString();
            DataType = (DataTableDataTypes)br.ReadByte();
        }

        public override void SerializeOut(BinaryWriter bw)
        {
            base.SerializeOut(bw);
            bw.WriteString(Title);
            bw.WriteString(YAxixTitle);
            bw.Write((byte)DataType);
        }
    }

    /// <summary>
    /// The kind of a .dat file; written as the second byte of each file.
    /// </summary>
    public enum DatFileTypes : byte
    {
        IPCSRVR = 1,
        OptionsDat = 2,
        ExportDatWindows = 3,
        CHART = 4,
        EVENTLOG = 5,
        Actions = 40,
        EmailOptions = 41,
        SHtmlTemplates = 42,
        SSnmpTrapServer = 43,
        SyslogServer = 44,
    }
}
