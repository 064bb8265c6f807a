using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using ServerManagerLibrary;
using ServerManagerWindowsLibrary;

namespace ServerManagerService
{
    /// <summary>
    /// Reads the S.M.A.R.T. state of a host's disks through WMI: the status Windows gives the
    /// physical drive of a logical disk (Win32_DiskDrive.Status), and the attributes the storage
    /// driver reports (root\WMI MSStorageDriver_FailurePredictData and ...Thresholds).
    /// </summary>
    public static class SmartUtil
    {
        /// <summary>The status of a healthy drive.</summary>
        public const string OK = "OK";
        /// <summary>The status when the drive of the disk cannot be found.</summary>
        public const string NA = "N/A";

        /// <summary>The attributes of a drive.</summary>
        public class SmartData
        {
            public string InstanceName { get; set; }
            public List<SmartAttributeModel> Data { get; } = new List<SmartAttributeModel>();
        }

        /// <summary>The status of the physical drive that holds the logical disk (e.g. C:), or NA.</summary>
        public static string Status(ManagementScope scope, string logicalDisk)
        {
            var drive = GetDiskDrive(scope, logicalDisk);
            return drive?["Status"]?.ToString() ?? NA;
        }

        /// <summary>
        /// The attributes of the drive that holds the logical disk (netName), read from the host's
        /// root\WMI namespace. A drive the driver reports nothing for gives no attributes.
        /// </summary>
        public static SmartData GetSmartData(ManagementScope scope, HostModel host, string netName)
        {
            var result = new SmartData();
            var drive = GetDiskDrive(scope, netName);
            var pnpId = drive?["PNPDeviceID"]?.ToString();
            var wmiScope = WmiHelper.GetManagementScope(host, "root\\WMI");

            var thresholds = new Dictionary<byte, byte>();
            foreach (ManagementObject mo in new ManagementObjectSearcher(wmiScope, new ObjectQuery("SELECT * FROM MSStorageDriver_FailurePredictThresholds")).Get())
            {
                if (!Matches(mo, pnpId))
                    continue;
                var bytes = (byte[])mo["VendorSpecific"];
                for (int i = 2; i + 12 <= bytes.Length; i += 12)
                {
                    if (bytes[i] != 0)
                        thresholds[bytes[i]] = bytes[i + 1];
                }
            }

            foreach (ManagementObject mo in new ManagementObjectSearcher(wmiScope, new ObjectQuery("SELECT * FROM MSStorageDriver_FailurePredictData")).Get())
            {
                if (!Matches(mo, pnpId))
                    continue;
                result.InstanceName = mo["InstanceName"]?.ToString();
                var bytes = (byte[])mo["VendorSpecific"];
                // Attribute entries are 12 bytes each after a 2-byte header: id, flags (2), value,
                // worst, raw value (6), reserved.
                for (int i = 2; i + 12 <= bytes.Length; i += 12)
                {
                    var id = bytes[i];
                    if (id == 0)
                        continue;
                    ulong raw = 0;
                    for (int b = 5; b >= 0; b--)
                        raw = (raw << 8) | bytes[i + 5 + b];
                    result.Data.Add(new SmartAttributeModel
                    {
                        Id = id,
                        Type = Enum.IsDefined(typeof(SMART_Type), id) ? (SMART_Type)id : SMART_Type.Unknown,
                        Flags = BitConverter.ToUInt16(bytes, i + 1),
                        Value = bytes[i + 3],
                        Worst = bytes[i + 4],
                        Threshold = thresholds.TryGetValue(id, out var threshold) ? threshold : (byte)0,
                        RawValue = raw,
                    });
                }
                break;
            }
            return result;
        }

        /// <summary>The Win32_DiskDrive that holds the logical disk, or null.</summary>
        private static ManagementObject GetDiskDrive(ManagementScope scope, string logicalDisk)
        {
            var name = logicalDisk?.TrimEnd('\\');
            var partitions = new ManagementObjectSearcher(scope, new ObjectQuery($"ASSOCIATORS OF {{Win32_LogicalDisk.DeviceID='{name}'}} WHERE AssocClass = Win32_LogicalDiskToPartition")).Get();
            foreach (ManagementObject partition in partitions)
            {
                var drives = new ManagementObjectSearcher(scope, new ObjectQuery($"ASSOCIATORS OF {{Win32_DiskPartition.DeviceID='{partition["DeviceID"]}'}} WHERE AssocClass = Win32_DiskDriveToDiskPartition")).Get();
                foreach (ManagementObject drive in drives)
                    return drive;
            }
            return null;
        }

        /// <summary>Whether the driver's instance is that of the drive (by its PnP device id).</summary>
        private static bool Matches(ManagementObject mo, string pnpId)
        {
            var instance = mo["InstanceName"]?.ToString();
            return pnpId == null || (instance != null && instance.StartsWith(pnpId, StringComparison.OrdinalIgnoreCase));
        }
    }
}
