using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace ServerManagerLibrary
{
    /// <summary>
    /// The rights of an access control entry on a file or folder (Win32 ACCESS_MASK).
    /// </summary>
    [Flags]
    public enum AccessMask : uint
    {
        UNKNOWN = 0,
        None = UNKNOWN,
        FILE_READ_DATA = 0x1,
        FILE_WRITE_DATA = 0x2,
        FILE_APPEND_DATA = 0x4,
        FILE_READ_EA = 0x8,
        FILE_WRITE_EA = 0x10,
        FILE_EXECUTE = 0x20,
        FILE_DELETE_CHILD = 0x40,
        FILE_READ_ATTRIBUTES = 0x80,
        FILE_WRITE_ATTRIBUTES = 0x100,
        DELETE = 0x10000,
        READ_CONTROL = 0x20000,
        WRITE_DAC = 0x40000,
        WRITE_OWNER = 0x80000,
        SYNCHRONIZE = 0x100000,
        FULL_CONTROL = 0x1F01FF,
    }

    /// <summary>
    /// How an access control entry is inherited (Win32 ACE flags).
    /// </summary>
    [Flags]
    public enum AccessFlags : uint
    {
        NONE = 0,
        OBJECT_INHERIT_ACE = 0x1,
        CONTAINER_INHERIT_ACE = 0x2,
        NO_PROPAGATE_INHERIT_ACE = 0x4,
        INHERIT_ONLY_ACE = 0x8,
        INHERITED_ACE = 0x10,
    }

    /// <summary>
    /// Whether an access control entry allows or denies (Win32 ACE type).
    /// </summary>
    public enum AccessType : uint
    {
        Allow = 0,
        Deny = 1,
        Audit = 2,
    }

    /// <summary>
    /// Which users a permissions report lists.
    /// </summary>
    [Serializable]
    public class UserFiltersModel : BaseModel
    {
        /// <summary>
        /// Users left out, as "DOMAIN\name".
        /// </summary>
        public StringListModel ExcludeUsers { get; set; } = new StringListModel();
        /// <summary>
        /// When not empty, only these users are kept.
        /// </summary>
        public StringListModel IncludeUsers { get; set; } = new StringListModel();
        /// <summary>
        /// List owners only when the directory knows them as user accounts.
        /// </summary>
        public bool ValidateADUsers { get; set; }

        public UserFiltersModel() { }
        public UserFiltersModel(BinaryReader br) : base(br) { }

        /// <summary>The same users and validation (monitors compare them to see a change).</summary>
        public override bool Equals(object obj)
        {
            return obj is UserFiltersModel m && m.ExcludeUsers.Items.SequenceEqual(ExcludeUsers.Items)
                && m.IncludeUsers.Items.SequenceEqual(IncludeUsers.Items) && m.ValidateADUsers == ValidateADUsers;
        }

        public override int GetHashCode() => (ExcludeUsers.Items.Count, IncludeUsers.Items.Count, ValidateADUsers).GetHashCode();

        public override void SerializeIn(BinaryReader br)
        {
            base.SerializeIn(br);
            ExcludeUsers = new StringListModel(br.ReadStrings());
            IncludeUsers = new StringListModel(br.ReadStrings());
            ValidateADUsers = br.ReadBoolean();
        }

        public override void SerializeOut(BinaryWriter bw)
        {
            base.SerializeOut(bw);
            bw.Write(ExcludeUsers.Items.ToArray());
            bw.Write(IncludeUsers.Items.ToArray());
            bw.Write(ValidateADUsers);
        }
    }

    /// <summary>
    /// A report of who may do what with files and folders.
    /// </summary>
    [Serializable]
    public class PermissionFilesReportModel : BaseDirectorySystemReportModel<DirectoryItemModel>
    {
        /// <summary>Only the rights in AccessMaskFilter are reported.</summary>
        public bool AccessMaskEnabled { get; set; }
        public UserFiltersModel UserFiltersModel { get; set; } = new UserFiltersModel();
        public bool HideBuiltInAccounts { get; set; }
        /// <summary>
        /// The rights reported; others are masked out.
        /// </summary>
        public AccessMask AccessMaskFilter { get; set; } = AccessMask.FULL_CONTROL;
        public bool IncludeOwner { get; set; } = true;
        /// <summary>
        /// One row per file and subfolder, instead of one per scanned root.
        /// </summary>
        public bool DetailSubDirsAndFiles { get; set; }
        /// <summary>
        /// One row per access control entry (inheritance flags shown).
        /// </summary>
        public bool AccessFlags { get; set; }
        /// <summary>
        /// Separate rows for allow and deny entries.
        /// </summary>
        public bool AccessType { get; set; }
        /// <summary>The files of each folder get rows too, not only the folders.</summary>
        public bool IncludeFiles { get; set; }

        public PermissionFilesReportModel() { }
        public PermissionFilesReportModel(BinaryReader br) : base(br) { }

        public override void SerializeIn(BinaryReader br)
        {
            base.SerializeIn(br);
            UserFiltersModel = new UserFiltersModel(br);
            HideBuiltInAccounts = br.ReadBoolean();
            AccessMaskFilter = (AccessMask)br.ReadUInt32();
            IncludeOwner = br.ReadBoolean();
            DetailSubDirsAndFiles = br.ReadBoolean();
            AccessFlags = br.ReadBoolean();
            AccessType = br.ReadBoolean();
            AccessMaskEnabled = br.ReadBoolean();
            IncludeFiles = br.ReadBoolean();
        }

        public override void SerializeOut(BinaryWriter bw)
        {
            base.SerializeOut(bw);
            UserFiltersModel.SerializeOut(bw);
            bw.Write(HideBuiltInAccounts);
            bw.Write((uint)AccessMaskFilter);
            bw.Write(IncludeOwner);
            bw.Write(DetailSubDirsAndFiles);
            bw.Write(AccessFlags);
            bw.Write(AccessType);
            bw.Write(AccessMaskEnabled);
            bw.Write(IncludeFiles);
        }
    }

    /// <summary>
    /// One row of a permissions report: a user's rights on a path, merged over the entries that
    /// matched, and whether the user owns it.
    /// </summary>
    [Serializable]
    public class AccessPermissionsReportItemModel : BaseModel, IEquatable<AccessPermissionsReportItemModel>
    {
        public string Host { get; set; }
        public string Path { get; set; }
        public string User { get; set; }
        public AccessMask AccessMask { get; set; }
        public AccessFlags AceFlags { get; set; }
        public string AceType { get; set; }
        public bool IsOwner { get; set; }

        public AccessPermissionsReportItemModel() { }
        public AccessPermissionsReportItemModel(BinaryReader br) : base(br) { }

        /// <summary>
        /// A row for an owner without rights of its own.
        /// </summary>
        public AccessPermissionsReportItemModel(HostModel hostModel, string path, string user, PermissionFilesReportModel reportModel)
        {
            Host = hostModel?.Name;
            Path = path;
            User = user;
            IsOwner = true;
        }

        public AccessPermissionsReportItemModel(HostModel hostModel, string path, string user, PermissionFilesReportModel reportModel, AccessMask accessMask, AccessFlags aceFlags, AccessType aceType)
        {
            Host = hostModel?.Name;
            Path = path;
            User = user;
            AccessMask = accessMask;
            AceFlags = aceFlags;
            AceType = aceType.ToString();
        }

        /// <summary>
        /// Merges another entry for the same row: the rights and flags add up.
        /// </summary>
        public void Update(AccessFlags aceFlags, AccessType aceType, AccessMask accessMask)
        {
            AccessMask |= accessMask;
            AceFlags |= aceFlags;
            if (string.IsNullOrEmpty(AceType))
            {
                AceType = aceType.ToString();
            }
        }

        /// <summary>
        /// The row for the table's columns, by key (HOST, PATH, USER, ACCESS_MASK, ACE_FLAGS,
        /// ACE_TYPE, IS_OWNER); an unknown key gives an empty cell.
        /// </summary>
        public object[] ToRow(XPlatformShared.Data.DataTableEx dt)
        {
            return dt.Columns.Select(c =>
            {
                switch (c.Key)
                {
                    case "HOST": return Host;
                    case "PATH": return Path;
                    case "USER": return User;
                    case "ACCESS_MASK": return AccessMask.ToString();
                    case "ACE_FLAGS": return AceFlags.ToString();
                    case "ACE_TYPE": return AceType;
                    case "IS_OWNER": return (object)IsOwner;
                    default: return null;
                }
            }).ToArray();
        }

        public bool Equals(AccessPermissionsReportItemModel other)
        {
            return other != null
                && string.Equals(Path, other.Path, StringComparison.OrdinalIgnoreCase)
                && string.Equals(User, other.User, StringComparison.OrdinalIgnoreCase)
                && AccessMask == other.AccessMask
                && AceFlags == other.AceFlags
                && AceType == other.AceType
                && IsOwner == other.IsOwner;
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as AccessPermissionsReportItemModel);
        }

        public override int GetHashCode()
        {
            return ((Path ?? "").ToLowerInvariant() + "|" + (User ?? "").ToLowerInvariant()).GetHashCode() ^ (int)AccessMask;
        }

        public override void SerializeIn(BinaryReader br)
        {
            base.SerializeIn(br);
            Host = br.ReadString();
            Path = br.ReadString();
            User = br.ReadString();
            AccessMask = (AccessMask)br.ReadUInt32();
            AceFlags = (AccessFlags)br.ReadUInt32();
            AceType = br.ReadString();
            IsOwner = br.ReadBoolean();
        }

        public override void SerializeOut(BinaryWriter bw)
        {
            base.SerializeOut(bw);
            bw.WriteString(Host);
            bw.WriteString(Path);
            bw.WriteString(User);
            bw.Write((uint)AccessMask);
            bw.Write((uint)AceFlags);
            bw.WriteString(AceType);
            bw.Write(IsOwner);
        }
    }
}
