using System;
using System.IO;

namespace ServerManagerLibrary
{
    /// <summary>The actions object (service object 5EA4F3EE...).</summary>
    public interface IActionsObject { }

    /// <summary>The directory services object (service object 1C1CC243...).</summary>
    public interface IDirectoryServicesObject { }

    /// <summary>The email options object (service object 28958E44...).</summary>
    public interface IEmailObject { }

    /// <summary>The live event log object (service object 86C375BA...).</summary>
    public interface IEventLogWatcherObject { }

    /// <summary>What every object that runs executables on a schedule serves (reports, auto-configurations).</summary>
    public interface IExecutableObject { }

    /// <summary>The file system object (service object FCF63001...).</summary>
    public interface IFileSystemObject { }

    /// <summary>The filters object (service object 830F946A...).</summary>
    public interface IFiltersObject { }

    /// <summary>The groups object (service object 3A8C2CA2...).</summary>
    public interface IGroupsObject { }

    /// <summary>The key/value store object (service object 6B454FA0...).</summary>
    public interface IKeyValuesObject { }

    /// <summary>The monitor hierarchy object (service object 0A6315DA...).</summary>
    public interface IMonitorHierarchysObject { }

    /// <summary>The monitors object (service object CD56E278...).</summary>
    public interface IMonitorsObject { }

    /// <summary>The schedules object (service object E7372729...).</summary>
    public interface ISchedulesObject { }

    /// <summary>The SSH shell object (service object 0100DF8D...).</summary>
    public interface ISshShellObject { }

    /// <summary>The tray icon object (service object 44EE1559...).</summary>
    public interface ITrayIconObject { }

    /// <summary>An item was created.</summary>
    public delegate void ItemCreatedEventDelegate(BaseModel model);
    /// <summary>An item was updated.</summary>
    public delegate void ItemUpdatedEventDelegate(BaseModel model);
    /// <summary>The item with the id was deleted.</summary>
    public delegate void ItemDeletedEventDelegate(uint id);
    /// <summary>A node (template, report) under the host was created or deleted.</summary>
    public delegate void HostChildItemUpdatedDelegate(uint hostId, NodeModel nodeModel);
    /// <summary>A child group was created under the group.</summary>
    public delegate void GroupItemCreatedDelegate(NodeModel parentModel, NodeModel childModel);
    /// <summary>A child group was deleted under the group.</summary>
    public delegate void GroupItemDeletedDelegate(NodeModel parentModel, NodeModel childModel);
    /// <summary>The state of the executable or monitor with these key ids changed.</summary>
    public delegate void StateUpdatedEventDelegate(uint[] keyIds, MonitorStatusModel status);
    /// <summary>Results were added to the history of an executable or monitor.</summary>
    public delegate void HistoryAppendedEventDelegate(SResultModel[] results);
    /// <summary>A line was added to the server log of an executable or monitor.</summary>
    public delegate void ServerLogAppendedEventDelegate(byte level, string message);
    /// <summary>The email options were updated.</summary>
    public delegate void EmailOptionsUpdatedEventDelegate(EmailOptionsModel model);
    /// <summary>A line of output of an SSH shell session.</summary>
    public delegate void SshResponseEventDelegate(uint subscriptionId, string line);
    /// <summary>The tray plays the sound file (its bytes).</summary>
    public delegate void SoundActionEventDelegate(byte[] bytes);
    /// <summary>The tray shows the global status.</summary>
    public delegate void DesktopActionEventDelegate(GlobalStatus globalStatus);
    /// <summary>The tray shows a desktop action with the global status.</summary>
    public delegate void DesktopExActionEventDelegate(DesktopActionModel model, GlobalStatus globalStatus);
    /// <summary>The links of an assignment file (Host*Links.dat, by its DatFileTypes byte) were updated.</summary>
    public delegate void DatFileLinksUpdatedDelegate(byte fileType, AssignmentsModel model);
    /// <summary>A directory size calculation progressed or completed.</summary>
    public delegate void DirectorySizeDelegate(FileSystemItemModel model, bool isComplete, ulong size, ulong fileCount, ulong directoryCount);
    /// <summary>Live event log entries of a subscription.</summary>
    public delegate void EventLogEntriesReceivedEventDelegate(uint subscriptionId, CBEventLogEntry[] entries);

    /// <summary>
    /// A stored key and its value.
    /// </summary>
    [Serializable]
    public class KeyValueModel : BaseGroupAssignmentModel
    {
        public string Value { get; set; }

        public KeyValueModel() { }
        public KeyValueModel(BinaryReader br) : base(br) { }

        public KeyValueModel(KeyValueModel model)
        {
            Copy(model);
            IsDirty = false;
        }

        public override void SerializeIn(BinaryReader br)
        {
            base.SerializeIn(br);
            Value = br.ReadString();
        }

        public override void SerializeOut(BinaryWriter bw)
        {
            base.SerializeOut(bw);
            bw.WriteString(Value);
        }
    }

    /// <summary>
    /// The server that agents connect to: whether it listens, and on which port.
    /// </summary>
    [Serializable]
    public class AgentServerModel : BaseModel
    {
        public bool Enabled { get; set; }
        public int Port { get; set; } = 9441;

        public AgentServerModel() { }
        public AgentServerModel(BinaryReader br) : base(br) { }

        public override void SerializeIn(BinaryReader br)
        {
            base.SerializeIn(br);
            Enabled = br.ReadBoolean();
            Port = br.ReadInt32();
        }

        public override void SerializeOut(BinaryWriter bw)
        {
            base.SerializeOut(bw);
            bw.Write(Enabled);
            bw.Write(Port);
        }
    }

    /// <summary>
    /// The SMTP server that mail goes through, the address mail comes from, the administrator's
    /// address, and the address a test mail goes to.
    /// </summary>
    [Serializable]
    public class EmailOptionsModel : BaseModel
    {
        public string FromName { get; set; }
        /// <summary>The 2018 names of Server and UserName.</summary>
        public string Host { get => Server; set => Server = value; }
        public string User { get => UserName; set => UserName = value; }
        public EmailSecurityTypes SecurityType { get => EnableSsl ? EmailSecurityTypes.Ssl : EmailSecurityTypes.None; set => EnableSsl = value != EmailSecurityTypes.None; }
        /// <summary>At most ThrottleCount mails per ThrottlePeriod (ThrottlePeriodType units).</summary>
        public bool Throttle { get; set; }
        public uint ThrottleCount { get; set; }
        public uint ThrottlePeriod { get; set; }
        public ThrottlePeriodTypes ThrottlePeriodType { get; set; }
        public string Server { get; set; }
        public int Port { get; set; } = 25;
        public bool EnableSsl { get; set; }
        public string UserName { get; set; }
        public string Pswd { get; set; }
        public string From { get; set; }
        public string AdminEmail { get; set; }
        public string TestEmail { get; set; }

        public EmailOptionsModel() { }
        public EmailOptionsModel(BinaryReader br) : base(br) { }

        public override void SerializeIn(BinaryReader br)
        {
            base.SerializeIn(br);
            Server = br.ReadString();
            Port = br.ReadInt32();
            EnableSsl = br.ReadBoolean();
            UserName = br.ReadString();
            Pswd = br.ReadString();
            From = br.ReadString();
            AdminEmail = br.ReadString();
            TestEmail = br.ReadString();
        }

        public override void SerializeOut(BinaryWriter bw)
        {
            base.SerializeOut(bw);
            bw.WriteString(Server);
            bw.Write(Port);
            bw.Write(EnableSsl);
            bw.WriteString(UserName);
            bw.WriteString(Pswd);
            bw.WriteString(From);
            bw.WriteString(AdminEmail);
            bw.WriteString(TestEmail);
        }
    }

    /// <summary>
    /// The primary and the backup email options together, with whether the backup is used.
    /// </summary>
    [Serializable]
    public class EmailOptionsExModel : BaseModel
    {
        public EmailOptionsModel PrimaryModel { get; set; } = new EmailOptionsModel();
        public bool IsBackupEnabled { get; set; }
        public EmailOptionsModel BackupModel { get; set; } = new EmailOptionsModel();

        public EmailOptionsExModel() { }
        public EmailOptionsExModel(BinaryReader br) : base(br) { }

        /// <summary>A copy, made by writing the model out and reading it back.</summary>
        public EmailOptionsExModel(EmailOptionsExModel model)
        {
            Copy(model);
            IsDirty = false;
        }

        public EmailOptionsExModel(EmailOptionsModel primaryModel, bool isBackupEnabled, EmailOptionsModel backupModel)
        {
            PrimaryModel = primaryModel;
            IsBackupEnabled = isBackupEnabled;
            BackupModel = backupModel;
        }

        public string TestEmail => PrimaryModel.TestEmail;

        public override void SerializeIn(BinaryReader br)
        {
            base.SerializeIn(br);
            PrimaryModel = new EmailOptionsModel(br);
            IsBackupEnabled = br.ReadBoolean();
            BackupModel = new EmailOptionsModel(br);
        }

        public override void SerializeOut(BinaryWriter bw)
        {
            base.SerializeOut(bw);
            PrimaryModel.SerializeOut(bw);
            bw.Write(IsBackupEnabled);
            BackupModel.SerializeOut(bw);
        }
    }
}

namespace ServerManagerLibrary
{
    /// <summary>
    /// The key/values of this process, kept in step with the key/values object: by id, and
    /// looked up by key regardless of case.
    /// </summary>
    public static class KeyValueDictionary
    {
        private static readonly System.Collections.Generic.Dictionary<uint, KeyValueModel> models = new System.Collections.Generic.Dictionary<uint, KeyValueModel>();

        /// <summary>Replaces all key/values by these.</summary>
        public static void RepaceRange(System.Collections.Generic.IEnumerable<KeyValueModel> items)
        {
            lock (models)
            {
                models.Clear();
                foreach (var item in items)
                    models[item.Id] = item;
            }
        }

        public static void Set(KeyValueModel model)
        {
            lock (models)
            {
                models[model.Id] = model;
            }
        }

        public static void Remove(uint id)
        {
            lock (models)
            {
                models.Remove(id);
            }
        }

        /// <summary>The value of the key, or null.</summary>
        public static string Get(string key)
        {
            lock (models)
            {
                foreach (var model in models.Values)
                {
                    if (string.Equals(model.Name, key, StringComparison.OrdinalIgnoreCase))
                        return model.Value;
                }
                return null;
            }
        }

        /// <summary>The first key KEY1, KEY2, ... that is not in use.</summary>
        public static string GetNextAvailableKey()
        {
            for (int i = 1; ; i++)
            {
                var key = "KEY" + i;
                if (Get(key) == null)
                    return key;
            }
        }
    }
}
