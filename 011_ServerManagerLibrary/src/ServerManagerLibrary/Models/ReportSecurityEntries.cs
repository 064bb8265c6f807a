using System;
using System.Collections.Generic;
using System.Linq;
using XPlatformShared.Data;

namespace ServerManagerLibrary
{
    /// <summary>Something a security report keeps per event log entry (and counts in Entry.Count).</summary>
    public interface IBaseCBEventLogEntry
    {
        CBEventLogEntry Entry { get; }
    }

    /// <summary>
    /// A Windows security event read by the fields of its schema: the values are the entry's
    /// insertion strings, by their place in the event's template. Two entries are equal when their
    /// Key values are (case-insensitive), so reports can merge repeats.
    /// </summary>
    public abstract class BaseSecurityEntry : IBaseCBEventLogEntry
    {
        protected BaseSecurityEntry(CBEventLogEntry entry)
        {
            Entry = entry;
        }

        public CBEventLogEntry Entry { get; }
        public int EventId => Entry.EventId;
        public DateTime DateTime => Entry.DateTime;
        public string Host => Entry.Host;

        /// <summary>What happened: the first line of the event's message.</summary>
        public string Description => Entry.Message?.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries).FirstOrDefault();

        /// <summary>The insertion string at the index, null when the entry has fewer.</summary>
        protected string Value(int index)
        {
            var values = Entry.InsertionStrings;
            return values != null && index < values.Length ? values[index] : null;
        }

        protected int IntValue(int index) => int.TryParse(Value(index), out var value) ? value : 0;

        /// <summary>The account the event is about.</summary>
        public abstract string AccountName { get; }
        public virtual string Domain => null;
        /// <summary>The domain of the account, as the logon monitor names it.</summary>
        public string AccountDomain => Domain;
        /// <summary>The account that did it (the event's subject), where the event has one.</summary>
        public virtual string SubjectUserName => null;
        public virtual string SubjectDomainName => null;

        /// <summary>The values that make two entries the same.</summary>
        protected virtual IEnumerable<string> Key => new[] { Host, AccountName, Domain };

        public override bool Equals(object obj)
            => obj is BaseSecurityEntry other && other.GetType() == GetType()
               && Key.Zip(other.Key, (a, b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase)).All(x => x);

        public override int GetHashCode()
            => Key.Aggregate(GetType().GetHashCode(), (h, v) => h * 31 + (v == null ? 0 : StringComparer.OrdinalIgnoreCase.GetHashCode(v)));

        public override string ToString() => $"{EventId} {Domain}\\{AccountName}";
    }

    /// <summary>
    /// Events whose template starts TargetUserName, TargetDomainName, TargetSid, SubjectUserSid,
    /// SubjectUserName, SubjectDomainName, SubjectLogonId (account and group management).
    /// </summary>
    public abstract class BaseTargetSubjectSecurityEntry : BaseSecurityEntry
    {
        protected BaseTargetSubjectSecurityEntry(CBEventLogEntry entry) : base(entry) { }
        public override string AccountName => Value(0);
        public override string Domain => Value(1);
        public string TargetSid => Value(2);
        public override string SubjectUserName => Value(4);
        public override string SubjectDomainName => Value(5);
        protected override IEnumerable<string> Key => new[] { Host, AccountName, Domain, SubjectUserName, Entry.TimeGenerated.ToString() };
    }

    /// <summary>Events whose template starts with the subject only (SubjectUserSid, SubjectUserName, SubjectDomainName, SubjectLogonId).</summary>
    public abstract class BaseSubjectSecurityEntry : BaseSecurityEntry
    {
        protected BaseSubjectSecurityEntry(CBEventLogEntry entry) : base(entry) { }
        public override string AccountName => Value(1);
        public override string Domain => Value(2);
        public override string SubjectUserName => Value(1);
        public override string SubjectDomainName => Value(2);
        protected override IEnumerable<string> Key => new[] { Host, AccountName, Domain, Entry.TimeGenerated.ToString() };
    }

    #region Logons

    /// <summary>4624: an account logged on.</summary>
    public class SecurityEntry4624 : BaseSecurityEntry
    {
        public SecurityEntry4624(CBEventLogEntry entry) : base(entry) { }
        public override string SubjectUserName => Value(1);
        public override string AccountName => Value(5);
        public override string Domain => Value(6);
        public string LogonId => Value(7) ?? string.Empty;
        public int LogonType => IntValue(8);
        public string LogonProcess => Value(9);
        public string AuthenticationPackage => Value(10);
        public string Workstation => Value(11);
        public string ProcessName => Value(17);
        public string IpAddress => Value(18);
        protected override IEnumerable<string> Key => new[] { Host, AccountName, Domain, LogonType.ToString(), Workstation, IpAddress };
    }

    /// <summary>4625: an account failed to log on.</summary>
    public class SecurityEntry4625 : BaseSecurityEntry
    {
        public SecurityEntry4625(CBEventLogEntry entry) : base(entry) { }
        public override string SubjectUserName => Value(1);
        public override string AccountName => Value(5);
        public override string Domain => Value(6);
        public string Status => Value(7);
        public string FailureReason => Value(8);
        public string SubStatus => Value(9);
        public int LogonType => IntValue(10);
        public string Workstation => Value(13);
        public string ProcessName => Value(18);
        public string IpAddress => Value(19);
        protected override IEnumerable<string> Key => new[] { Host, AccountName, Domain, SubStatus, LogonType.ToString(), Workstation, IpAddress };
    }

    /// <summary>4634: an account was logged off.</summary>
    public class SecurityEntry4634 : BaseSecurityEntry
    {
        public SecurityEntry4634(CBEventLogEntry entry) : base(entry) { }
        public override string AccountName => Value(1);
        public override string Domain => Value(2);
        public string LogonId => Value(3) ?? string.Empty;
        public int LogonType => IntValue(4);
        protected override IEnumerable<string> Key => new[] { Host, AccountName, Domain, LogonType.ToString() };
    }

    /// <summary>4647: a user started a logoff.</summary>
    public class SecurityEntry4647 : BaseSecurityEntry
    {
        public SecurityEntry4647(CBEventLogEntry entry) : base(entry) { }
        public override string AccountName => Value(1);
        public override string Domain => Value(2);
        public string LogonId => Value(3) ?? string.Empty;
    }

    /// <summary>4768: a Kerberos ticket (TGT) was requested.</summary>
    public class SecurityEntry4768 : BaseSecurityEntry
    {
        public SecurityEntry4768(CBEventLogEntry entry) : base(entry) { }
        public override string AccountName => Value(0);
        public override string Domain => Value(1);
        public string ServiceName => Value(3);
        public string Status => Value(6);
        public string IpAddress => Value(9);
        protected override IEnumerable<string> Key => new[] { Host, AccountName, Domain, Status, IpAddress };
    }

    /// <summary>4771: Kerberos pre-authentication failed.</summary>
    public class SecurityEntry4771 : BaseSecurityEntry
    {
        public SecurityEntry4771(CBEventLogEntry entry) : base(entry) { }
        public override string AccountName => Value(0);
        public string ServiceName => Value(2);
        public string Status => Value(4);
        public string IpAddress => Value(6);
        protected override IEnumerable<string> Key => new[] { Host, AccountName, Status, IpAddress };
    }

    /// <summary>4776: the computer tried to validate an account's credentials (NTLM).</summary>
    public class SecurityEntry4776 : BaseSecurityEntry
    {
        public SecurityEntry4776(CBEventLogEntry entry) : base(entry) { }
        public string PackageName => Value(0);
        public string LogonAccount => Value(1);
        public override string AccountName => LogonAccount;
        public string Workstation => Value(2);
        public string Status => Value(3);
        protected override IEnumerable<string> Key => new[] { Host, LogonAccount, Workstation, Status };
    }

    #endregion

    #region Account management

    /// <summary>4720: a user account was created.</summary>
    public class SecurityEntry4720 : BaseTargetSubjectSecurityEntry
    {
        public SecurityEntry4720(CBEventLogEntry entry) : base(entry) { }
        public string SamAccountName => Value(8);
        public string DisplayName => Value(9);
        public string UserPrincipalName => Value(10);
    }

    /// <summary>4722: enabled.</summary>
    public class SecurityEntry4722 : BaseTargetSubjectSecurityEntry { public SecurityEntry4722(CBEventLogEntry entry) : base(entry) { } }
    /// <summary>4723: an attempt to change the password.</summary>
    public class SecurityEntry4723 : BaseTargetSubjectSecurityEntry { public SecurityEntry4723(CBEventLogEntry entry) : base(entry) { } }
    /// <summary>4724: an attempt to reset the password.</summary>
    public class SecurityEntry4724 : BaseTargetSubjectSecurityEntry { public SecurityEntry4724(CBEventLogEntry entry) : base(entry) { } }
    /// <summary>4725: disabled.</summary>
    public class SecurityEntry4725 : BaseTargetSubjectSecurityEntry { public SecurityEntry4725(CBEventLogEntry entry) : base(entry) { } }
    /// <summary>4726: deleted.</summary>
    public class SecurityEntry4726 : BaseTargetSubjectSecurityEntry { public SecurityEntry4726(CBEventLogEntry entry) : base(entry) { } }
    /// <summary>4738: changed.</summary>
    public class SecurityEntry4738 : BaseTargetSubjectSecurityEntry { public SecurityEntry4738(CBEventLogEntry entry) : base(entry) { } }
    /// <summary>4765: SID history was added.</summary>
    public class SecurityEntry4765 : BaseTargetSubjectSecurityEntry { public SecurityEntry4765(CBEventLogEntry entry) : base(entry) { } }
    /// <summary>4766: adding SID history failed.</summary>
    public class SecurityEntry4766 : BaseTargetSubjectSecurityEntry { public SecurityEntry4766(CBEventLogEntry entry) : base(entry) { } }
    /// <summary>4780: the ACL was set on an administrators' account.</summary>
    public class SecurityEntry4780 : BaseTargetSubjectSecurityEntry { public SecurityEntry4780(CBEventLogEntry entry) : base(entry) { } }

    /// <summary>4740: a user account was locked out (the domain field names the caller computer).</summary>
    public class SecurityEntry4740 : BaseTargetSubjectSecurityEntry
    {
        public SecurityEntry4740(CBEventLogEntry entry) : base(entry) { }
        public string CallerComputerName => Value(1);
    }

    /// <summary>4767: a user account was unlocked.</summary>
    public class SecurityEntry4767 : BaseTargetSubjectSecurityEntry { public SecurityEntry4767(CBEventLogEntry entry) : base(entry) { } }

    /// <summary>4781: an account's name was changed (old name, new name, domain, SID, subject).</summary>
    public class SecurityEntry4781 : BaseSecurityEntry
    {
        public SecurityEntry4781(CBEventLogEntry entry) : base(entry) { }
        public string OldAccountName => Value(0);
        public override string AccountName => Value(1);
        public override string Domain => Value(2);
        public override string SubjectUserName => Value(5);
        public override string SubjectDomainName => Value(6);
        protected override IEnumerable<string> Key => new[] { Host, OldAccountName, AccountName, Domain, Entry.TimeGenerated.ToString() };
    }

    /// <summary>4794: an attempt to set the Directory Services Restore Mode password.</summary>
    public class SecurityEntry4794 : BaseSubjectSecurityEntry
    {
        public SecurityEntry4794(CBEventLogEntry entry) : base(entry) { }
        public string Workstation => Value(4);
        public string Status => Value(5);
    }

    /// <summary>5376: Credential Manager credentials were backed up.</summary>
    public class SecurityEntry5376 : BaseSubjectSecurityEntry { public SecurityEntry5376(CBEventLogEntry entry) : base(entry) { } }
    /// <summary>5377: Credential Manager credentials were restored.</summary>
    public class SecurityEntry5377 : BaseSubjectSecurityEntry { public SecurityEntry5377(CBEventLogEntry entry) : base(entry) { } }

    #endregion

    #region Security groups

    /// <summary>Group created, changed or deleted: the group, its domain and SID, then the subject.</summary>
    public abstract class BaseSecurityGroupEntry : BaseTargetSubjectSecurityEntry
    {
        protected BaseSecurityGroupEntry(CBEventLogEntry entry) : base(entry) { }
        public string GroupName => AccountName;
        public virtual string MemberName => null;
        public virtual string MemberSid => null;
    }

    /// <summary>
    /// A member added to or removed from a group: MemberName, MemberSid, then the group
    /// (TargetUserName, TargetDomainName, TargetSid) and the subject.
    /// </summary>
    public abstract class BaseSecurityGroupMemberEntry : BaseSecurityGroupEntry
    {
        protected BaseSecurityGroupMemberEntry(CBEventLogEntry entry) : base(entry) { }
        public override string MemberName => Value(0);
        public override string MemberSid => Value(1);
        public override string AccountName => Value(2);
        public override string Domain => Value(3);
        public override string SubjectUserName => Value(6);
        public override string SubjectDomainName => Value(7);
        protected override IEnumerable<string> Key => new[] { Host, AccountName, Domain, MemberName, MemberSid, SubjectUserName, Entry.TimeGenerated.ToString() };
    }

    /// <summary>4728: a member was added to a global security group.</summary>
    public abstract class BaseSecurityEntry4728 : BaseSecurityGroupMemberEntry { protected BaseSecurityEntry4728(CBEventLogEntry entry) : base(entry) { } }
    /// <summary>4729: a member was removed from a global security group.</summary>
    public abstract class BaseSecurityEntry4729 : BaseSecurityGroupMemberEntry { protected BaseSecurityEntry4729(CBEventLogEntry entry) : base(entry) { } }
    /// <summary>4732: a member was added to a local security group.</summary>
    public abstract class BaseSecurityEntry4732 : BaseSecurityGroupMemberEntry { protected BaseSecurityEntry4732(CBEventLogEntry entry) : base(entry) { } }
    /// <summary>4733: a member was removed from a local security group.</summary>
    public abstract class BaseSecurityEntry4733 : BaseSecurityGroupMemberEntry { protected BaseSecurityEntry4733(CBEventLogEntry entry) : base(entry) { } }
    /// <summary>4756: a member was added to a universal security group.</summary>
    public abstract class BaseSecurityEntry4756 : BaseSecurityGroupMemberEntry { protected BaseSecurityEntry4756(CBEventLogEntry entry) : base(entry) { } }
    /// <summary>4757: a member was removed from a universal security group.</summary>
    public abstract class BaseSecurityEntry4757 : BaseSecurityGroupMemberEntry { protected BaseSecurityEntry4757(CBEventLogEntry entry) : base(entry) { } }

    /// <summary>4727: a global security group was created.</summary>
    public class SecurityEntry4727 : BaseSecurityGroupEntry { public SecurityEntry4727(CBEventLogEntry entry) : base(entry) { } }
    /// <summary>4730: a global security group was deleted.</summary>
    public class SecurityEntry4730 : BaseSecurityGroupEntry { public SecurityEntry4730(CBEventLogEntry entry) : base(entry) { } }
    /// <summary>4731: a local security group was created.</summary>
    public class SecurityEntry4731 : BaseSecurityGroupEntry { public SecurityEntry4731(CBEventLogEntry entry) : base(entry) { } }
    /// <summary>4734: a local security group was deleted.</summary>
    public class SecurityEntry4734 : BaseSecurityGroupEntry { public SecurityEntry4734(CBEventLogEntry entry) : base(entry) { } }
    /// <summary>4735: a local security group was changed.</summary>
    public class SecurityEntry4735 : BaseSecurityGroupEntry { public SecurityEntry4735(CBEventLogEntry entry) : base(entry) { } }
    /// <summary>4737: a global security group was changed.</summary>
    public class SecurityEntry4737 : BaseSecurityGroupEntry { public SecurityEntry4737(CBEventLogEntry entry) : base(entry) { } }
    /// <summary>4754: a universal security group was created.</summary>
    public class SecurityEntry4754 : BaseSecurityGroupEntry { public SecurityEntry4754(CBEventLogEntry entry) : base(entry) { } }
    /// <summary>4755: a universal security group was changed.</summary>
    public class SecurityEntry4755 : BaseSecurityGroupEntry { public SecurityEntry4755(CBEventLogEntry entry) : base(entry) { } }
    /// <summary>4758: a universal security group was deleted.</summary>
    public class SecurityEntry4758 : BaseSecurityGroupEntry { public SecurityEntry4758(CBEventLogEntry entry) : base(entry) { } }
    /// <summary>4764: a group's type was changed.</summary>
    public class SecurityEntry4764 : BaseSecurityGroupEntry { public SecurityEntry4764(CBEventLogEntry entry) : base(entry) { } }

    #endregion

    #region Object access

    /// <summary>Object access (subject, object server, type and name, then the accesses).</summary>
    public abstract class BaseObjectAccessSecurityEntry : BaseSubjectSecurityEntry
    {
        protected BaseObjectAccessSecurityEntry(CBEventLogEntry entry) : base(entry) { }
        public string ObjectServer => Value(4);
        public string ObjectType => Value(5);
        public string ObjectName => Value(6);
        public abstract string Accesses { get; }
        public abstract string ProcessName { get; }
        protected override IEnumerable<string> Key => new[] { Host, AccountName, Domain, ObjectType, ObjectName, Accesses, ProcessName };
    }

    /// <summary>4656: a handle to an object was requested.</summary>
    public class SecurityEntry4656 : BaseObjectAccessSecurityEntry
    {
        public SecurityEntry4656(CBEventLogEntry entry) : base(entry) { }
        public override string Accesses => Value(9);
        public override string ProcessName => Value(15);
    }

    /// <summary>4663: an attempt was made to access an object.</summary>
    public class SecurityEntry4663 : BaseObjectAccessSecurityEntry
    {
        public SecurityEntry4663(CBEventLogEntry entry) : base(entry) { }
        public override string Accesses => Value(8);
        public override string ProcessName => Value(11);
    }

    #endregion
}
