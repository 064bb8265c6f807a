/*
 * Finds temporary-directory paths on a host by reading its registry through WMI's StdRegProv and
 * its environment through Win32_Environment. Results gather in accessTempPaths, which both public
 * methods clear first and AddRegistryValueToList fills. GetSystemTempPath returns one machine-wide
 * TMP or TEMP path. GetTempAccessPaths adds the machine-wide paths, each profile's Cache folder
 * and each user's TMP with %USERPROFILE% replaced by that profile's folder. Paths pass through
 * ToAccessPath with the host name before they are stored.
 */
using ServerManagerLibrary;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;

namespace ServerManagerWindowsLibrary
{
    public class TemporaryFilesService
    {
        private HostModel hostModel;

        /// <summary>
        /// Keys are lower-cased paths, so paths that differ only by case collapse into one entry
        /// and the first one added wins; the results reflect only the most recent call.
        /// </summary>
        private Dictionary<string, TempFileSystemItemModel> accessTempPaths = new Dictionary<string, TempFileSystemItemModel>();

        public TemporaryFilesService(HostModel hostModel)
        {
            this.hostModel = hostModel;
        }

        /// <summary>
        /// Reads TMP, then TEMP, from the machine environment key and returns the stored Name that
        /// sorts first; if both hold the same path only one entry exists, and if neither can be
        /// read it returns null.
        /// </summary>
        public string GetSystemTempPath()
        {
            accessTempPaths.Clear();

            ManagementScope ms = WmiHelper.GetManagementScope(this.hostModel, @"root\default");

            ManagementPath managementPath = new ManagementPath(@"StdRegProv");
            ManagementClass mc = new ManagementClass(ms, managementPath, null);
            {
                // StdRegProv expects the HKEY_LOCAL_MACHINE handle as a uint32.
                AddRegistryValueToList(mc, (uint)RegistryRootKeys.HKEY_LOCAL_MACHINE, @"System\CurrentControlSet\Control\Session Manager\Environment", "TMP", TempDirectoryTypes.System);
                AddRegistryValueToList(mc, (uint)RegistryRootKeys.HKEY_LOCAL_MACHINE, @"System\CurrentControlSet\Control\Session Manager\Environment", "TEMP", TempDirectoryTypes.System);

                var paths = accessTempPaths.Values.OrderBy(i => i.Name);

                if (paths.Count() > 0)
                {
                    return paths.First().Name;
                }
            }

            return null;
        }

        /// <summary>
        /// Works in three stages. It collects each user's TMP value by SID from Win32_Environment
        /// on the given scope, then reads the registry on a separate root\default scope for machine
        /// paths, profile folders and Cache folders. Last it joins the two SID maps, and the
        /// returned array is sorted by Name.
        /// </summary>
        public TempFileSystemItemModel[] GetTempAccessPaths(ManagementScope scope)
        {
            accessTempPaths.Clear();

            var sids = new Dictionary<string, string>();

            SelectQuery selectQuery = new SelectQuery("Win32_Environment");

            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope, selectQuery))
            {
                using (ManagementObjectCollection managementObjectCollection = searcher.Get())
                {
                    foreach (ManagementObject moe in managementObjectCollection)
                    {
                        using (moe)
                        {
                            {

                                // Variable names match regardless of case; users whose name yields
                                // no SID are skipped, and only the first TMP value per SID is
                                // kept.
                                if (string.Compare("TMP", (string)moe.Properties["Name"].Value, true) == 0)
                                {
                                    var userName = (string)moe.Properties["UserName"].Value;

                                    var sid = UserSidHelper.GetUserSid(hostModel.Name, userName);

                                    if (sid != null)
                                    {
                                        // This hex form must match the one built from the
                                        // registry's Sid bytes below, since the two maps are
                                        // joined on it.
                                        var sidStr = sid.ToHexString(false);

                                        if (!sids.ContainsKey(sidStr))
                                        {
                                            var path = (string)moe.Properties["VariableValue"].Value;

                                            sids.Add(sidStr, path);
                                        }
                                    }
                                }
                            }
                        }
                    }

                    var sidsToFolders = new Dictionary<string, string>();

                    ManagementScope ms = WmiHelper.GetManagementScope(this.hostModel, @"root\default");

                    ManagementPath managementPath = new ManagementPath(@"StdRegProv");
                    using (ManagementClass mc = new ManagementClass(ms, managementPath, null))
                    {
                        // Machine-wide paths are added before any user path, so a user TMP equal
                        // to one of them keeps the System type.
                        AddRegistryValueToList(mc, (uint)RegistryRootKeys.HKEY_LOCAL_MACHINE, @"System\CurrentControlSet\Control\Session Manager\Environment", "TMP", TempDirectoryTypes.System);
                        AddRegistryValueToList(mc, (uint)RegistryRootKeys.HKEY_LOCAL_MACHINE, @"System\CurrentControlSet\Control\Session Manager\Environment", "TEMP", TempDirectoryTypes.System);

                        using (ManagementBaseObject inParams = mc.GetMethodParameters("EnumValues"))
                        {
                            inParams["hDefKey"] = (uint)RegistryRootKeys.HKEY_LOCAL_MACHINE;
                            inParams["sSubKeyName"] = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\ProfileList";

                            // Lists the ProfileList subkeys, one per profile; a nonzero return
                            // code skips profile discovery, so no user TMP paths are added.
                            using (ManagementBaseObject outParams = mc.InvokeMethod("EnumKey", inParams, null))
                            {
                                if (Convert.ToUInt32(outParams["ReturnValue"]) == 0)
                                {
                                    var sNames = (string[])outParams["sNames"];

                                    foreach (var sName in sNames)
                                    {
                                        // Reads each profile's Sid and ProfileImagePath to map SID
                                        // to folder; the Cache lookup under HKEY_USERS that
                                        // follows runs even when the Sid read fails.
                                        using (ManagementBaseObject inParams1 = mc.GetMethodParameters("GetBinaryValue"))
                                        {
                                            inParams1["hDefKey"] = (uint)RegistryRootKeys.HKEY_LOCAL_MACHINE;
                                            inParams1["sSubKeyName"] = string.Format(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\ProfileList\{0}", sName);
                                            inParams1["sValueName"] = "Sid";

                                            using (ManagementBaseObject outParams1 = mc.InvokeMethod("GetBinaryValue", inParams1, null))
                                            {
                                                if (Convert.ToUInt32(outParams1["ReturnValue"]) == 0)
                                                {
                                                    // The Sid bytes as hex are the key that links this
                                                    // profile folder to the environment entries
                                                    // collected above.
                                                    var sid = ((byte[])outParams1["uValue"]).ToHexString(false);

                                                    using (ManagementBaseObject inParams2 = mc.GetMethodParameters("GetStringValue"))
                                                    {
                                                        inParams2["hDefKey"] = (uint)RegistryRootKeys.HKEY_LOCAL_MACHINE;
                                                        inParams2["sSubKeyName"] = string.Format(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\ProfileList\{0}", sName);
                                                        inParams2["sValueName"] = "ProfileImagePath";

                                                        using (ManagementBaseObject outParams2 = mc.InvokeMethod("GetStringValue", inParams2, null))
                                                        {
                                                            if (Convert.ToUInt32(outParams2["ReturnValue"]) == 0)
                                                            {
                                                                var path = outParams2["sValue"].ToString();

                                                                // The first folder seen for a SID is kept.
                                                                if (!sidsToFolders.ContainsKey(sid))
                                                                {
                                                                    sidsToFolders.Add(sid, path);
                                                                }
                                                            }
                                                        }
                                                    }
                                                }

                                                // http://msdn.microsoft.com/en-us/library/aa384129.aspx
                                                var tempKey = string.Format(@"{0}\Software\Microsoft\Windows\CurrentVersion\Explorer\Shell Folders", sName);

                                                // HKEY_USERS: the lookup only succeeds for profiles
                                                // whose hive is loaded, otherwise nothing is added.
                                                AddRegistryValueToList(mc, (uint)RegistryRootKeys.HKEY_USERS, tempKey, "Cache", TempDirectoryTypes.Internet);
                                            }
                                        }
                                    }

                                }
                            }
                        }

                        // For each user TMP whose SID has a known profile, the literal text
                        // %USERPROFILE% is replaced, case-sensitively, with that profile's folder
                        // after ToAccessPath. For example, %USERPROFILE%\AppData\Local\Temp
                        // becomes that folder followed by \AppData\Local\Temp. Other variables are
                        // left as they are.
                        foreach (var sid in sids)
                        {
                            if (sidsToFolders.ContainsKey(sid.Key))
                            {
                                var resolvedPath = sidsToFolders[sid.Key].ToAccessPath(hostModel.Name);

                                var path = sid.Value.Replace(@"%USERPROFILE%", resolvedPath);

                                var p = path.ToLower();

                                // Deduplication uses the lower-cased final path, the same kind of
                                // key AddRegistryValueToList writes.
                                if (!accessTempPaths.ContainsKey(p))
                                {
                                    accessTempPaths.Add(p, new TempFileSystemItemModel(TempDirectoryTypes.User, path));
                                }
                            }
                        }

                        return accessTempPaths.Values.OrderBy(i => i.Name).ToArray();
                    }
                }
            }
        }

        /// <summary>
        /// Reads one registry string, converts it with ToAccessPath for the host and stores it
        /// under its lower-cased form with the given type; a missing value adds nothing and an
        /// existing key is not replaced.
        /// </summary>
        private void AddRegistryValueToList(ManagementClass mc, UInt32 hkey, string key, string value, TempDirectoryTypes tempType)
        {
            var path = ExpandRegistryStringValue(mc, hkey, key, value);

            if (path != null)
            {
                var resolvedPath = path.ToAccessPath(hostModel.Name);

                var p = resolvedPath.ToLower();

                if (!accessTempPaths.ContainsKey(p))
                {
                    accessTempPaths.Add(p, new TempFileSystemItemModel(tempType, resolvedPath));
                }
            }
        }

        /// <summary>
        /// Calls StdRegProv.GetStringValue and returns sValue as text when the return code is 0,
        /// otherwise null, which AddRegistryValueToList treats as nothing to add.
        /// </summary>
        private string ExpandRegistryStringValue(ManagementClass mc, UInt32 hkey, string key, string value)
        {

            using (ManagementBaseObject inParams = mc.GetMethodParameters("GetStringValue"))
            {
                inParams["hDefKey"] = hkey;
                inParams["sSubKeyName"] = key;
                inParams["sValueName"] = value;


                using (ManagementBaseObject outParams = mc.InvokeMethod("GetStringValue", inParams, null))
                {
                    if (Convert.ToUInt32(outParams["ReturnValue"]) == 0)
                    {
                        return outParams["sValue"].ToString();
                    }
                    else
                    {
                        return null;
                    }
                }
            }
        }
    }
}
