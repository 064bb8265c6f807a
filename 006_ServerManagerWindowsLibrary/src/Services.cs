/*
 * Reads logical-disk information for a host and grades free space. DiskInfoService queries
 * Win32_LogicalDisk over a WMI scope or, when WMI is unavailable, reads this machine's drives
 * through DriveInfo, turning each disk into a DiskInfoModel. Its public getters retry once after
 * any failure when built for a new connection. InventoryDiskSpaceService uses it to build a
 * per-disk result whose state comes from the free-space percentage. Errors are recorded on the
 * disk item or on the whole result rather than thrown.
 */
using ServerManagerLibrary;
using System;
using System.Collections.Generic;
using System.Management;
using XPlatformShared;
using XPlatformWindowsShared.Wmi;

namespace ServerManagerWindowsLibrary
{
    public class DiskInfoService
    {
        private ManagementScope ms;
        /// <summary>
        /// When true, GetLogicalDisks and GetLogicalDisk make one more attempt after a failure;
        /// when false, the first error is rethrown with its stack intact.
        /// </summary>
        private bool isNewConnection;

        /// <summary>
        /// Receives a debug message for each WMI disk object that could not be converted.
        /// </summary>
        private Action<Level, string> Log;

        public DiskInfoService(ManagementScope ms, bool isNewConnection, Action<Level, string> log)
        {
            this.ms = ms;
            this.Log = log;

            this.isNewConnection = isNewConnection;
        }

        public List<DiskInfoModel> GetLogicalDisks()
        {
            try
            {
                return GetLogicalDisksEx();
            }
            catch (Exception)
            {
                if (!isNewConnection) // 当ms为新连接时再次尝试连接
                {
                    throw;
                }

                // The second attempt is not guarded, so a repeated failure reaches the caller.
                return GetLogicalDisksEx();
            }
        }

        private List<DiskInfoModel> GetLogicalDisksEx()
        {
            var results = new List<DiskInfoModel>();
            if (!WmiUtil.IsAvailable)
            {
                // Under Mono: this machine's fixed disks and RAM disks.
                WmiUtil.ThrowIfNotLocal(ms, "the disks");
                foreach (var drive in System.IO.DriveInfo.GetDrives())
                {
                    if (drive.IsReady && (drive.DriveType == System.IO.DriveType.Fixed || drive.DriveType == System.IO.DriveType.Ram))
                    {
                        results.Add(CreateModel(drive));
                    }
                }
                return results;
            }

            var wql = @"Select * from Win32_LogicalDisk where DriveType=3 Or DriveType=6";

            using (var enumerator = WmiUtil.GetEnumerator(ms, wql))
            {
                while (enumerator.MoveNext())
                {
                    using (var mo = enumerator.Current)
                    {
                        DiskInfoModel di;

                        try
                        {
                            // A disk whose properties cannot be converted, such as a null Size
                            // that cannot be unboxed, is logged and skipped so the remaining disks
                            // are still returned.
                            di = CreateModel(mo);
                        }
                        catch (Exception ex)
                        {
                            Log(Level.Debug, ex.Message);

                            continue;
                        }

                        results.Add(di);
                    }
                }
            }

            return results;
        }

        public DiskInfoModel GetLogicalDisk(string name)
        {
            try
            {
                return GetLogicalDiskEx(name);
            }
            catch (Exception)
            {
                if (!isNewConnection) // 当ms为新连接时再次尝试连接
                {
                    throw;
                }

                return GetLogicalDiskEx(name);
            }
        }

        /// <summary>
        /// Returns the first disk whose Name matches, or null when none does; a conversion error
        /// here propagates instead of being skipped. In the DriveInfo path the comparison with
        /// DriveInfo.Name ignores case.
        /// </summary>
        public DiskInfoModel GetLogicalDiskEx(string name)
        {
            if (!WmiUtil.IsAvailable)
            {
                // Under Mono: the disk of this machine mounted at that name.
                WmiUtil.ThrowIfNotLocal(ms, "the disks");
                foreach (var drive in System.IO.DriveInfo.GetDrives())
                {
                    if (drive.IsReady && string.Equals(drive.Name, name, StringComparison.OrdinalIgnoreCase))
                    {
                        return CreateModel(drive);
                    }
                }
                return null;
            }

            // The name sits inside single quotes in WQL, so it is escaped first; a null name
            // concatenates as empty, giving Name=''.
            var wql = @"Select * from Win32_LogicalDisk Where Name='" + EscapeWqlString(name) + @"'";

            using (var enumerator = WmiUtil.GetEnumerator(ms, wql))
            {
                while (enumerator.MoveNext())
                {
                    using (var mo = enumerator.Current)
                    {
                        return CreateModel(mo);
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Backslashes are doubled before quotes are escaped; in the other order the backslash
        /// added for a quote would itself be doubled and the quote would end the literal. Example:
        /// O'Brien becomes O\'Brien and C:\ becomes C:\\. Null is returned as it is.
        /// </summary>
        private static string EscapeWqlString(string value)
        {
            if (value == null)
            {
                return value;
            }

            return value.Replace(@"\", @"\\").Replace("'", @"\'");
        }

        /// <summary>
        /// Name and Caption both take the mount name, and Description and FileSystem both take the
        /// format; VolumeSerialNumber is left unset. RAM drives map to RamDisk and every other type
        /// to LocalDisk.
        /// </summary>
        private static DiskInfoModel CreateModel(System.IO.DriveInfo drive)
        {
            return new DiskInfoModel()
            {
                Capacity = (UInt64)drive.TotalSize,
                Free = (UInt64)drive.AvailableFreeSpace,
                Name = drive.Name,
                Caption = drive.Name,
                Description = drive.DriveFormat,
                DriveType = drive.DriveType == System.IO.DriveType.Ram ? DriveTypes.RamDisk : DriveTypes.LocalDisk,
                VolumeName = drive.VolumeLabel,
                FileSystem = drive.DriveFormat
            };
        }

        /// <summary>
        /// Unboxes each WMI property to its exact type: Size and FreeSpace must be UInt64 and
        /// DriveType a uint, which is narrowed to byte before becoming DriveTypes; a null or
        /// differently typed value throws.
        /// </summary>
        private DiskInfoModel CreateModel(ManagementBaseObject mo)
        {
            var di = new DiskInfoModel()
            {
                Capacity = (UInt64)(mo["Size"]),
                Free = (UInt64)(mo["FreeSpace"]),
                Name = mo["Name"] as string,
                Caption = mo["Caption"] as string,
                Description = mo["Description"] as string,
                DriveType = (DriveTypes)(byte)((uint)mo["DriveType"]),
                VolumeName = mo["VolumeName"] as string,
                VolumeSerialNumber = mo["VolumeSerialNumber"] as string,
                FileSystem = mo["FileSystem"] as string
            };

            return di;
        }
    }

    public class InventoryDiskSpaceService
    {
        public static DiskSpaceMonitorResultModel Execute(HostModel hostModel, XPlatformShared.IBaseLogger logger)
        {
            var rm = new DiskSpaceMonitorResultModel();

            try
            {
                var ms = WmiHelper.GetManagementScope(hostModel);

                // Passing true lets the disk service retry once if the freshly created scope fails
                // on the first query.
                var service = new DiskInfoService(ms, true, (level, message) =>
                {
                    logger.Log(level, message);
                });

                var disks = service.GetLogicalDisks();

                foreach (var disk in disks)
                {
                    try
                    {
                        var diskItem = new DiskSpaceMonitorItemResultModel(disk.Name)
                        {
                            FriendlyName = disk.Caption,
                            Size = disk.Capacity,
                            UsedSpace = disk.Used,
                            FreeSpace = disk.Free,
                            PercentUsed = disk.PercentUsed,
                            PercentFree = disk.PercentFree
                        };

                        // Free space below 10 percent is Critical, below 30 Warning, otherwise
                        // Success; for example 25 percent free gives Warning, and exactly 10 also
                        // gives Warning.
                        if (diskItem.PercentFree < 10)
                        {
                            diskItem.State = ResultState.Critical;
                        }
                        else if (diskItem.PercentFree < 30)
                        {
                            diskItem.State = ResultState.Warning;
                        }
                        else
                        {
                            diskItem.State = ResultState.Success;
                        }

                        diskItem.EndTime = DateTime.Now;

                        rm.Set(diskItem);
                    }
                    catch (Exception e)
                    {
                        // A disk whose figures fail still gets an item carrying its exception, so
                        // it stays visible in the result.
                        var diskItem = new DiskSpaceMonitorItemResultModel(disk.Name) { Exception = e };

                        rm.Set(diskItem);
                    }
                }

                rm.EndTime = DateTime.Now;

                // SetState runs only after every disk item has been added.
                rm.SetState();
            }
            catch (Exception ex)
            {
                // An error while creating the scope or listing the disks is stored on the whole
                // result instead of being thrown, and EndTime stays unset.
                rm.Exception = ex;
            }

            return rm;
        }
    }
}
