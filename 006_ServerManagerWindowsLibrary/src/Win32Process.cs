using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Management;
using System.Text.RegularExpressions;
using XPlatformWindowsShared.Wmi;

namespace ServerManagerWindowsLibrary
{
    /// <summary>
    /// A process of a host as Win32_Process describes it. Under Mono the processes of this machine
    /// are read from the system's process list instead.
    /// </summary>
    public class Win32Process : IDisposable
    {
        private ManagementObject managementObject;

        public string Name { get; private set; }
        public uint ProcessId { get; private set; }
        /// <summary>
        /// The working set in bytes.
        /// </summary>
        public ulong WorkingSetSize { get; private set; }
        /// <summary>
        /// The program's path; read only when asked for (GetInstances with the property names).
        /// </summary>
        public string ExecutablePath { get; private set; }

        private Win32Process()
        {
        }

        /// <summary>
        /// The processes that match a WQL condition such as "ProcessID=1234". Without WMI only
        /// "ProcessID=n" conditions (or none) can be answered, for this machine.
        /// </summary>
        public static Win32ProcessCollection GetInstances(ManagementScope ms, string condition)
        {
            var result = new Win32ProcessCollection();
            if (!WmiUtil.IsAvailable)
            {
                WmiUtil.ThrowIfNotLocal(ms, "the processes");
                if (string.IsNullOrEmpty(condition))
                {
                    foreach (var p in Process.GetProcesses())
                    {
                        result.Add(FromProcess(p));
                    }
                    return result;
                }
                var match = Regex.Match(condition, @"^\s*ProcessID\s*=\s*(\d+)\s*$", RegexOptions.IgnoreCase);
                if (!match.Success)
                {
                    throw new PlatformNotSupportedException("WMI is not available on this platform. Condition: " + condition);
                }
                try
                {
                    result.Add(FromProcess(Process.GetProcessById(int.Parse(match.Groups[1].Value))));
                }
                catch (ArgumentException)
                {
                    // no such process
                }
                return result;
            }
            var wql = "Select Name, ProcessId, WorkingSetSize from Win32_Process" + (string.IsNullOrEmpty(condition) ? string.Empty : " where " + condition);
            foreach (ManagementObject mo in WmiUtil.GetCollection(ms, wql))
            {
                result.Add(new Win32Process
                {
                    managementObject = mo,
                    Name = mo["Name"] as string,
                    ProcessId = Convert.ToUInt32(mo["ProcessId"]),
                    WorkingSetSize = Convert.ToUInt64(mo["WorkingSetSize"]),
                });
            }
            return result;
        }

        /// <summary>
        /// All processes, with the named Win32_Process properties (ExecutablePath) read besides
        /// the name, id and working set.
        /// </summary>
        public static Win32ProcessCollection GetInstances(ManagementScope ms, string[] properties)
        {
            var readPath = Array.Exists(properties ?? new string[0], p => string.Equals(p, "ExecutablePath", StringComparison.OrdinalIgnoreCase));
            if (!WmiUtil.IsAvailable)
            {
                WmiUtil.ThrowIfNotLocal(ms, "the processes");
                var local = new Win32ProcessCollection();
                foreach (var p in Process.GetProcesses())
                {
                    string path = null;
                    if (readPath)
                    {
                        try
                        {
                            path = p.MainModule?.FileName;
                        }
                        catch (Exception)
                        {
                            // not readable (another user's process, or it ended)
                        }
                    }
                    var process = FromProcess(p);
                    process.ExecutablePath = path;
                    local.Add(process);
                }
                return local;
            }
            var result = new Win32ProcessCollection();
            var wql = "Select Name, ProcessId, WorkingSetSize" + (readPath ? ", ExecutablePath" : string.Empty) + " from Win32_Process";
            foreach (ManagementObject mo in WmiUtil.GetCollection(ms, wql))
            {
                result.Add(new Win32Process
                {
                    managementObject = mo,
                    Name = mo["Name"] as string,
                    ProcessId = Convert.ToUInt32(mo["ProcessId"]),
                    WorkingSetSize = Convert.ToUInt64(mo["WorkingSetSize"]),
                    ExecutablePath = readPath ? mo["ExecutablePath"] as string : null,
                });
            }
            return result;
        }

        private static Win32Process FromProcess(Process p)
        {
            using (p)
            {
                var process = new Win32Process { ProcessId = (uint)p.Id };
                try
                {
                    process.Name = p.ProcessName;
                    process.WorkingSetSize = (ulong)p.WorkingSet64;
                }
                catch (InvalidOperationException)
                {
                    // the process ended while it was read
                }
                return process;
            }
        }

        public void Dispose()
        {
            managementObject?.Dispose();
            managementObject = null;
        }
    }

    /// <summary>
    /// Processes returned by Win32Process.GetInstances; disposing it disposes them.
    /// </summary>
    public class Win32ProcessCollection : List<Win32Process>, IDisposable
    {
        public void Dispose()
        {
            foreach (var p in this)
            {
                p.Dispose();
            }
        }
    }

    public static class ProcessUtil
    {
        /// <summary>
        /// Every process of the host with its working set.
        /// </summary>
        public static List<Win32Process> GetProcessDetail(ManagementScope ms)
        {
            return Win32Process.GetInstances(ms, (string)null);
        }
    }
}
