/*
 * Turns parsed security event log entries into DataTableEx tables for the security reports. Each
 * report has an entry class, or a static view model for single event ids, whose ToDataTable builds
 * the table with SecurityReportTables.Create and fills it with one AddRow call per entry. The
 * value order passed to AddRow must therefore match the column order given to Create. Classes that
 * merge events keep a count that reaches the COUNT column through the event's own Count. The
 * summary entries compare equal by user name, so one entry can stand for each user.
 * AccountLockoutReportItem builds its rows separately for the directory lockout report.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using XPlatformShared.Data;

namespace ServerManagerLibrary
{
    /// <summary>The rows of the security event log reports and the tables made of them.</summary>
    internal static class SecurityReportTables
    {
        /// <summary>
        /// Only failed logon, successful logon and object access models carry a ShowCount flag; any
        /// other model type, including null, falls to the default and hides the COUNT column.
        /// </summary>
        public static bool ShowCount(BaseSecurityEventLogReportModel model)
        {
            switch (model)
            {
                case FailedLogonsReportModel failed: return failed.ShowCount;
                case SuccessLogonsReportModel success: return success.ShowCount;
                case ObjectAccessReportModel objectAccess: return objectAccess.ShowCount;
                default: return false;
            }
        }

        /// <summary>A table with the time, host and event columns, the given ones, and the count when shown.</summary>
        public static DataTableEx Create(string name, bool showCount, params string[] columns)
        {
            // Columns come in a fixed order: TIME, HOST and EVENT_ID, then the given columns in
            // order, then COUNT last, which AddRow mirrors cell by cell.
            var dt = new DataTableEx(name);
            dt.AddColumn("TIME", Resources.TIME, DataTableDataTypes.DateTime, true);
            dt.AddColumn("HOST", Resources.HOST, DataTableDataTypes.String, true);
            dt.AddColumn("EVENT_ID", Resources.EVENT_ID, DataTableDataTypes.Int32, true);
            foreach (var column in columns)
                dt.AddColumn(column, DataTableDataTypes.String, true);
            // Only COUNT gets its last argument from showCount; every other column passes true
            // there.
            dt.AddColumn("COUNT", Resources.COUNT, DataTableDataTypes.Int32, showCount);
            return dt;
        }

        /// <summary>
        /// The values must be one per extra column given to Create, in the same order, or the cells
        /// shift against the columns.
        /// </summary>
        public static void AddRow(DataTableEx dt, CBEventLogEntry entry, params object[] values)
        {
            var cells = new List<object> { entry.DateTime, entry.DisplayHost, entry.EventId };
            cells.AddRange(values);
            // A count of 0 or less is written as 1, so a lone event shows 1; a merged count of 5
            // stays 5.
            cells.Add(Math.Max(1, entry.Count));
            dt.AddRow(cells);
        }

        public static string UserName(string domain, string account)
            => string.IsNullOrEmpty(domain) || domain == "-" ? account : domain + "\\" + account;
    }

    /// <summary>One row of the account management report: what was done to which account, by whom.</summary>
    public class AccountManagementEntry
    {
        public AccountManagementEntry(BaseSecurityEntry entry) { SecurityEntry = entry; }
        public BaseSecurityEntry SecurityEntry { get; }
        public string UserName => SecurityEntry.AccountName;

        public static DataTableEx ToDataTable(AccountManagementReportModel model, List<AccountManagementEntry> entries)
        {
            // The table is named after the account column, has no COUNT column, and lists who made
            // the change from the subject domain and user fields.
            var dt = SecurityReportTables.Create(Resources.ACCOUNT, false, Resources.ACCOUNT, Resources.DOMAIN, Resources.CHANGED_BY, Resources.MESSAGE);
            foreach (var e in entries)
                SecurityReportTables.AddRow(dt, e.SecurityEntry.Entry, e.UserName, e.SecurityEntry.Domain,
                    SecurityReportTables.UserName(e.SecurityEntry.SubjectDomainName, e.SecurityEntry.SubjectUserName), e.SecurityEntry.Entry.Message);
            return dt;
        }
    }

    /// <summary>One new account (4720) and who created it.</summary>
    public class NewAccountEntry
    {
        public NewAccountEntry(SecurityEntry4720 entry) { SecurityEntry = entry; }
        public SecurityEntry4720 SecurityEntry { get; }
        public string NewAccountName => SecurityEntry.AccountName;

        public static DataTableEx ToDataTable(NewAccountsReportModel model, List<NewAccountEntry> entries)
        {
            // Same layout as the account management table without the message column; the subject
            // fields give the creator.
            var dt = SecurityReportTables.Create(Resources.ACCOUNT, false, Resources.ACCOUNT, Resources.DOMAIN, Resources.CHANGED_BY);
            foreach (var e in entries)
                SecurityReportTables.AddRow(dt, e.SecurityEntry.Entry, e.NewAccountName, e.SecurityEntry.Domain,
                    SecurityReportTables.UserName(e.SecurityEntry.SubjectDomainName, e.SecurityEntry.SubjectUserName));
            return dt;
        }
    }

    /// <summary>One object access; with ShowCount, equivalent accesses are merged and counted.</summary>
    public class ObjectAccessEntry
    {
        /// <summary>
        /// Each access starts as a count of one, and AddEntry adds other counts onto it.
        /// </summary>
        public ObjectAccessEntry(BaseObjectAccessSecurityEntry entry) { SecurityEntry = entry; Count = 1; }
        public BaseObjectAccessSecurityEntry SecurityEntry { get; private set; }
        public string UserName => SecurityEntry.AccountName;
        public int Count { get; private set; }

        /// <summary>
        /// Equivalence is whatever the underlying security entry's Equals defines; this class adds
        /// no rule of its own.
        /// </summary>
        public bool IsEquivalent(ObjectAccessEntry other) => SecurityEntry.Equals(other.SecurityEntry);

        /// <summary>Counts the other access and keeps the newer one.</summary>
        public void AddEntry(ObjectAccessEntry other)
        {
            // The other entry's whole count is added, so merging a group of 2 into a group of 3
            // gives 5, not 4.
            Count += other.Count;
            // On equal times the current entry stays; only a strictly newer access replaces the
            // shown details.
            if (other.SecurityEntry.DateTime > SecurityEntry.DateTime)
                SecurityEntry = other.SecurityEntry;
        }

        public static DataTableEx ToDataTable(ObjectAccessReportModel model, List<ObjectAccessEntry> entries)
        {
            var dt = SecurityReportTables.Create(Resources.OBJECT, model.ShowCount, Resources.USER, Resources.OBJECT_TYPE, Resources.OBJECT, Resources.ACCESS, Resources.PROCESS);
            foreach (var e in entries)
            {
                // AddRow reads the count from the log entry, so the merged count is first written
                // onto that entry; this changes the shared CBEventLogEntry object.
                e.SecurityEntry.Entry.Count = e.Count;
                SecurityReportTables.AddRow(dt, e.SecurityEntry.Entry, SecurityReportTables.UserName(e.SecurityEntry.Domain, e.UserName),
                    e.SecurityEntry.ObjectType, e.SecurityEntry.ObjectName, e.SecurityEntry.Accesses, e.SecurityEntry.ProcessName);
            }
            return dt;
        }
    }

    /// <summary>One change of a security group; MemberUserName starts as the member's name (its SID when it has none) and the report may resolve it.</summary>
    public class SecurityGroupManagementEntry
    {
        public SecurityGroupManagementEntry(BaseSecurityGroupEntry entry)
        {
            SecurityEntry = entry;
            // When the member name is empty or "-", the SID stands in, so the member column is
            // never left on a placeholder if a SID exists.
            MemberUserName = string.IsNullOrEmpty(entry.MemberName) || entry.MemberName == "-" ? entry.MemberSid : entry.MemberName;
        }

        public BaseSecurityGroupEntry SecurityEntry { get; }
        /// <summary>
        /// Settable so the report can replace the name or SID with a resolved name before
        /// ToDataTable runs.
        /// </summary>
        public string MemberUserName { get; set; }

        public static DataTableEx ToDataTable(SecurityGroupManagementReportModel model, List<SecurityGroupManagementEntry> entries)
        {
            var dt = SecurityReportTables.Create(Resources.GROUP, false, Resources.GROUP, Resources.DOMAIN, Resources.MEMBER, Resources.CHANGED_BY);
            foreach (var e in entries)
                SecurityReportTables.AddRow(dt, e.SecurityEntry.Entry, e.SecurityEntry.GroupName, e.SecurityEntry.Domain, e.MemberUserName,
                    SecurityReportTables.UserName(e.SecurityEntry.SubjectDomainName, e.SecurityEntry.SubjectUserName));
            return dt;
        }
    }

    /// <summary>A logon session: its logon (4624) and, when found, its logoff (4634 or 4647).</summary>
    public class LogonSessionEntry
    {
        /// <summary>
        /// A session without a logoff has a null Logoff, which makes LogoffDT and Duration null.
        /// </summary>
        public LogonSessionEntry(SecurityEntry4624 logon) : this(logon, null) { }

        public LogonSessionEntry(SecurityEntry4624 logon, CBEventLogEntry logoff)
        {
            Logon = logon;
            Logoff = logoff;
            Count = 1;
        }

        public SecurityEntry4624 Logon { get; }
        public CBEventLogEntry Logoff { get; }
        public string UserName => SecurityReportTables.UserName(Logon.Domain, Logon.AccountName);
        public int LogonType => Logon.LogonType;
        public DateTime LogonDT => Logon.DateTime;
        public DateTime? LogoffDT => Logoff?.DateTime;
        /// <summary>Logon to logoff; null while the session has no logoff.</summary>
        public TimeSpan? Duration => Logoff == null ? (TimeSpan?)null : Logoff.DateTime - Logon.DateTime;
        public int Count { get; set; }

        public static DataTableEx ToDataTable(LogonSessionsReportModel model, List<LogonSessionEntry> entries)
        {
            // This table does not use Create: it has no TIME or EVENT_ID columns, and it keeps its
            // own column order, which the row array below must follow.
            var dt = new DataTableEx(Resources.LOGON_TIME);
            dt.AddColumn("HOST", Resources.HOST, DataTableDataTypes.String, true);
            dt.AddColumn("USER", Resources.USER, DataTableDataTypes.String, true);
            dt.AddColumn("LOGON_TYPE", Resources.LOGON_TYPE, DataTableDataTypes.Int32, true);
            dt.AddColumn("LOGON_TIME", Resources.LOGON_TIME, DataTableDataTypes.DateTime, true);
            dt.AddColumn("LOGOFF_TIME", Resources.LOGOFF_TIME, DataTableDataTypes.DateTime, true);
            dt.AddColumn("DURATION", Resources.DURATION, DataTableDataTypes.TimeSpan, true);
            dt.AddColumn("WORKSTATION", Resources.WORKSTATION, DataTableDataTypes.String, true);
            dt.AddColumn("IP", Resources.IP, DataTableDataTypes.String, true);
            // COUNT is shown only when the model keeps just the latest session, the case where
            // Count can be more than one.
            dt.AddColumn("COUNT", Resources.COUNT, DataTableDataTypes.Int32, model.OnlyShowLatest);
            foreach (var e in entries)
                dt.AddRow(new object[] { e.Logon.Entry.DisplayHost, e.UserName, e.LogonType, e.LogonDT, e.LogoffDT, e.Duration, e.Logon.Workstation, e.Logon.IpAddress, e.Count });
            return dt;
        }
    }

    /// <summary>Failed logons counted per user (4625, 4768, 4771, 4776).</summary>
    public class FailedLogonSummaryEntry : IBaseCBEventLogEntry
    {
        public FailedLogonSummaryEntry(BaseSecurityEntry entry) { SecurityEntry = entry; }
        public BaseSecurityEntry SecurityEntry { get; }
        public CBEventLogEntry Entry => SecurityEntry.Entry;
        public string UserName => SecurityEntry.AccountName;

        /// <summary>
        /// Two entries are equal when their user names match ignoring case, so "Admin" and "admin"
        /// form one entry in a set or dictionary; two null names are also equal.
        /// </summary>
        public override bool Equals(object obj) => obj is FailedLogonSummaryEntry other && string.Equals(other.UserName, UserName, StringComparison.OrdinalIgnoreCase);
        /// <summary>
        /// The hash uses the same case-insensitive comparer as Equals, and a null name hashes to 0,
        /// so equal entries always hash alike.
        /// </summary>
        public override int GetHashCode() => UserName == null ? 0 : StringComparer.OrdinalIgnoreCase.GetHashCode(UserName);
    }

    /// <summary>Successful logons counted per user (4624, 4768).</summary>
    public class SuccessLogonSummaryEntry : IBaseCBEventLogEntry
    {
        public SuccessLogonSummaryEntry(BaseSecurityEntry entry) { SecurityEntry = entry; }
        public BaseSecurityEntry SecurityEntry { get; }
        public CBEventLogEntry Entry => SecurityEntry.Entry;
        public string UserName => SecurityEntry.AccountName;

        /// <summary>
        /// Same case-insensitive user name rule as the failed logon summary.
        /// </summary>
        public override bool Equals(object obj) => obj is SuccessLogonSummaryEntry other && string.Equals(other.UserName, UserName, StringComparison.OrdinalIgnoreCase);
        public override int GetHashCode() => UserName == null ? 0 : StringComparer.OrdinalIgnoreCase.GetHashCode(UserName);
    }

    public static class FailedLogonSummaryEntryViewModel
    {
        public static DataTableEx ToDataTable(FailedLogonsReportModel model, List<FailedLogonSummaryEntry> entries)
        {
            var dt = SecurityReportTables.Create(Resources.USER, model.ShowCount, Resources.USER);
            // Users with the highest count come first, and AddRow writes that count into COUNT; a
            // count of 0 sorts last and shows as 1.
            foreach (var e in entries.OrderByDescending(e => e.Entry.Count))
                SecurityReportTables.AddRow(dt, e.Entry, e.UserName);
            return dt;
        }
    }

    public static class SuccessLogonSummaryEntryViewModel
    {
        public static DataTableEx ToDataTable(SuccessLogonsReportModel model, List<SuccessLogonSummaryEntry> entries)
        {
            var dt = SecurityReportTables.Create(Resources.USER, model.ShowCount, Resources.USER);
            // Sorted by count, highest first, as in the failed logon summary.
            foreach (var e in entries.OrderByDescending(e => e.Entry.Count))
                SecurityReportTables.AddRow(dt, e.Entry, e.UserName);
            return dt;
        }
    }

    public static class SecurityEntry4624ViewModel
    {
        public static DataTableEx ToDataTable(BaseSecurityEventLogReportModel model, List<CBEventLogEntry> entries)
        {
            // The table is named after the event id, and each raw entry is parsed into its event
            // type before its fields are read.
            var dt = SecurityReportTables.Create("4624", SecurityReportTables.ShowCount(model), Resources.USER, Resources.LOGON_TYPE, Resources.WORKSTATION, Resources.IP, Resources.PROCESS);
            foreach (var s in entries.Select(e => new SecurityEntry4624(e)))
                SecurityReportTables.AddRow(dt, s.Entry, SecurityReportTables.UserName(s.Domain, s.AccountName), s.LogonType.ToString(), s.Workstation, s.IpAddress, s.ProcessName);
            return dt;
        }
    }

    public static class SecurityEntry4625ViewModel
    {
        public static DataTableEx ToDataTable(BaseSecurityEventLogReportModel model, List<CBEventLogEntry> entries)
        {
            var dt = SecurityReportTables.Create("4625", SecurityReportTables.ShowCount(model), Resources.USER, Resources.LOGON_TYPE, Resources.REASON, Resources.WORKSTATION, Resources.IP);
            foreach (var s in entries.Select(e => new SecurityEntry4625(e)))
                SecurityReportTables.AddRow(dt, s.Entry, SecurityReportTables.UserName(s.Domain, s.AccountName), s.LogonType.ToString(), s.FailureReason + " " + s.SubStatus, s.Workstation, s.IpAddress);
            return dt;
        }
    }

    public static class SecurityEntry4634ViewModel
    {
        public static DataTableEx ToDataTable(BaseSecurityEventLogReportModel model, List<CBEventLogEntry> entries)
        {
            var dt = SecurityReportTables.Create("4634", SecurityReportTables.ShowCount(model), Resources.USER, Resources.LOGON_TYPE);
            foreach (var s in entries.Select(e => new SecurityEntry4634(e)))
                SecurityReportTables.AddRow(dt, s.Entry, SecurityReportTables.UserName(s.Domain, s.AccountName), s.LogonType.ToString());
            return dt;
        }
    }

    public static class SecurityEntry4647ViewModel
    {
        public static DataTableEx ToDataTable(BaseSecurityEventLogReportModel model, List<CBEventLogEntry> entries)
        {
            var dt = SecurityReportTables.Create("4647", SecurityReportTables.ShowCount(model), Resources.USER);
            foreach (var s in entries.Select(e => new SecurityEntry4647(e)))
                SecurityReportTables.AddRow(dt, s.Entry, SecurityReportTables.UserName(s.Domain, s.AccountName));
            return dt;
        }
    }

    public static class SecurityEntry4768ViewModel
    {
        public static DataTableEx ToDataTable(BaseSecurityEventLogReportModel model, List<CBEventLogEntry> entries)
        {
            var dt = SecurityReportTables.Create("4768", SecurityReportTables.ShowCount(model), Resources.USER, Resources.SERVICE, Resources.STATUS, Resources.IP);
            foreach (var s in entries.Select(e => new SecurityEntry4768(e)))
                SecurityReportTables.AddRow(dt, s.Entry, SecurityReportTables.UserName(s.Domain, s.AccountName), s.ServiceName, s.Status, s.IpAddress);
            return dt;
        }
    }

    public static class SecurityEntry4771ViewModel
    {
        public static DataTableEx ToDataTable(BaseSecurityEventLogReportModel model, List<CBEventLogEntry> entries)
        {
            var dt = SecurityReportTables.Create("4771", SecurityReportTables.ShowCount(model), Resources.USER, Resources.SERVICE, Resources.STATUS, Resources.IP);
            foreach (var s in entries.Select(e => new SecurityEntry4771(e)))
                SecurityReportTables.AddRow(dt, s.Entry, s.AccountName, s.ServiceName, s.Status, s.IpAddress);
            return dt;
        }
    }

    public static class SecurityEntry4776ViewModel
    {
        public static DataTableEx ToDataTable(BaseSecurityEventLogReportModel model, List<CBEventLogEntry> entries)
        {
            var dt = SecurityReportTables.Create("4776", SecurityReportTables.ShowCount(model), Resources.USER, Resources.WORKSTATION, Resources.STATUS);
            foreach (var s in entries.Select(e => new SecurityEntry4776(e)))
                SecurityReportTables.AddRow(dt, s.Entry, s.LogonAccount, s.Workstation, s.Status);
            return dt;
        }
    }

    /// <summary>An account's lockout state from its lockout (4740) and unlock (4767) events; the newest event decides.</summary>
    public class AccountLockoutEntry
    {
        /// <summary>
        /// The first event of an account, lockout or unlock, becomes the latest and so sets the
        /// starting state.
        /// </summary>
        public AccountLockoutEntry(BaseSecurityEntry entry)
        {
            Account = entry.AccountName;
            Latest = entry;
        }

        public string Account { get; }
        public BaseSecurityEntry Latest { get; private set; }
        public CBEventLogEntry Entry => Latest.Entry;
        /// <summary>
        /// The state follows the newest event alone: locked out when it is a lockout event,
        /// otherwise not.
        /// </summary>
        public bool LockedOut => Latest is SecurityEntry4740;

        /// <summary>Takes a later event of the same account.</summary>
        public void Append(BaseSecurityEntry entry)
        {
            // The count lives on the event that is currently latest, so every appended event adds
            // one there, whether it is older or newer.
            Latest.Entry.Count++;
            // On equal times the appended event wins, so an unlock logged in the same second as a
            // lockout unlocks the account.
            if (entry.DateTime >= Latest.DateTime)
            {
                // The running count moves to the new latest event, since only Latest's entry
                // reaches the table. Example: count 2, a newer event arrives: the old entry goes
                // to 3, the new entry takes 3 and becomes Latest.
                entry.Entry.Count = Latest.Entry.Count;
                Latest = entry;
            }
        }

        public static DataTableEx ToDataTable(EventLogAccountLockoutReportModel model, List<AccountLockoutEntry> entries)
        {
            // COUNT stays hidden here; the changed-by column takes the subject fields of whichever
            // event is latest.
            var dt = SecurityReportTables.Create(Resources.LOCKED_OUT, false, Resources.ACCOUNT, Resources.LOCKED_OUT, Resources.CHANGED_BY);
            foreach (var e in entries)
                SecurityReportTables.AddRow(dt, e.Entry, e.Account, e.LockedOut.ToString(), SecurityReportTables.UserName(e.Latest.SubjectDomainName, e.Latest.SubjectUserName));
            return dt;
        }
    }

    /// <summary>
    /// One line of the directory account lockout report: a locked-out user of a domain (with the
    /// lockout time) or of a host, or the error of a domain or host that could not be read.
    /// </summary>
    public class AccountLockoutReportItem
    {
        public AccountLockoutReportItem(string domain, string userName, DateTime lockoutTime)
        {
            // The domain lockout case, the only constructor that sets LockoutTime; HostName stays
            // null.
            Domain = domain;
            UserName = userName;
            LockoutTime = lockoutTime;
        }

        public AccountLockoutReportItem(string hostName, string userName)
        {
            // The host case: Domain and LockoutTime stay null.
            HostName = hostName;
            UserName = userName;
        }

        /// <summary>
        /// The failure case: exception is read at once, so it must not be null; UserName stays
        /// null.
        /// </summary>
        public AccountLockoutReportItem(string domain, string hostName, Exception exception)
        {
            Domain = domain;
            HostName = hostName;
            ErrorMessage = exception.Message;
            ErrorCode = exception.HResult;
        }

        public string Domain { get; }
        public string HostName { get; }
        public string UserName { get; }
        public DateTime? LockoutTime { get; }
        public string ErrorMessage { get; }
        public int ErrorCode { get; }
        /// <summary>
        /// Returns the same text as ErrorMessage, null when there was no error.
        /// </summary>
        public string Message => ErrorMessage;

        /// <summary>The row for the report's columns: id, level, domain, host, user, lockout time, error.</summary>
        public object[] ToRow(DataTableEx dt)
            => new object[] { dt.Rows.Count + 1, ErrorMessage == null ? XPlatformShared.Level.Warning : XPlatformShared.Level.Error, Domain, HostName, UserName, LockoutTime, ErrorMessage };
    }
}
