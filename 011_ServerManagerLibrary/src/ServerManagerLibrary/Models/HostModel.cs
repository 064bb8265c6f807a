using System;
using System.IO;
using System.Security;
using XPlatformShared;

namespace ServerManagerLibrary
{
    /// <summary>
    /// A monitored host: its name, whether it is a Unix host, and the account to reach it with
    /// (LogonAs). The password is stored encrypted through CryptographyCommands.
    /// </summary>
    [Serializable]
    public class HostModel : BaseGroupAssignmentModel
    {
        /// <summary>Mail addresses of the host's contacts; not saved.</summary>
        public StringListModel EmailAddresses { get; set; } = new StringListModel();
        public string Description { get; set; }
        /// <summary>Another name the host is known by (shown with its name).</summary>
        public string Alias { get; set; }
        public bool IsUnix { get; set; }
        /// <summary>
        /// Connect with UserName, Pswd and Domain instead of the account the program runs as.
        /// </summary>
        public bool LogonAs { get; set; }
        public string UserName { get; set; }
        public string Pswd { get; set; }
        public string Domain { get; set; }
        /// <summary>How the host's SNMP agent is reached.</summary>
        public SnmpClientModel SnmpClientModel { get; set; } = new SnmpClientModel();
        public SftpClientModel SftpClientModel { get; set; } = new SftpClientModel();
        public FtpClientModel FtpClientModel { get; set; } = new FtpClientModel();
        /// <summary>Whether the host is monitored, and when it is switched back on.</summary>
        public ExecutionEnabledModel ExecutionEnabledModel { get; set; } = new ExecutionEnabledModel();
        /// <summary>The times nothing runs on the host.</summary>
        public DayTimeXModel DayTimeXModel { get; set; } = new DayTimeXModel();
        /// <summary>The host is a Docker host: its processes are read through Docker, not WMI.</summary>
        public bool IsDocker { get; set; }
        /// <summary>Templates of its groups that are not run on this host.</summary>
        public FkIdsModel TemplateExculsions { get; set; } = new FkIdsModel();
        /// <summary>An auto-configuration created the host and keeps it up to date.</summary>
        public bool IsManagedByAutoConfig { get; set; }
        /// <summary>The auto-configuration that manages the host (0: any).</summary>
        public uint AutoConfigId { get; set; }

        public bool Enabled
        {
            get => ExecutionEnabledModel.Enabled;
            set => ExecutionEnabledModel.Enabled = value;
        }

        /// <summary>Marked dirty also when its SNMP settings changed.</summary>
        public new bool IsDirty
        {
            get => base.IsDirty || SnmpClientModel.IsDirty;
            set { base.IsDirty = value; SnmpClientModel.IsDirty = value; }
        }

        public HostModel() { }

        /// <summary>A copy, made by writing the model out and reading it back.</summary>
        public HostModel(HostModel model)
        {
            Copy(model);
            IsDirty = false;
        }

        public HostModel(string name)
        {
            Name = name;
        }

        public HostModel(BinaryReader br) : base(br) { }

        /// <summary>
        /// The path separator on the host.
        /// </summary>
        public string Separator => IsUnix ? "/" : "\\";

        /// <summary>
        /// The host's key in the log repository indexes, which keep host names upper-cased.
        /// </summary>
        public string DictionaryKey => Name?.ToUpper();

        public SecureString SecurePswd
        {
            get
            {
                var ss = new SecureString();
                foreach (var c in Pswd ?? string.Empty)
                {
                    ss.AppendChar(c);
                }
                ss.MakeReadOnly();
                return ss;
            }
        }

        /// <summary>
        /// A path as the host names it, turned into the path this machine reaches it by: a local
        /// drive path of a remote Windows host becomes its administrative share
        /// ("D:\logs" on "srv" gives "\\srv\D$\logs"); the host-name marker is replaced by the
        /// host's name. Paths of this machine and of Unix hosts stay as they are.
        /// </summary>
        public string GetUncPathFromGenericPath(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                return path;
            }
            if (path.StartsWith(Share.HOSTNAME))
            {
                return "\\\\" + Name + path.Substring(Share.HOSTNAME.Length);
            }
            if (IsUnix)
            {
                return path;
            }
            return path.ToAccessPath(Name);
        }

        public override void SerializeIn(BinaryReader br)
        {
            base.SerializeIn(br);
            Description = br.ReadString();
            IsUnix = br.ReadBoolean();
            LogonAs = br.ReadBoolean();
            UserName = br.ReadString();
            Pswd = CryptographyCommands.Decrypt(br.ReadString());
            Domain = br.ReadString();
            SnmpClientModel = new SnmpClientModel(br);
            SftpClientModel = new SftpClientModel(br);
            FtpClientModel = new FtpClientModel(br);
            ExecutionEnabledModel = new ExecutionEnabledModel(br);
            DayTimeXModel = new DayTimeXModel(br);
            IsDocker = br.ReadBoolean();
            TemplateExculsions = new FkIdsModel(br);
            IsManagedByAutoConfig = br.ReadBoolean();
            AutoConfigId = br.ReadUInt32();
            Alias = br.ReadString();
        }

        public override void SerializeOut(BinaryWriter bw)
        {
            base.SerializeOut(bw);
            bw.WriteString(Description);
            bw.Write(IsUnix);
            bw.Write(LogonAs);
            bw.WriteString(UserName);
            bw.WriteString(CryptographyCommands.Encrypt(Pswd));
            bw.WriteString(Domain);
            SnmpClientModel.SerializeOut(bw);
            SftpClientModel.SerializeOut(bw);
            FtpClientModel.SerializeOut(bw);
            ExecutionEnabledModel.SerializeOut(bw);
            DayTimeXModel.SerializeOut(bw);
            bw.Write(IsDocker);
            TemplateExculsions.SerializeOut(bw);
            bw.Write(IsManagedByAutoConfig);
            bw.Write(AutoConfigId);
            bw.WriteString(Alias);
        }
    }
}
