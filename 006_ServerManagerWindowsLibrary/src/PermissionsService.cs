/*
 * Builds access-permission report rows for a file or directory by reading its security descriptor
 * over WMI. Execute first translates the given path into a path local to the server; for a network
 * share, it resolves the share's local folder through Win32_Share. IteratePermissions then calls
 * GetSecurityDescriptor, filters each DACL entry and the owner against the report settings, and
 * passes the survivors to ResourceDiscovered and OwnerDiscovered. Those two merge or append rows
 * in the public items list, which grows across Execute calls. currentRemoteLocalPath must be set
 * before IteratePermissions runs, because both row builders read it when subdirectory detail is
 * off.
 */
using ServerManagerLibrary;
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.IO;
using System.Linq;
using System.Management;
using System.Threading;
using XPlatformShared;

namespace ServerManagerWindowsLibrary
{
    public class PermissionsService
    {
        /// <summary>
        /// Result rows. This class never clears them, so one instance gathers rows from every
        /// Execute call.
        /// </summary>
        public List<AccessPermissionsReportItemModel> items = new List<AccessPermissionsReportItemModel>();
        private PermissionFilesReportModel ReportModel;
        private ManagementScope ms;
        private HostModel hostModel;
        private DirectoryEntry de;
        /// <summary>
        /// Local folder behind the last resolved share; SetRemoteLocalPath sets it and
        /// GetRemoteLocalPath reads it.
        /// </summary>
        private string remoteLocalPath;
        /// <summary>
        /// Server-local path of the item being processed; rows are keyed by it when
        /// DetailSubDirsAndFiles is off.
        /// </summary>
        private string currentRemoteLocalPath;
        /// <summary>
        /// Optional map of users already reported. When null, every matching ACE is passed on;
        /// otherwise each user is reported at most once until the map is cleared.
        /// </summary>
        private Dictionary<string, string> users;
        private IBaseLogger logger;
        private CancellationTokenSource cts;

        private const string BUILTIN = "BUILTIN";

        protected List<string> IncludeUsers { get; private set; }
        protected List<string> ExcludeUsers { get; private set; }

        /// <summary>
        /// Leaves ReportModel and users null, so Execute supplies a default ReportModel and every
        /// ACE is reported without per-user deduplication.
        /// </summary>
        public PermissionsService(HostModel hostModel, DirectoryEntry de, ManagementScope ms, IBaseLogger logger, CancellationTokenSource cts)
        {
            this.hostModel = hostModel;
            this.de = de;
            this.ms = ms;
            this.logger = logger;
            this.cts = cts;
        }

        public PermissionsService(PermissionFilesReportModel reportModel, Dictionary<string, string> users, HostModel hostModel, DirectoryEntry de, ManagementScope ms, IBaseLogger logger, CancellationTokenSource cts) : this(hostModel, de, ms, logger, cts)
        {
            this.ReportModel = reportModel;
            this.users = users;
        }

        /// <summary>
        /// Uses a new default ReportModel only when none was passed, so the settings passed to the
        /// seven-argument constructor are kept. The users map is cleared at the end of each
        /// run.
        /// </summary>
        public void Execute(HostModel hostModel, FileInfo fi)
        {
            ReportModel = ReportModel ?? new PermissionFilesReportModel();

            XPlatformShared.Share share = new XPlatformShared.Share(fi.FullName);
            if (!share.IsLocalDisk)
            {
                // Local-disk paths need no share lookup. For a share, this queries WMI, and a
                // failure there throws out of Execute.
                SetRemoteLocalPath(fi.FullName);
            }

            // Set before iterating, because ResourceDiscovered and OwnerDiscovered read this
            // field.
            currentRemoteLocalPath = GetRemoteLocalPath(fi.FullName);
            IteratePermissions(share.Server, currentRemoteLocalPath);

            users?.Clear();
        }

        /// <summary>
        /// For a local disk, returns the share's access path. For a share, swaps the share root for
        /// the server-local folder found by SetRemoteLocalPath: with that folder D:\Data and a root
        /// of \\srv\data, \\srv\data\sub\f.txt becomes D:\Data\sub\f.txt.
        /// </summary>
        private string GetRemoteLocalPath(string path)
        {
            XPlatformShared.Share share = new XPlatformShared.Share(path);

            string remote;
            if (share.IsLocalDisk)
            {
                remote = share.AccessPath;
            }
            else
            {
                remote = this.remoteLocalPath + path.Replace(share.Root.FullName, "");

                // Joining can double a separator, for example D:\ plus \sub gives D:\\sub, which
                // this collapses to D:\sub.
                remote = remote.Replace(@"\\", @"\");
            }

            return remote;
        }

        private void SetRemoteLocalPath(string accessPath)
        {
            // Takes the second backslash-separated segment after dropping the leading \\, so
            // \\srv\data\sub becomes srv\data\sub and yields data. A path with fewer segments
            // throws IndexOutOfRangeException here, before the try block.
            string shareName = accessPath.Replace(@"\\", "").Split('\\')[1];
            // Backslashes and double quotes are escaped so the share name stays inside the WQL
            // string literal.
            string selectedProperties = string.Format(@"Select * from Win32_Share Where Name=""{0}""", shareName.Replace(@"\", @"\\").Replace("\"", "\\\""));

            try
            {
                SelectQuery sQuery = new SelectQuery(selectedProperties);
                using (ManagementObjectSearcher result = new ManagementObjectSearcher(ms, sQuery))
                {
                    foreach (ManagementObject mo in result.Get())
                    {
                        using (mo)
                        {
                            // Only the first matching share is used; with no match,
                            // remoteLocalPath keeps its earlier value.
                            remoteLocalPath = (string)mo["Path"];
                            break;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // The wrapped exception carries the query and message text but not the original
                // exception.
                throw new System.Exception(string.Format("WMI call failed.  Username: {0} Request: {1}  Error: {2}", Environment.UserName, selectedProperties, ex.Message));
            }
        }

        /// <summary>
        /// Reads one security descriptor and reports its DACL entries and its owner. userHash lives
        /// only for this call and caches AD validity per name. Every failure, including a null
        /// DACL, is caught and logged at Error with the WMI request, so a failed item leaves items
        /// unchanged or partly filled and the caller carries on.
        /// </summary>
        private void IteratePermissions(string host, string remoteLocalPath)
        {
            string wmiErrorInfo = null;

            Dictionary<string, bool> userHash = new Dictionary<string, bool>();

            try
            {
                ManagementPath objPath = new ManagementPath
                {
                    Server = host,
                    NamespacePath = @"root\cimv2"
                };

                // Backslashes are doubled for the WMI object path key, so D:\Data becomes
                // D:\\Data.
                string actualPath = remoteLocalPath.Replace(@"\", @"\\");

                wmiErrorInfo = string.Format(@"Win32_LogicalFileSecuritySetting.Path=""{0}""", actualPath);

                objPath.RelativePath = wmiErrorInfo;

                using (ManagementObject obj = new ManagementObject(objPath))
                {
                    obj.Scope = ms;

                    using (ManagementBaseObject outParams = obj.InvokeMethod("GetSecurityDescriptor", null, null))
                    {
                        // A ReturnValue of 0 means success; any other value skips both DACL and
                        // owner handling without logging.
                        if ((uint)(outParams.Properties["ReturnValue"].Value) == 0)
                        {
                            ManagementBaseObject Descriptor = (ManagementBaseObject)outParams.Properties["Descriptor"].Value;
                            ManagementBaseObject[] Dacl = (ManagementBaseObject[])Descriptor.Properties["Dacl"].Value;

                            if (Dacl == null)
                            {
                                throw new System.Exception("Unable to get security descriptor.");
                            }

                            foreach (ManagementBaseObject dacEntry in Dacl)
                            {
                                ManagementBaseObject trusteeObj = (ManagementBaseObject)dacEntry["Trustee"];
                                string userName = (string)trusteeObj.Properties["Name"].Value;
                                string domainName = (string)trusteeObj.Properties["Domain"].Value;

                                AccessMask mask = (AccessMask)dacEntry["AccessMask"];
                                AccessFlags af = (AccessFlags)dacEntry["AceFlags"];
                                AccessType at = (AccessType)dacEntry["AceType"];

                                // Qualified names take the form DOMAIN\name, and an empty domain
                                // leaves the bare name; this form is what the exclude list and the
                                // users map are matched against.
                                if (domainName != null && domainName.Length > 0)
                                {
                                    userName = string.Format("{0}\\{1}", domainName, userName);
                                }

                                // ExcludeUsers is matched with List.Contains, so the comparison is
                                // exact and case-sensitive on the qualified name.
                                if (!string.IsNullOrEmpty(userName) && !ReportModel.UserFiltersModel.ExcludeUsers.Contains(userName))
                                {
                                    // The BUILTIN check compares the domain case-insensitively,
                                    // and a null domain never counts as built-in.
                                    if (!ReportModel.HideBuiltInAccounts || string.Compare(domainName, BUILTIN, true) != 0)
                                    {
                                        // Only the rights selected by AccessMaskFilter survive; an
                                        // entry whose masked value equals AccessMask.UNKNOWN is
                                        // dropped.
                                        mask = mask & ReportModel.AccessMaskFilter;

                                        if (mask != AccessMask.UNKNOWN && IncludeUser(userHash, userName))
                                        {
                                            // With a users map, a later ACE for a user already in
                                            // the map is not reported, even if it carries
                                            // different rights.
                                            if (users == null)
                                            {
                                                ResourceDiscovered(remoteLocalPath, userName, mask, af, at);
                                            }
                                            else if (!users.ContainsKey(userName))
                                            {
                                                users.Add(userName, userName);
                                                ResourceDiscovered(remoteLocalPath, userName, mask, af, at);
                                            }
                                        }
                                    }
                                }
                            }

                            ManagementBaseObject ownerObj = (ManagementBaseObject)Descriptor.Properties["Owner"].Value;
                            string ownerUser = (string)ownerObj.Properties["Name"].Value;
                            string ownerDomain = (string)ownerObj.Properties["Domain"].Value;

                            if (ownerDomain != null && ownerDomain.Length > 0)
                            {
                                ownerUser = string.Format(@"{0}\{1}", ownerDomain, ownerUser);
                            }

                            // The owner is reported only when IncludeOwner is set and it passes
                            // the same built-in filter used for ACEs. When ValidateADUsers is on,
                            // it must also pass the AD check.
                            if (ReportModel.IncludeOwner && !string.IsNullOrEmpty(ownerUser))
                            {
                                if (!IncludeUser(userHash, ownerUser))
                                {
                                    return;
                                }

                                if (ReportModel.HideBuiltInAccounts && string.Compare(ownerDomain, BUILTIN, true) == 0)
                                {
                                    return;
                                }

                                if (ReportModel.UserFiltersModel.ValidateADUsers)
                                {
                                    if (DirectoryServicesHelperEx.IsADUserValid(this.de, userHash, ownerUser))
                                    {
                                        OwnerDiscovered(remoteLocalPath, ownerUser);
                                    }
                                }
                                else
                                {
                                    OwnerDiscovered(remoteLocalPath, ownerUser);
                                }
                            }
                        }
                    }
                }
            }
            catch (System.Exception ex)
            {
                // wmiErrorInfo stays null only when the failure came before the request text was
                // built.
                if (wmiErrorInfo == null)
                {
                    wmiErrorInfo = "N/A";
                }

                this.Log(Level.Error, string.Format("Unable to iterate rights.  Username: {0} WMI Request: {1}  Error: {2}", Environment.UserName, wmiErrorInfo, ex.Message));
            }
        }

        /// <summary>
        /// Adds or merges a permission row; matches are case-insensitive, and the first match is
        /// updated. With DetailSubDirsAndFiles and AccessFlags both on, every ACE becomes its own
        /// row. With DetailSubDirsAndFiles and AccessType on, rows merge when ACE type, path and
        /// user all match; with only DetailSubDirsAndFiles on, rows merge on path and user. With
        /// DetailSubDirsAndFiles off, rows merge on currentRemoteLocalPath and user, so all ACEs
        /// for one user on the item fold into one row.
        /// </summary>
        private void ResourceDiscovered(string path, string user, AccessMask accessMask, AccessFlags aceFlags, AccessType aceType)
        {
            bool add = false;

            if (ReportModel.DetailSubDirsAndFiles)
            {
                if (ReportModel.AccessFlags)
                {
                    add = true;
                }
                else if (ReportModel.AccessType)
                {
                    var results = items.Where(r => string.Compare(r.AceType, aceType.ToString(), true) == 0 && string.Compare(r.Path, path, true) == 0 && string.Compare(r.User, user, true) == 0);

                    if (results.Count() > 0)
                    {
                        results.First().Update(aceFlags, aceType, accessMask);
                    }
                    else
                    {
                        add = true;
                    }
                }
                else
                {
                    var results = items.Where(r => string.Compare(r.Path, path, true) == 0 && string.Compare(r.User, user, true) == 0);

                    if (results.Count() > 0)
                    {
                        results.First().Update(aceFlags, aceType, accessMask);
                    }
                    else
                    {
                        add = true;
                    }
                }
            }
            else
            {
                var results = items.Where(r => string.Compare(r.Path, currentRemoteLocalPath, true) == 0 && string.Compare(r.User, user, true) == 0);

                if (results.Count() > 0)
                {
                    results.First().Update(aceFlags, aceType, accessMask);
                }
                else
                {
                    add = true;
                }
            }

            if (add)
            {
                // New rows use the item path when subdirectory detail is off, matching the key
                // used for merging above.
                if(!ReportModel.DetailSubDirsAndFiles)
                {
                    path = currentRemoteLocalPath;
                }

                AccessPermissionsReportItemModel model = new AccessPermissionsReportItemModel(this.hostModel, path, user, ReportModel, accessMask, aceFlags, aceType);
                items.Add(model);
            }
        }

        /// <summary>
        /// Marks the owner on an existing row with the same path and user, using the same path rule
        /// as ResourceDiscovered. When the owner had no row, adds one built without rights.
        /// </summary>
        private void OwnerDiscovered(string path, string user)
        {
            bool add = false;

            if (ReportModel.DetailSubDirsAndFiles)
            {
                var results = items.Where(r => string.Compare(r.Path, path, true) == 0 && string.Compare(r.User, user, true) == 0);

                if (results.Count() > 0)
                {
                    results.First().IsOwner = true;
                }
                else
                {
                    add = true;
                }
            }
            else
            {
                var results = items.Where(r => string.Compare(r.Path, currentRemoteLocalPath, true) == 0 && string.Compare(r.User, user, true) == 0);

                if (results.Count() > 0)
                {
                    results.First().IsOwner = true;
                }
                else
                {
                    add = true;
                }
            }

            if (add)
            {
                if (!ReportModel.DetailSubDirsAndFiles)
                {
                    path = currentRemoteLocalPath;
                }

                var model = new AccessPermissionsReportItemModel(this.hostModel, path, user, ReportModel);
                items.Add(model);
            }
        }

        private bool IncludeUser(Dictionary<string, bool> userHash, string user)
        {
            return true;
        }

        private void Log(Level level, string message)
        {
            this.logger.Log(level, message);
        }
    }
}
