using System;
using System.Collections.Generic;
using System.Management;
using ServerManagerLibrary;
using XPlatformWindowsShared.Wmi;

namespace ServerManagerWindowsLibrary
{
    /// <summary>
    /// Reads registry values of a host: this machine's through the registry itself (under Mono
    /// its file-backed registry), another host's through WMI's registry provider (StdRegProv).
    /// </summary>
    public static class RegistryHelper
    {
        /// <summary>
        /// These are the predefined hive handle values that StdRegProv takes as hDefKey. Hive names
        /// are matched case-insensitively, and only the full names listed here are accepted.
        /// </summary>
        private static readonly Dictionary<string, uint> Hives = new Dictionary<string, uint>(StringComparer.OrdinalIgnoreCase)
        {
            { "HKEY_CLASSES_ROOT", 0x80000000 },
            { "HKEY_CURRENT_USER", 0x80000001 },
            { "HKEY_LOCAL_MACHINE", 0x80000002 },
            { "HKEY_USERS", 0x80000003 },
            { "HKEY_CURRENT_CONFIG", 0x80000005 },
        };

        /// <summary>
        /// The value under the full key name ("HKEY_LOCAL_MACHINE\Software\..."); throws
        /// KeyNotFoundException when the key or value is missing.
        /// </summary>
        public static object GetValue(ManagementScope ms, string key, RegistryAttributeModel attribute)
        {
            // This branch is also reached with a remote scope when WMI is unavailable.
            // ThrowIfNotLocal is called before any read.
            if (WmiUtil.IsLocal(ms) || !WmiUtil.IsAvailable)
            {
                WmiUtil.ThrowIfNotLocal(ms, "the registry");
                var value = Microsoft.Win32.Registry.GetValue(key, attribute.Name, null);
                // Registry.GetValue returns null when the subkey is missing and also returns the
                // null default when the value is missing. Both cases become KeyNotFoundException.
                if (value == null)
                {
                    throw new KeyNotFoundException(key + "\\" + attribute.Name);
                }
                return value;
            }

            // The key must be a hive name, a backslash, and a subkey. "HKEY_LOCAL_MACHINE" alone,
            // or "HKLM\Software", throws.
            var index = key.IndexOf('\\');
            if (index < 0 || !Hives.TryGetValue(key.Substring(0, index), out var hive))
            {
                throw new KeyNotFoundException(key);
            }
            // The StdRegProv method is chosen by the value's kind. Any other kind is read as a
            // plain string.
            var method = attribute.Kind == RegistryValueKind.REG_DWORD ? "GetDWORDValue"
                : attribute.Kind == RegistryValueKind.REG_QWORD ? "GetQWORDValue"
                : attribute.Kind == RegistryValueKind.REG_MULTI_SZ ? "GetMultiStringValue"
                : attribute.Kind == RegistryValueKind.REG_BINARY ? "GetBinaryValue"
                : attribute.Kind == RegistryValueKind.REG_EXPAND_SZ ? "GetExpandedStringValue"
                : "GetStringValue";
            // StdRegProv is in root\default, so the scope's namespace is swapped. Replace is
            // case-sensitive, so a path not containing exactly "root\cimv2" is used as it stands.
            var rootScope = new ManagementScope(ms.Path.Path.Replace(@"root\cimv2", @"root\default"), ms.Options);
            using (var mc = new ManagementClass(rootScope, new ManagementPath("StdRegProv"), null))
            using (var inParams = mc.GetMethodParameters(method))
            {
                inParams["hDefKey"] = hive;
                inParams["sSubKeyName"] = key.Substring(index + 1);
                inParams["sValueName"] = attribute.Name;
                using (var outParams = mc.InvokeMethod(method, inParams, null))
                {
                    // Any nonzero return code is reported as a missing key or value.
                    if (Convert.ToUInt32(outParams["ReturnValue"]) != 0)
                    {
                        throw new KeyNotFoundException(key + "\\" + attribute.Name);
                    }
                    // The string methods return sValue, and the DWORD, QWORD and binary methods
                    // return uValue.
                    return outParams["sValue"] ?? outParams["uValue"];
                }
            }
        }
    }
}
