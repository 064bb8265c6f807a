using System;
using System.IO;
using System.Reflection;
using XPlatformShared.IO;

namespace ServerManagerLibrary
{
    /// <summary>
    /// The monitoring service as the service control manager knows it.
    /// </summary>
    public static class CBSServiceModel
    {
        public const string SERVICE_KEY = "CBServerManager";

        /// <summary>The name the monitoring service is installed under.</summary>
        public const string SERVICE_NAME = SERVICE_KEY;
    }

    /// <summary>
    /// Replaces the date and time tags of a file name: {DATE} (yyyyMMdd), {TIME} (HHmmss),
    /// {MONTH}, {DAY}, {YEAR}; and, for a file, {FULLNAME}, {FILENAME}, {PATH}, {NAME}, {EXT}.
    /// </summary>
    public class FileNameReplacementTag
    {
        public static string ReplaceDateTimeTags(string buf)
        {
            if (buf == null)
            {
                return null;
            }
            var dt = DateTime.Now;
            return buf.Replace("{DATE}", dt.ToString("yyyyMMdd"))
                .Replace("{TIME}", dt.ToString("HHmmss"))
                .Replace("{MONTH}", dt.ToString("MM"))
                .Replace("{DAY}", dt.ToString("dd"))
                .Replace("{YEAR}", dt.ToString("yyyy"));
        }

        public static string ReplaceTags(FileInfo fi, string buf)
        {
            buf = ReplaceDateTimeTags(buf);
            if (buf == null)
            {
                return null;
            }
            return buf.Replace("{FULLNAME}", XFile.ReplaceReservedCharacters(fi.FullName))
                .Replace("{FILENAME}", XFile.ReplaceReservedCharacters(fi.Name))
                .Replace("{PATH}", XFile.ReplaceReservedCharacters(fi.DirectoryName))
                .Replace("{NAME}", XFile.ReplaceReservedCharacters(fi.Name))
                .Replace("{EXT}", XFile.ReplaceReservedCharacters(fi.Extension));
        }
    }

    /// <summary>
    /// Product name and version, from the running program's assembly attributes.
    /// </summary>
    public class AboutViewModel
    {
        private static Assembly Assembly => Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly();

        public static string ProductName => "Server Manager 2022";

        public static string AssemblyTitle
        {
            get
            {
                var title = Assembly.GetCustomAttribute<AssemblyTitleAttribute>()?.Title;
                return string.IsNullOrEmpty(title) ? Assembly.GetName().Name : title;
            }
        }

        public static string Version => Assembly.GetName().Version.ToString();
    }
}

namespace ServerManagerLibrary
{
    /// <summary>
    /// The type of a registry value, as the WMI registry provider names them.
    /// </summary>
    public enum RegistryValueKind : uint
    {
        REG_SZ = 1,
        REG_EXPAND_SZ = 2,
        REG_BINARY = 3,
        REG_DWORD = 4,
        REG_MULTI_SZ = 7,
        REG_QWORD = 11,
    }

    /// <summary>
    /// A registry value to read: its name and type.
    /// </summary>
    public class RegistryAttributeModel
    {
        public RegistryAttributeModel(string name, RegistryValueKind kind)
        {
            Name = name;
            Kind = kind;
        }

        public string Name { get; }
        public RegistryValueKind Kind { get; }
    }
}
