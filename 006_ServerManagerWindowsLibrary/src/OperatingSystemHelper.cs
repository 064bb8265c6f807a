using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;
using XPlatformWindowsShared.Wmi;

namespace ServerManagerWindowsLibrary
{
    /// <summary>
    /// Operating-system facts of a host: from WMI (Win32_OperatingSystem) where it exists, and,
    /// under Mono, from this machine itself (/proc, /etc/os-release) for a scope of this machine.
    /// </summary>
    /// <summary>
    /// Physical memory in bytes and its load in percent.
    /// </summary>
    public class MemoryLoad
    {
        public ulong Total { get; set; }
        public ulong Free { get; set; }
        public ulong Consumed => Total - Math.Min(Free, Total);
        public byte LoadPercentage => Total == 0 ? (byte)0 : (byte)Math.Round(100.0 * Consumed / Total);

        public MemoryLoad() { }

        public MemoryLoad(ulong total, ulong consumed)
        {
            Total = total;
            Free = total - Math.Min(consumed, total);
        }
    }

    public static class OperatingSystemHelper
    {
        public static MemoryLoad GetMemory(ManagementScope ms)
        {
            if (!WmiUtil.IsAvailable)
            {
                WmiUtil.ThrowIfNotLocal(ms, "the memory");
                var meminfo = ReadProcMemInfo();
                return new MemoryLoad
                {
                    Total = meminfo.TryGetValue("MemTotal", out var total) ? total : 0,
                    Free = meminfo.TryGetValue("MemAvailable", out var available) ? available : (meminfo.TryGetValue("MemFree", out var free) ? free : 0),
                };
            }
            using (var collection = WmiUtil.GetCollection(ms, "Select TotalVisibleMemorySize, FreePhysicalMemory from Win32_OperatingSystem"))
            {
                foreach (ManagementObject mo in collection)
                {
                    using (mo)
                    {
                        return new MemoryLoad
                        {
                            Total = Convert.ToUInt64(mo["TotalVisibleMemorySize"]) * 1024,
                            Free = Convert.ToUInt64(mo["FreePhysicalMemory"]) * 1024,
                        };
                    }
                }
            }
            throw new Exception(ServerManagerLibrary.Resources.ERROR_NO_RESULTS);
        }

        /// <summary>
        /// Name, version, build, architecture and install folder of the operating system, in that
        /// order.
        /// </summary>
        public static List<string> GetInfo(ManagementScope ms)
        {
            if (!WmiUtil.IsAvailable)
            {
                WmiUtil.ThrowIfNotLocal(ms, "the operating system");
                var osRelease = ReadOsRelease();
                return new List<string>
                {
                    osRelease.TryGetValue("PRETTY_NAME", out var name) ? name : Environment.OSVersion.Platform.ToString(),
                    osRelease.TryGetValue("VERSION_ID", out var version) ? version : Environment.OSVersion.Version.ToString(),
                    ReadFirstLine("/proc/sys/kernel/osrelease") ?? Environment.OSVersion.Version.ToString(),
                    Environment.Is64BitOperatingSystem ? "64-bit" : "32-bit",
                    "/",
                };
            }
            using (var collection = WmiUtil.GetCollection(ms, "Select Caption, Version, BuildNumber, OSArchitecture, WindowsDirectory from Win32_OperatingSystem"))
            {
                foreach (ManagementObject mo in collection)
                {
                    using (mo)
                    {
                        return new List<string>
                        {
                            mo["Caption"] as string,
                            mo["Version"] as string,
                            mo["BuildNumber"] as string,
                            mo["OSArchitecture"] as string,
                            mo["WindowsDirectory"] as string,
                        };
                    }
                }
            }
            throw new Exception(ServerManagerLibrary.Resources.ERROR_NO_RESULTS);
        }

        /// <summary>
        /// The host's Windows folder as the host names it, e.g. "C:\Windows".
        /// </summary>
        public static string GetWindowsDirectory(ManagementScope ms)
        {
            if (!WmiUtil.IsAvailable)
            {
                WmiUtil.ThrowIfNotLocal(ms, "the system folder");
                return Environment.GetEnvironmentVariable("SystemRoot") ?? "/";
            }
            return GetInfo(ms)[4];
        }

        /// <summary>
        /// /proc/meminfo in bytes, e.g. "MemTotal: 16303728 kB" gives MemTotal = 16694997272.
        /// </summary>
        private static Dictionary<string, ulong> ReadProcMemInfo()
        {
            var values = new Dictionary<string, ulong>();
            foreach (var line in File.ReadAllLines("/proc/meminfo"))
            {
                var parts = line.Split(new[] { ':', ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length >= 2 && ulong.TryParse(parts[1], out var value))
                {
                    values[parts[0]] = parts.Length > 2 && parts[2] == "kB" ? value * 1024 : value;
                }
            }
            return values;
        }

        private static Dictionary<string, string> ReadOsRelease()
        {
            var values = new Dictionary<string, string>();
            if (File.Exists("/etc/os-release"))
            {
                foreach (var line in File.ReadAllLines("/etc/os-release"))
                {
                    var index = line.IndexOf('=');
                    if (index > 0)
                    {
                        values[line.Substring(0, index)] = line.Substring(index + 1).Trim('"');
                    }
                }
            }
            return values;
        }

        private static string ReadFirstLine(string fileName)
        {
            return File.Exists(fileName) ? File.ReadLines(fileName).FirstOrDefault()?.Trim() : null;
        }
    }
}
