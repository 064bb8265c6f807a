/*
 * Finds which drive letter a Windows share sits on and reads that volume's cluster (block) size
 * over WMI. GetBlockSize looks up the host among the known hosts, or builds a HostModel from the
 * server name, and opens a management scope. It then calls GetLogicalDisk to map the share to a
 * drive and queries Win32_Volume for that drive. Any failure along this path falls back to 4096.
 * Values placed into WQL queries go through EscapeWql first.
 */
using System;
using System.Collections.Generic;
using System.Management;
using ServerManagerLibrary;
using XPlatformShared;
using XPlatformWindowsShared.Wmi;
using ServerManagerWindowsLibrary;
using static ServerManagerWindowsLibrary.WmiHelper;
using XPlatformWindowsShared;

namespace ServerManagerService
{
    public static class ShareExtensions
    {
        /// <summary>
        /// Returned whenever the share's drive or its block size cannot be found.
        /// </summary>
        private const ulong DEFAULT_BLOCK_SIZE = 4096;

        public static ulong GetBlockSize(this Share share)
        {
            HostModel? hostModel = HostsObject.Instance.dat.GetItem(share.Server);
            if (hostModel == null)
            {
                // A server missing from the known hosts still gets a HostModel built from its name
                // alone, so the WMI connection can be attempted.
                hostModel = new HostModel(share.Server);
            }
            ManagementScope ms = WmiHelper.GetManagementScope(hostModel);
            try
            {
                // Retry is false here, so a failed share lookup goes straight to the default
                // without reconnecting.
                string logicalDrive = share.GetLogicalDisk(hostModel, ref ms, false);
                return GetBlockSize(ms, logicalDrive);
            }
            catch (Exception)
            {
                return DEFAULT_BLOCK_SIZE;
            }
        }

        private static ulong GetBlockSize(ManagementScope scope, string logicalDrive)
        {
            string query = "Select * from Win32_Volume where DriveLetter='" + EscapeWql(logicalDrive) + "'";
            try
            {
                using (var moc = scope.GetEnumerator(query))
                {
                    if (moc.MoveNext())
                    {
                        using (ManagementBaseObject mo = moc.Current)
                        {
                            // Only the first volume matching the drive letter is read.
                            return (ulong)mo["BlockSize"];
                        }
                    }
                }
                // Thrown inside the try block, so the catch below wraps it together with the drive
                // and the error text.
                throw new Exception(Resources.SHARE_DRIVE_LETTER_NOT_FOUND);
            }
            catch (Exception ex)
            {
                var message = Resources.SHARE_BLOCK_SIZE_ERROR;
                var args = new Dictionary<string, object>();
                args.Add(Resources.DISK, logicalDrive);
                args.Add(Resources.ERROR, ex.Message);
                throw ExceptionExtensions.Create(message, args, ex);
            }
        }

        public static string GetLogicalDisk(this Share share, HostModel hostModel, ref ManagementScope ms, bool retry)
        {
            // Local disk shares need no WMI call: an administrative share such as "C$" becomes
            // "C:", and any other name is returned unchanged.
            if (share.IsLocalDisk)
            {
                if (share.IsDiskShare && share.NetName.EndsWith("$"))
                {
                    return share.NetName.Replace("$", ":");
                }
                return share.NetName;
            }
            string query = "Select * from Win32_Share where name='" + EscapeWql(share.NetName) + "'";

            try
            {
                try
                {
                    return GetLogicalDiskImpl(ms, query);
                }
                catch (Exception ex)
                {
                    if (retry)
                    {
                        // Reconnects only once. The new scope is handed back to the caller through
                        // the ref parameter.
                        ms = WmiHelper.Reconnect(hostModel, ex);
                        return GetLogicalDiskImpl(ms, query);
                    }
                    // Passes the first failure to the outer catch, which attaches the share name
                    // and the error text.
                    throw ex;
                }
            }
            catch (Exception ex)
            {
                var message = Resources.SHARE_LOGICAL_DISK_ERROR;
                var args = new Dictionary<string, object>();
                args.Add(Resources.SHARE, share.NetName);
                args.Add(Resources.ERROR, ex.Message);
                throw ExceptionExtensions.Create(message, args, ex);
            }

        }

        private static string EscapeWql(string value)
        {
            // Doubles backslashes and escapes single quotes, so "O'Brien" becomes "O\'Brien". A
            // null input returns null.
            return value?.Replace("\\", "\\\\").Replace("'", "\\'");
        }

        private static string GetLogicalDiskImpl(ManagementScope scope,string query)
        {
            using (var moc = scope.GetEnumerator(query))
            {
                if (moc.MoveNext())
                {
                    using (ManagementBaseObject mo = moc.Current)
                    {
                        string? logicalDrive = mo["Path"] as string;
                        if (logicalDrive == null)
                        {
                            throw new Exception(Resources.SHARE_PATH_NULL);
                        }
                        // For example, a share path of "D:\Data\" loses its trailing backslash to
                        // give "D:\Data", and a root "C:\" becomes "C:".
                        if (logicalDrive.EndsWith("\\"))
                        {
                            logicalDrive = logicalDrive.Remove(logicalDrive.Length - 1, 1);
                        }
                        // A folder path such as "D:\Data" is reduced to its drive "D:".
                        if (logicalDrive.Length > 2 && logicalDrive[1] == ':')
                        {
                            logicalDrive = logicalDrive.Substring(0, 2);
                        }
                        return logicalDrive;
                    }
                }
            }
            throw new Exception(Resources.SHARE_NOT_FOUND_ERROR);
        }
    }
}
