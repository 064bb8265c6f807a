using System;
using System.Collections.Generic;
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
        public TemplateTypes Type { get; set; }
        public TemplateSubTypes SubType { get; set; }
        /// <summary>Run by the agent on the host, which sends the results; the service only keeps them.</summary>
        public bool IsAgentTemplate { get; set; }
        /// <summary>How many failed results within a time make the monitor fire.</summary>
        public ErrorRateModel ErrorRateModel { get; set; } = new ErrorRateModel();
        public FkIdsModel OnTriggerActionIdsModel { get; set; } = new FkIdsModel();
        public FkIdsModel OnCriticalActionIdsModel { get; set; } = new FkIdsModel();
        public FkIdsModel OnTriggerRecoverActionIdsModel { get; set; } = new FkIdsModel();
        public FkIdsModel OnIdleActionIdsModel { get; set; } = new FkIdsModel();

        public TemplateModel() { }
        public TemplateModel(BinaryReader br) : base(br) { }

        /// <summary>A new template of the type, named by the type (its default name).</summary>
        public TemplateModel(TemplateTypes type)
        {
            Type = type;
            Name = type.ToString();
        }

        /// <summary>The settings of a new template of the type, as its monitor reads them; null for a type no monitor runs.</summary>
        public static BaseTemplateTypeModel CreateTypeModel(TemplateTypes type)
        {
            switch (type)
            {
                // MonitorFactory picks a log monitor by LogType (None throws): TextLog, the log the members name.
                case TemplateTypes.TextLogConsolidation: return new LogConsolidationModel { LogType = LogTypes.TextLog, TypeModel = new TextLogConsolidationModel() };
                case TemplateTypes.TextLogMonitor: return new LogMonitorModel { LogType = LogTypes.TextLog, TypeModel = new TextLogMonitorModel() };
                case TemplateTypes.TextLogBackup: return new LogBackupModel { LogType = LogTypes.TextLog, TypeModel = new TextLogBackupModel() };
                case TemplateTypes.LogBackup: return new LogRetentionModel();
                case TemplateTypes.AccountLockouts: return new AccountLockoutMonitorModel();
                case TemplateTypes.LogonMonitor: return new LogonMonitorModel();
                case TemplateTypes.CpuMonitor: return new CpuMonitorModel();
                case TemplateTypes.MemoryMonitor: return new MemoryMonitorModel();
                case TemplateTypes.DiskSpace: return new DiskSpaceMonitorModel();
                case TemplateTypes.DiskSpaceShares: return new DiskSpaceSharesMonitorModel();
                case TemplateTypes.Smart: return new SmartMonitorModel();
                case TemplateTypes.DefragAnalysis: return new DefragMonitorModel();
                case TemplateTypes.DirectorySize: return new DirectorySizeMonitorModel();
                case TemplateTypes.DirectoryWatcher: return new DirectoryWatcherMonitorModel();
                case TemplateTypes.DirectoryCleaner: return new DirectoryCleanerModel();
                case TemplateTypes.FileConsolidation: return new FileConsolidationModel();
                case TemplateTypes.FileIntegrity: return new FileIntegrityMonitorModel();
                case TemplateTypes.FileMonitor: return new FileMonitorModel();
                case TemplateTypes.UnusedTempFiles: return new DeleteTempFilesModel();
                case TemplateTypes.PingMonitor: return new PingMonitorModel();
                case TemplateTypes.SSLCertificate: return new SSLCertificateMonitorModel();
                case TemplateTypes.WindowsSSLCertificate: return new WindowsSSLCertificateMonitorModel();
                case TemplateTypes.DigitalSignature: return new DigitalSignatureMonitorModel();
                case TemplateTypes.DNSBLMonitor: return new DNSBLMonitorModel();
                case TemplateTypes.SNMPGetMonitor: return new SnmpGetMonitorModel();
                case TemplateTypes.SNMPTrapMonitor: return new SnmpTrapMonitorModel();
                case TemplateTypes.SNMPTrapConsolidation: return new SnmpTrapConsolidationModel();
                case TemplateTypes.ProcessMonitor: return new ProcessMonitorModel();
                case TemplateTypes.ServiceMonitor: return new ServiceMonitorModel();
                case TemplateTypes.IMAPMonitor: return new ImapMonitorModel();
                case TemplateTypes.POP3Monitor: return new Pop3MonitorModel();
                case TemplateTypes.NTPMonitor: return new NtpMonitorModel();
                case TemplateTypes.TCPPortMonitor: return new TcpPortMonitorModel();
                case TemplateTypes.DNSMonitor: return new DnsMonitorModel();
                case TemplateTypes.LDAPMonitor: return new LdapMonitorModel();
                case TemplateTypes.DatabaseMonitor: return new DatabaseMonitorModel();
                case TemplateTypes.DomainExpiration: return new DomainExpirationMonitorModel();
                case TemplateTypes.SMTPMonitor: return new SmtpMonitorModel();
                case TemplateTypes.EmailMonitor: return new EmailMonitorModel();
                case TemplateTypes.TRMonitor: return new TRMonitorModel();
                case TemplateTypes.PerformanceCounterMonitor: return new PerformanceCounterMonitorModel();
                case TemplateTypes.HTTPMonitor: return new HttpMonitorModel();
                case TemplateTypes.RegistryMonitor: return new RegistryMonitorModel();
                case TemplateTypes.ADUserMonitor: return new ADUserMonitorModel();
                case TemplateTypes.ADUserIntegrity: return new ADUserIntegrityMonitorModel();
                case TemplateTypes.SSH: return new SshMonitorModel();
                case TemplateTypes.WindowsPowerShell:
                case TemplateTypes.LinuxPowerShell: return new PowerShellMonitorModel();
                case TemplateTypes.Function: return new TaskFunctionModel();
                case TemplateTypes.SqlServer: return new SqlServerTaskModel();
                default: return null;
            }
        }

        /// <summary>A monitor that can be run on demand (a scan); a log template runs only on its schedule.</summary>
        public bool SupportsScan => !(TypeModel is BaseTemplateLogCollectionModel);

        /// <summary>
        /// The heading of the item column of the template's history, for a template whose
        /// results are collections of item results; null for one that has single results.
        /// </summary>
        public string CollectionKey
        {
            get
            {
                if (TypeModel == null)
                    return null;
                try
                {
                    return SResultModel.Create(TypeModel.ResultType) is IResultModelCollection ? Resources.KEY : null;
                }
                catch (NotSupportedException)
                {
                    return null;
                }
            }
        }

        public override bool References(BasePkNameModel model)
        {
            return base.References(model) || (model is ActionModel
                && (OnTriggerActionIdsModel.ContainsId(model.Id) || OnCriticalActionIdsModel.ContainsId(model.Id)
                    || OnTriggerRecoverActionIdsModel.ContainsId(model.Id) || OnIdleActionIdsModel.ContainsId(model.Id)));
        }

        public override void RemoveReferences(BasePkNameModel model)
        {
            base.RemoveReferences(model);
            if (model is ActionModel)
            {
                OnTriggerActionIdsModel.RemoveId(model.Id);
                OnCriticalActionIdsModel.RemoveId(model.Id);
                OnTriggerRecoverActionIdsModel.RemoveId(model.Id);
                OnIdleActionIdsModel.RemoveId(model.Id);
            }
        }

        /// <summary>A copy, made by writing the model out and reading it back.</summary>
        public TemplateModel(TemplateModel model)
        {
            Copy(model);
            IsDirty = false;
        }

        /// <summary>
        /// The same template with the same settings: a copy read again from the store is equal to
        /// the template it was made from until one of them changes (monitors compare them to see a
        /// change).
        /// </summary>
        public override bool Equals(object obj)
        {
            return obj is TemplateModel model && (ReferenceEquals(this, model)
                || System.Linq.Enumerable.SequenceEqual(ActionModel.Bytes(this), ActionModel.Bytes(model)));
        }

        public override int GetHashCode() => Id.GetHashCode();

        public override void SerializeIn(BinaryReader br)
        {
            base.SerializeIn(br);
            TypeModel = (BaseTemplateTypeModel)br.ReadNullableSerializable();
            Type = (TemplateTypes)br.ReadUInt16();
            SubType = (TemplateSubTypes)br.ReadUInt16();
            IsAgentTemplate = br.ReadBoolean();
            ErrorRateModel = new ErrorRateModel(br);
            OnTriggerActionIdsModel = new FkIdsModel(br);
            OnCriticalActionIdsModel = new FkIdsModel(br);
            OnTriggerRecoverActionIdsModel = new FkIdsModel(br);
            OnIdleActionIdsModel = new FkIdsModel(br);
        }

        public override void SerializeOut(BinaryWriter bw)
        {
            base.SerializeOut(bw);
            bw.WriteNullableSerializable(TypeModel);
            bw.Write((ushort)Type);
            bw.Write((ushort)SubType);
            bw.Write(IsAgentTemplate);
            ErrorRateModel.SerializeOut(bw);
            OnTriggerActionIdsModel.SerializeOut(bw);
            OnCriticalActionIdsModel.SerializeOut(bw);
            OnTriggerRecoverActionIdsModel.SerializeOut(bw);
            OnIdleActionIdsModel.SerializeOut(bw);
        }
    }

    /// <summary>
    /// A report definition.
    /// </summary>
    [Serializable]
    public class ReportModel : BaseExecutableModel
    {
        public ReportTypes Type { get; set; }
        /// <summary>The settings of the report's kind (SyslogReportModel, SummaryReportModel, ...).</summary>
        public BaseReportTypeModel TypeModel { get; set; }
        /// <summary>A report that finds nothing fires no completion actions.</summary>
        public bool DropEmptyReports { get; set; }

        /// <summary>Not stored in the service yet (as the dashboard's own host inventory report).</summary>
        public bool IsNew => Id == 0;

        public ReportModel() { }
        public ReportModel(BinaryReader br) : base(br) { }

        /// <summary>A new report of the kind, with the default settings of that kind.</summary>
        public ReportModel(ReportTypes type)
        {
            Type = type;
            TypeModel = BaseReportTypeModel.Create(type);
        }

        /// <summary>A copy, made by writing the model out and reading it back.</summary>
        public ReportModel(ReportModel model)
        {
            Copy(model);
            IsDirty = false;
        }

        public override void SerializeIn(BinaryReader br)
        {
            base.SerializeIn(br);
            Type = (ReportTypes)br.ReadByte();
            TypeModel = (BaseReportTypeModel)br.ReadNullableSerializable();
            DropEmptyReports = br.ReadBoolean();
        }

        public override void SerializeOut(BinaryWriter bw)
        {
            base.SerializeOut(bw);
            bw.Write((byte)Type);
            bw.WriteNullableSerializable(TypeModel);
            bw.Write(DropEmptyReports);
        }
    }

    /// <summary>
    /// A filter that log entries are matched against.
    /// </summary>
    [Serializable]
    public class FilterModel : BaseGroupAssignmentModel
    {
        public string Description { get; set; }
        /// <summary>What the filter's entries are.</summary>
        public FilterTypes Type { get; set; }
        /// <summary>The conditions, in the model of the type (EventLogFilterModel, GenericFilterModel, ...).</summary>
        public BaseModel TypeModel { get; set; }

        public FilterModel() { }
        public FilterModel(BinaryReader br) : base(br) { }

        /// <summary>A new filter of the type, with no conditions yet.</summary>
        public FilterModel(FilterTypes type)
        {
            Type = type;
            TypeModel = CreateTypeModel(type);
        }

        public static BaseModel CreateTypeModel(FilterTypes type)
        {
            switch (type)
            {
                case FilterTypes.EventLog: return new EventLogFilterModel();
                case FilterTypes.Syslog: return new SyslogFilterModel();
                case FilterTypes.TextLog: return new TextLogFilterModel();
                case FilterTypes.None: return null;
                default: return new GenericFilterModel();
            }
        }

        /// <summary>A name made of the conditions, for a filter given none.</summary>
        public string GenerateNameFromValues()
        {
            var values = TypeModel?.ToString();
            return string.IsNullOrWhiteSpace(values) ? Type.ToString() : values;
        }

        /// <summary>A copy, made by writing the model out and reading it back.</summary>
        public FilterModel(FilterModel model)
        {
            Copy(model);
            IsDirty = false;
        }

        public override void SerializeIn(BinaryReader br)
        {
            base.SerializeIn(br);
            Description = br.ReadString();
            Type = (FilterTypes)br.ReadByte();
            TypeModel = (BaseModel)br.ReadNullableSerializable();
        }

        public override void SerializeOut(BinaryWriter bw)
        {
            base.SerializeOut(bw);
            bw.WriteString(Description);
            bw.Write((byte)Type);
            bw.WriteNullableSerializable(TypeModel);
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
        public ActionTypes Type { get; set; }
        /// <summary>The settings of the action's kind (EmailActionModel, FileActionModel, ...).</summary>
        public BaseModel TypeModel { get; set; }

        public ActionModel() { }
        public ActionModel(BinaryReader br) : base(br) { }

        /// <summary>A new action of the kind, with the default settings of that kind.</summary>
        public ActionModel(ActionTypes type)
        {
            Type = type;
            TypeModel = CreateTypeModel(type);
        }

        /// <summary>A copy, made by writing the model out and reading it back.</summary>
        public ActionModel(ActionModel model)
        {
            Copy(model);
            IsDirty = false;
        }

        public static BaseModel CreateTypeModel(ActionTypes type)
        {
            switch (type)
            {
                case ActionTypes.Email: return new EmailActionModel();
                case ActionTypes.EventLog: return new EventLogActionModel();
                case ActionTypes.File: return new FileActionModel();
                case ActionTypes.Desktop: return new DesktopActionModel();
                case ActionTypes.Sms: return new SmsActionModel();
                case ActionTypes.SnmpTrap: return new SnmpTrapActionModel();
                case ActionTypes.ExecuteProcess: return new ExecutableActionModel();
                case ActionTypes.Service: return new ServiceActionModel();
                case ActionTypes.Syslog: return new SyslogActionModel();
                case ActionTypes.Database: return new DatabaseActionModel();
                case ActionTypes.Executable: return new ExecutableActionModel { ExecutableActionType = ExecutableActionTypes.PowerShell };
                default: return null;
            }
        }

        /// <summary>
        /// A name made from the kind and the settings, e.g. "File - C:\Export\{NAME}.csv Create",
        /// so actions that differ in their settings get different names.
        /// </summary>
        public string GenerateNameFromValues()
        {
            var values = TypeModel?.ToString();
            if (TypeModel is DesktopActionModel desktop)
                values = $"{desktop.Message} {(desktop.IsSoundEnabled ? desktop.SoundFileName : string.Empty)}".Trim();
            return string.IsNullOrWhiteSpace(values) ? Type.ToString() : $"{Type} - {values}";
        }

        /// <summary>Same kind, description, state and settings (the id, name and groups aside).</summary>
        public bool IsEquivalent(ActionModel model)
        {
            return model != null && Type == model.Type && Description == model.Description && Enabled == model.Enabled
                && System.Linq.Enumerable.SequenceEqual(Bytes(TypeModel), Bytes(model.TypeModel));
        }

        internal static byte[] Bytes(BaseModel model)
        {
            using (var ms = new MemoryStream())
            {
                var bw = new BinaryWriter(ms);
                bw.WriteNullableSerializable(model);
                bw.Flush();
                return ms.ToArray();
            }
        }

        public override void SerializeIn(BinaryReader br)
        {
            base.SerializeIn(br);
            Description = br.ReadString();
            Enabled = br.ReadBoolean();
            Type = (ActionTypes)br.ReadByte();
            TypeModel = (BaseModel)br.ReadNullableSerializable();
        }

        public override void SerializeOut(BinaryWriter bw)
        {
            base.SerializeOut(bw);
            bw.WriteString(Description);
            bw.Write(Enabled);
            bw.Write((byte)Type);
            bw.WriteNullableSerializable(TypeModel);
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
        public FixedScheduleModel FixedModel { get; set; } = new FixedScheduleModel();
        public ScheduleTypes Type { get; set; } = ScheduleTypes.Fixed;
        public ScheduleRangeModel RangeModel { get; set; } = new ScheduleRangeModel();
        public ScheduleRealTimeModel RealTimeModel { get; set; } = new ScheduleRealTimeModel();

        public ScheduleModel() { }
        public ScheduleModel(BinaryReader br) : base(br) { }

        public ScheduleModel(ScheduleTypes type, FrequencyTypes frequencyType, bool isDirty)
        {
            Type = type;
            FixedModel.FrequencyType = frequencyType;
            RangeModel.FrequencyType = frequencyType;
            IsDirty = isDirty;
        }

        /// <summary>A name made from what the schedule does.</summary>
        public string GenerateNameFromValues() => ConfigurationString();

        /// <summary>A copy, made by writing the model out and reading it back.</summary>
        public ScheduleModel(ScheduleModel model)
        {
            Copy(model);
            IsDirty = false;
        }

        /// <summary>The exclusions of the model of its type.</summary>
        public DayTimeXModel DayTimeXModel
        {
            get
            {
                switch (Type)
                {
                    case ScheduleTypes.Range: return RangeModel.DayTimeXModel;
                    case ScheduleTypes.RealTime: return RealTimeModel.DayTimeXModel;
                    case ScheduleTypes.Fixed: return FixedModel.DayTimeXModel;
                    default: return null;
                }
            }
        }

        /// <summary>What the schedule does, in words; the stock schedules are named by it.</summary>
        public string ConfigurationString()
        {
            switch (Type)
            {
                case ScheduleTypes.Fixed: return FixedModel.ToString();
                case ScheduleTypes.Range: return RangeModel.ConfigurationString();
                case ScheduleTypes.RealTime: return "Real time";
                default: return Type.ToString();
            }
        }

        /// <summary>Whether the other schedule runs the same way (name and groups aside).</summary>
        public bool IsEquivalent(ScheduleModel model)
        {
            return model != null && Type == model.Type && Enabled == model.Enabled && ConfigurationString() == model.ConfigurationString()
                && Equals(DayTimeXModel?.ToString(), model.DayTimeXModel?.ToString());
        }

        public override void SerializeIn(BinaryReader br)
        {
            base.SerializeIn(br);
            Description = br.ReadString();
            Enabled = br.ReadBoolean();
            FixedModel = (FixedScheduleModel)br.ReadNullableSerializable() ?? new FixedScheduleModel();
            Type = (ScheduleTypes)br.ReadByte();
            RangeModel = new ScheduleRangeModel(br);
            RealTimeModel = new ScheduleRealTimeModel(br);
        }

        public override void SerializeOut(BinaryWriter bw)
        {
            base.SerializeOut(bw);
            bw.WriteString(Description);
            bw.Write(Enabled);
            bw.WriteNullableSerializable(FixedModel);
            bw.Write((byte)Type);
            RangeModel.SerializeOut(bw);
            RealTimeModel.SerializeOut(bw);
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
        /// <summary>The directory server (empty: the domain's own).</summary>
        public string Host { get; set; }
        public string Domain { get; set; }
        /// <summary>Sign in with UserName and Pswd (else as the service's account).</summary>
        public bool Authenticate { get; set; }
        /// <summary>Ask for an encrypted connection when signing in.</summary>
        public bool Encrypt { get; set; }

        /// <summary>The LDAP path: Path itself when it is one, else LDAP://Host/Path.</summary>
        public string ConnectionString
        {
            get
            {
                if (!string.IsNullOrEmpty(Path) && Path.StartsWith("LDAP://", StringComparison.OrdinalIgnoreCase))
                    return Path;
                var prefix = string.IsNullOrEmpty(Host) ? "LDAP://" : "LDAP://" + Host + "/";
                return prefix + (Path ?? string.Empty);
            }
        }

        /// <summary>The user with its domain (DOMAIN\\user) when a domain is set.</summary>
        public string FQUserName => string.IsNullOrEmpty(Domain) || string.IsNullOrEmpty(UserName) || UserName.Contains("\\") || UserName.Contains("@") ? UserName : Domain + "\\" + UserName;

        public DirectoryServiceModel() { }
        public DirectoryServiceModel(BinaryReader br) : base(br) { }

        /// <summary>A name made from the path, or the domain or server when there is none.</summary>
        public string GenerateNameFromValues() => !string.IsNullOrEmpty(Path) ? Path : !string.IsNullOrEmpty(Domain) ? Domain : Host;

        /// <summary>A copy, made by writing the model out and reading it back.</summary>
        public DirectoryServiceModel(DirectoryServiceModel model)
        {
            Copy(model);
            IsDirty = false;
        }

        public override void SerializeIn(BinaryReader br)
        {
            base.SerializeIn(br);
            Path = br.ReadString();
            UserName = br.ReadString();
            Pswd = CryptographyCommands.Decrypt(br.ReadString());
            Host = br.ReadString();
            Domain = br.ReadString();
            Authenticate = br.ReadBoolean();
            Encrypt = br.ReadBoolean();
        }

        public override void SerializeOut(BinaryWriter bw)
        {
            base.SerializeOut(bw);
            bw.WriteString(Path);
            bw.WriteString(UserName);
            bw.WriteString(CryptographyCommands.Encrypt(Pswd));
            bw.WriteString(Host);
            bw.WriteString(Domain);
            bw.Write(Authenticate);
            bw.Write(Encrypt);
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

        /// <summary>The proxy the programs reach the web through.</summary>
        public Config.WebProxyModel WebProxyModel { get; set; } = new Config.WebProxyModel();

        public OptionsModel() { }
        public OptionsModel(BinaryReader br) : base(br) { }

        public override void SerializeIn(BinaryReader br)
        {
            base.SerializeIn(br);
            Language = br.ReadString();
            WebProxyModel = new Config.WebProxyModel(br);
        }

        public override void SerializeOut(BinaryWriter bw)
        {
            base.SerializeOut(bw);
            bw.WriteString(Language);
            WebProxyModel.SerializeOut(bw);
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
    /// A chart handed to the image generator: titles, the data type of its values and the
    /// samples (a time and a named value each; the name is the series).
    /// </summary>
    [Serializable]
    public class ChartModel : BaseModel
    {
        public string Title { get; set; }
        public string YAxixTitle { get; set; }
        public DataTableDataTypes DataType { get; set; }
        public List<Tuple<DateTime, VariableModel>> Points { get; private set; } = new List<Tuple<DateTime, VariableModel>>();

        public ChartModel() { }
        public ChartModel(BinaryReader br) : base(br) { }

        public void Add(DateTime time, VariableModel value) => Points.Add(Tuple.Create(time, value));

        public override void SerializeIn(BinaryReader br)
        {
            base.SerializeIn(br);
            Title = br.ReadString();
            YAxixTitle = br.ReadString();
            DataType = (DataTableDataTypes)br.ReadByte();
            Points = new List<Tuple<DateTime, VariableModel>>();
            for (int i = br.ReadInt32(); i > 0; i--)
                Points.Add(Tuple.Create(new DateTime(br.ReadInt64()), new VariableModel(br)));
        }

        public override void SerializeOut(BinaryWriter bw)
        {
            base.SerializeOut(bw);
            bw.WriteString(Title);
            bw.WriteString(YAxixTitle);
            bw.Write((byte)DataType);
            bw.Write(Points.Count);
            foreach (var point in Points)
            {
                bw.Write(point.Item1.Ticks);
                point.Item2.SerializeOut(bw);
            }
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
        DataProviders = 50,
        Hosts = 51,
        Templates = 52,
        Reports = 53,
        Schedules = 54,
        MessageFilters = 55,
        SAutoConfig = 56,
        SDirectoryServices = 57,
        SGroups = 58,
        SKeyValues = 59,
        SPushServer = 60,
        SHostInventory = 61,
        HostTemplateLinks = 62,
        HostReportLinks = 63,
        SHostTemplateGroupLinks = 64,
        SHostReportGroupLinks = 65,
        SHostGroupTemplateLinks = 66,
        SHostGroupReportLinks = 67,
        SHostGroupTemplateGroupLinks = 68,
        SHostGroupReportGroupLinks = 69,
        /// <summary>The run state of a monitor, report or auto-configuration.</summary>
        AlertState = 70,
        /// <summary>The monitor hierarchy files.</summary>
        SeltaNia31 = 71,
    }
}
