/*
 * Builds a permission report for folders and files by asking a server over WMI for each path's
 * security descriptor. It filters each access entry and the owner by user, account type and access
 * mask, and collects what passes as report rows. A path reached through a network share is first
 * mapped to the folder on the server that the share points to, because the WMI security lookup is
 * keyed by that server-local path. Execute handles a single path, while the ProcessFiles override
 * walks directories recursively and hands each folder and file to IteratePermissions. Rows build
 * up in items until FinalizeProcess turns them into a sorted table and resets the shared WMI scope
 * and path state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Management;
using System.Threading.Tasks;
using System.Linq;


using ServerManagerLibrary;
using XPlatformShared;
using ServerManagerWindowsLibrary;

using XPlatformShared.Data;


namespace ServerManagerService {
    public class PermissionFilesReport : BaseDirectoryReport<PermissionFilesReportModel, DirectoryItemModel> {
        const string BUILTIN = "BUILTIN";

        /// <summary>
        /// WMI connection scope shared by the share lookup and every security descriptor query.
        /// FinalizeProcess sets it back to null, so the next ProcessFiles call opens a new one.
        /// </summary>
        ManagementScope scope;

        protected List<string> IncludeUsers { get; private set; }
        protected List<string> ExcludeUsers { get; private set; }

        HostModel hostModel;

        /// <summary>
        /// Server-local folder behind the current share, as read from Win32_Share.
        /// GetRemoteLocalPath joins it with the part of a path that lies below the share root.
        /// </summary>
        string remoteLocalPath;
        /// <summary>
        /// Server-local path of the report root. When subdirectory detail is off, every row is
        /// grouped under this path.
        /// </summary>
        string currentRemoteLocalPath;

        /// <summary>
        /// Recursion level in ProcessFiles. Level 1 is the outermost directory and is the only
        /// level that sets currentRemoteLocalPath.
        /// </summary>
        int depth;

        /// <summary>
        /// When not null, holds the users already reported, so each user yields at most one row
        /// until the map is cleared at the end of Execute or in FinalizeProcess.
        /// </summary>
        Dictionary<string, string> users;

        public List<AccessPermissionsReportItemModel> items = new List<AccessPermissionsReportItemModel>();

        public PermissionFilesReport(ReportModel reportModel, DateTime startDateTime, ISenderLogger logger) : base(reportModel, startDateTime, logger) {
            ad = new TableReportActionData(reportModel);
            // The filter lists are lowercased because IncludeUser lowercases the name it checks,
            // so an entry with capitals would otherwise never match.
            IncludeUsers = ReportModel.UserFiltersModel.IncludeUsers.Items.ConvertAll(i => i.ToLower());
            ExcludeUsers = ReportModel.UserFiltersModel.ExcludeUsers.Items.ConvertAll(i => i.ToLower());

            // The once-per-user map exists only when access flags, mask and type are all off. If
            // any of them is on, users stays null and every matching entry reaches
            // ResourceDiscovered.
            if (!ReportModel.AccessFlags && !ReportModel.AccessMaskEnabled && !ReportModel.AccessType) {
                users = new Dictionary<string, string>();
            }
        }

        public void Execute(FileInfo fi) {
            Share share = new Share(fi.FullName);
            hostModel = HostsObject.Instance.Get(share.Server, true);

            // All WMI calls run inside the impersonation block so they use the host's credentials.
            // The block ends before the user map is cleared.
            using (new Impersonation(hostModel, logger)) {
                scope = WmiHelper.GetManagementScope(hostModel);

                // Only a share path needs the Win32_Share lookup, because a local-disk path is
                // already server-local.
                if (!share.IsLocalDisk) {
                    SetRemoteLocalPath(fi.FullName);
                }

                currentRemoteLocalPath = GetRemoteLocalPath(fi.FullName);

                IteratePermissions(share.Server, currentRemoteLocalPath);
            }

            if (users != null)
                users.Clear();
        }

        protected override async Task ProcessFiles(HostModel hostModel, string directory) {
            if (Sender != null)
                Log(Level.Trace, Resources.STATUS_PROCESSING_FILE, Resources.DIRECTORY, directory);

            // Incremented on entry and decremented after files are done, so depth is 1 only for
            // the directory the walk started from.
            depth += 1;

            this.hostModel = hostModel;

            // Reuses the scope from an earlier call in the same run, so a run connects once.
            if (scope == null)
                scope = WmiHelper.GetManagementScope(hostModel);

            // Runs for every directory, so the GetRemoteLocalPath call below maps against the
            // share of the path being processed.
            SetRemoteLocalPath(directory);

            if (depth == 1)
                currentRemoteLocalPath = GetRemoteLocalPath(directory);

            IteratePermissions(hostModel.Name, currentRemoteLocalPath);

            // Subdirectories are awaited one at a time and handled before this directory's files.
            // Excluded names are compared with the bare child name, not with its full path.
            if (ItemModel.Recurse) {
                foreach (var fileSystemItem in fsService.GetDirectoryList(directory)) {
                    if (fileSystemItem.Name == "." || fileSystemItem.Name == "..")
                        continue;

                    ThrowIfCancellationRequested();
                    var path = directory + hostModel.Separator + fileSystemItem.Name;
                    if (ItemModel.ExcludeSubDirectories.Contains(fileSystemItem.Name)) {
                        Log(Level.Trace, Resources.TEMPLATE_DIRECTORY_MONITOR_EXCLUDING_SUB_DIRECTORY.AppendKvp(Resources.DIRECTORY, path));
                        continue;
                    }

                    await ProcessFiles(hostModel, path);
                }
            }

            if (ReportModel.IncludeFiles) {
                foreach (var fileSystemItem in fsService.GetFileList(directory)) {
                    ThrowIfCancellationRequested();
                    if (IsTargetFile(fileSystemItem.Name)) {
                        await Process(hostModel, fileSystemItem, directory);
                    }
                }
            }

            depth -= 1;
        }

        /// <summary>
        /// Reads the file's own security descriptor synchronously, then returns an already
        /// completed task.
        /// </summary>
        protected override async Task Process(HostModel hostModel, FileSystemItemModel fi, string directory) {
            string path = directory + hostModel.Separator + fi.Name;

            IteratePermissions(hostModel.Name, GetRemoteLocalPath(path));

            await Task.CompletedTask;
        }

        /// <summary>
        /// Copies every collected row into a new table, sorts it and attaches it to the report
        /// content. The finally block empties items, the user map and the path state even if
        /// building the table throws, so the next directory starts clean.
        /// </summary>
        protected override void FinalizeProcess(HostModel hostModel, string directory) {
            try {
                DataTableEx dt = CreateDataTable(directory);

                foreach (AccessPermissionsReportItemModel item in items) {
                    dt.AddRow(item.ToRow(dt));
                }

                dt.Sort();
                ad.ContentModel.DataTables.Add(dt);
            } finally {
                items.Clear();

                if (users != null)
                    users.Clear();

                scope = null;
                this.hostModel = null;
                remoteLocalPath = null;
                currentRemoteLocalPath = null;
            }
        }

        /// <summary>
        /// For a share path, the share-root prefix is removed and the rest is appended to
        /// remoteLocalPath. Collapsing doubled backslashes covers both parts supplying a separator:
        /// D:\Data\ plus \a gives D:\Data\\a, which becomes D:\Data\a.
        /// </summary>
        string GetRemoteLocalPath(string path) {
            Share share = new Share(path);

            if (share.IsLocalDisk)
                return share.AccessPath;

            string remoteLocalPath = this.remoteLocalPath + path.Replace(share.Root.FullName, "");
            remoteLocalPath = remoteLocalPath.Replace("\\\\", "\\");

            return remoteLocalPath;
        }

        /// <summary>
        /// Takes the second backslash-separated segment as the share name. For \\srv\data\x,
        /// removing the leading double backslash leaves srv\data\x, so the name is data. The Path
        /// of the first matching Win32_Share is stored in remoteLocalPath.
        /// </summary>
        void SetRemoteLocalPath(string accessPath) {
            new Share(accessPath);

            var pathParts = accessPath.Replace("\\\\", "").Split('\\');
            string name = pathParts[1];

            string request = string.Format("Select * from Win32_Share Where Name=\"{0}\"", name);
            try {
                SelectQuery q = new SelectQuery(request);
                using (ManagementObjectSearcher s = new ManagementObjectSearcher(scope, q)) {
                    foreach (ManagementObject managementObject in s.Get()) {
                        using (ManagementObject mo = managementObject) {
                            remoteLocalPath = (string)mo["Path"];
                            break;
                        }
                    }
                }
            } catch (Exception ex) {
                // Rethrows with the current user name and the query text. Unlike
                // IteratePermissions, which only logs, a failed share lookup stops the caller.
                throw new Exception(string.Format("WMI call failed.  Username: {0} Request: {1}  Error: {2}", Environment.UserName, request, ex.Message));
            }
        }

        /// <summary>
        /// Calls GetSecurityDescriptor on Win32_LogicalFileSecuritySetting for one server-local
        /// path and passes each entry that survives the filters to ResourceDiscovered. The owner
        /// goes to OwnerDiscovered last. userHash lives for this one call and is handed to every AD
        /// validity check made here.
        /// </summary>
        void IteratePermissions(string host, string remoteLocalPath) {
            string request = null;
            Dictionary<string, bool> userHash = new Dictionary<string, bool>();

            try {
                ManagementPath mp = new ManagementPath { Server = host, NamespacePath = "root\\cimv2" };
                // Backslashes are doubled inside the object path key, so D:\Data is written as
                // D:\\Data.
                string path = remoteLocalPath.Replace("\\", "\\\\");

                request = string.Format("Win32_LogicalFileSecuritySetting.Path=\"{0}\"", path);
                mp.RelativePath = request;

                using (ManagementObject mo = new ManagementObject(mp)) {
                    mo.Scope = scope;

                    using (ManagementBaseObject baseObj = mo.InvokeMethod("GetSecurityDescriptor", null, null)) {
                        uint returnValue = (uint)baseObj.Properties["ReturnValue"].Value;

                        // A nonzero ReturnValue skips the path silently, without any log entry.
                        if (returnValue == 0) {
                            ManagementBaseObject sd = (ManagementBaseObject)baseObj.Properties["Descriptor"].Value;
                            ManagementBaseObject[] dacl = (ManagementBaseObject[])sd.Properties["Dacl"].Value;

                            if (dacl == null)
                                throw new Exception("Unable to get security descriptor.");

                            foreach (ManagementBaseObject ace in dacl) {
                                ManagementBaseObject trustee = (ManagementBaseObject)ace["Trustee"];
                                string user = (string)trustee.Properties["Name"].Value;
                                string domain = (string)trustee.Properties["Domain"].Value;
                                AccessMask accessMask = (AccessMask)ace["AccessMask"];
                                AccessFlags aceFlags = (AccessFlags)ace["AceFlags"];
                                AccessType aceType = (AccessType)ace["AceType"];

                                if (domain != null && domain.Length > 0)
                                    user = string.Format("{0}\\{1}", domain, user);

                                // This check uses the model's own exclude list on the unlowered
                                // name. IncludeUser later checks the lowercased copy.
                                if (string.IsNullOrEmpty(user) || ReportModel.UserFiltersModel.ExcludeUsers.Contains(user))
                                    continue;


                                if (ReportModel.HideBuiltInAccounts && string.Compare(domain, BUILTIN, true) == 0)
                                    continue;

                                // Keeps only the bits the filter allows. For example, an entry
                                // granting read and write under a read-only filter keeps just
                                // read. An entry with no overlapping bits is dropped.
                                accessMask = accessMask & ReportModel.AccessMaskFilter;

                                if (accessMask == AccessMask.None)
                                    continue;

                                if (!IncludeUser(userHash, user))
                                    continue;

                                if (users == null) {
                                    ResourceDiscovered(remoteLocalPath, user, accessMask, aceFlags, aceType);
                                    continue;
                                }

                                // With the dedupe map active, only the first qualifying entry for
                                // a user is reported, and later entries for that user are ignored
                                // for the rest of the run.
                                if (users.ContainsKey(user))
                                    continue;

                                users.Add(user, user);
                                ResourceDiscovered(remoteLocalPath, user, accessMask, aceFlags, aceType);
                            }

                            ManagementBaseObject owner = (ManagementBaseObject)sd.Properties["Owner"].Value;
                            string name = (string)owner.Properties["Name"].Value;
                            string ownerDomain = (string)owner.Properties["Domain"].Value;

                            if (ownerDomain != null && ownerDomain.Length > 0)
                                name = string.Format("{0}\\{1}", ownerDomain, name);

                            // The owner passes through the same include and built-in filters as
                            // access entries. A rejection returns from the method, which skips
                            // only the owner because nothing follows it.
                            if (ReportModel.IncludeOwner && !string.IsNullOrEmpty(name)) {
                                if (!IncludeUser(userHash, name))
                                    return;

                                if (ReportModel.HideBuiltInAccounts && string.Compare(ownerDomain, BUILTIN, true) == 0)
                                    return;

                                if (ReportModel.UserFiltersModel.ValidateADUsers) {
                                    if (DirectoryServicesHelper.IsADUserValid(userHash, name))
                                        OwnerDiscovered(remoteLocalPath, name);
                                } else {
                                    OwnerDiscovered(remoteLocalPath, name);
                                }
                            }
                        }
                    }
                }
            } catch (Exception ex) {
                if (request == null)
                    request = "N/A";

                Log(Level.Error, string.Format("Unable to iterate rights.  Username: {0} WMI Request: {1}  Error: {2}", Environment.UserName, request, ex.Message));
            }
        }

        /// <summary>
        /// Merges an access entry into items according to the detail options, comparing paths,
        /// users and types case-insensitively. With flag detail every entry becomes its own row.
        /// With type detail, rows with the same type, path and user are merged through Update.
        /// Otherwise path and user alone decide the merge.
        /// </summary>
        void ResourceDiscovered(string path, string user, AccessMask accessMask, AccessFlags aceFlags, AccessType aceType) {
            bool addNewItem = false;

            if (ReportModel.DetailSubDirsAndFiles) {
                if (ReportModel.AccessFlags) {
                    addNewItem = true;
                } else if (ReportModel.AccessType) {
                    IEnumerable<AccessPermissionsReportItemModel> accessItems = items.Where(r => string.Compare(r.AceType, aceType.ToString(), true) == 0 && string.Compare(r.Path, path, true) == 0 && string.Compare(r.User, user, true) == 0);

                    if (accessItems.Count() > 0)
                        accessItems.First().Update(aceFlags, aceType, accessMask);
                    else
                        addNewItem = true;
                } else {
                    IEnumerable<AccessPermissionsReportItemModel> accessItems = items.Where(r => string.Compare(r.Path, path, true) == 0 && string.Compare(r.User, user, true) == 0);

                    if (accessItems.Count() > 0)
                        accessItems.First().Update(aceFlags, aceType, accessMask);
                    else
                        addNewItem = true;
                }
            } else {
                // Without subdirectory detail, matches are looked up under the report root rather
                // than the entry's own path, so every folder below the root folds into one row per
                // user.
                IEnumerable<AccessPermissionsReportItemModel> accessItems = items.Where(r => string.Compare(r.Path, currentRemoteLocalPath, true) == 0 && string.Compare(r.User, user, true) == 0);

                if (accessItems.Count() > 0)
                    accessItems.First().Update(aceFlags, aceType, accessMask);
                else
                    addNewItem = true;
            }

            if (addNewItem) {
                // A new row takes the root path in roll-up mode, which keeps later lookups on that
                // same key matching it.
                if (!ReportModel.DetailSubDirsAndFiles)
                    path = currentRemoteLocalPath;

                AccessPermissionsReportItemModel item = new AccessPermissionsReportItemModel(hostModel, path, user, ReportModel, accessMask, aceFlags, aceType);
                items.Add(item);
            }
        }

        /// <summary>
        /// Marks the matching row as owned, or adds an owner-only row when the user has no row yet.
        /// It uses the same path or root keying as ResourceDiscovered.
        /// </summary>
        void OwnerDiscovered(string path, string user) {
            bool addNewItem = false;

            if (ReportModel.DetailSubDirsAndFiles) {
                IEnumerable<AccessPermissionsReportItemModel> accessItems = items.Where(r => string.Compare(r.Path, path, true) == 0 && string.Compare(r.User, user, true) == 0);

                if (accessItems.Count() > 0)
                    accessItems.First().IsOwner = true;
                else
                    addNewItem = true;
            } else {
                IEnumerable<AccessPermissionsReportItemModel> accessItems = items.Where(r => string.Compare(r.Path, currentRemoteLocalPath, true) == 0 && string.Compare(r.User, user, true) == 0);

                if (accessItems.Count() > 0)
                    accessItems.First().IsOwner = true;
                else
                    addNewItem = true;
            }

            if (addNewItem) {
                if (!ReportModel.DetailSubDirsAndFiles)
                    path = currentRemoteLocalPath;

                items.Add(new AccessPermissionsReportItemModel(hostModel, path, user, ReportModel));
            }
        }

        /// <summary>
        /// Checks the lowercased name against AD validity first, if that is enabled. A non-empty
        /// include list admits only its members, minus any also on the exclude list: with dom\a on
        /// both lists the result is false. With no include list, only names on the exclude list are
        /// rejected.
        /// </summary>
        bool IncludeUser(Dictionary<string, bool> userHash, string user) {
            user = user.ToLower();

            if (ReportModel.UserFiltersModel.ValidateADUsers && !DirectoryServicesHelper.IsADUserValid(userHash, user))
                return false;

            if (IncludeUsers != null && IncludeUsers.Count > 0) {
                bool include = IncludeUsers.Contains(user);

                if (include && ExcludeUsers != null && ExcludeUsers.Count > 0)
                    include = !ExcludeUsers.Contains(user);

                return include;
            }

            if (ExcludeUsers != null && ExcludeUsers.Count > 0)
                if (ExcludeUsers.Contains(user))
                    return false;

            return true;
        }
    }
}
