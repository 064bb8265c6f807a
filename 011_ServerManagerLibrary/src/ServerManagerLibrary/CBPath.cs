using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace ServerManagerLibrary
{
    /// <summary>
    /// Where the programs keep their files, and the date-mask syntax of monitored paths.
    /// Initialize(productName) is called first by each program; every folder is under the
    /// machine's shared application-data folder (or the user's, for per-user files) in a folder
    /// named after the product, so it works on Windows and, under Mono, on Linux as well.
    /// </summary>
    public static class CBPath
    {
        private static string productName = "Server Manager 2022";

        /// <summary>
        /// A date mask is date-format text between percent signs, e.g. "C:\logs\u_ex%yyMMdd%.log"
        /// names today's file as "u_ex240131.log".
        /// </summary>
        private static readonly Regex DateTimeMaskRegex = new Regex("%([yMdHhms_\\-\\.]+)%", RegexOptions.Compiled);

        public static string ProductName => productName;

        /// <summary>
        /// Sets the product whose folders the paths point to and creates the common folders.
        /// </summary>
        public static void Initialize(string productName)
        {
            if (!string.IsNullOrEmpty(productName))
            {
                CBPath.productName = productName;
            }
            Directory.CreateDirectory(CommonApplicationDataPath);
            Directory.CreateDirectory(LogPath);
        }

        /// <summary>
        /// The product's folder under the machine's shared application data: C:\ProgramData\&lt;product&gt;
        /// on Windows, /usr/share/&lt;product&gt; under Mono on Linux.
        /// </summary>
        public static string CommonApplicationDataPath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), productName);

        /// <summary>
        /// The product's folder under the user's roaming application data.
        /// </summary>
        public static string UserApplicationDataPath
        {
            get
            {
                var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), productName);
                Directory.CreateDirectory(path);
                return path;
            }
        }

        /// <summary>
        /// The folder the running program was started from.
        /// </summary>
        public static string InstallDirectory => AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

        public static string LogPath => Path.Combine(CommonApplicationDataPath, "Logs");

        public static string AgentLogFile => Path.Combine(LogPath, "Agent.log");

        public static string CliLogFile => Path.Combine(LogPath, "Cli.log");

        public static string ConsoleLogFile => Path.Combine(UserApplicationDataPath, "Console.log");

        /// <summary>
        /// MIB files for the SNMP browser and trap server, shipped with the program.
        /// </summary>
        public static string MibPath => Path.Combine(InstallDirectory, "Mibs");

        public static string HtmlTemplatePath => Path.Combine(InstallDirectory, "Html");

        public static string HtmlImagePath => Path.Combine(HtmlTemplatePath, "Images");

        public static string DefaultExportDirectory => Path.Combine(CommonApplicationDataPath, "Export");

        public static string DefaultEvtFileBackup => Path.Combine(CommonApplicationDataPath, "EventLogBackup");

        public static string DefaultConfigBackup => Path.Combine(CommonApplicationDataPath, "ConfigBackup");

        public static string DefaultAuditPath => Path.Combine(CommonApplicationDataPath, "Audit");

        /// <summary>
        /// True when the path holds a file pattern (* or ?).
        /// </summary>
        public static bool IsMask(string path)
        {
            return path != null && path.IndexOfAny(new[] { '*', '?' }) > -1;
        }

        public static bool IsMask(HostModel hostModel, string path)
        {
            return IsMask(EscapePath(path, false));
        }

        /// <summary>
        /// True when the path holds a date mask such as %yyyyMMdd%.
        /// </summary>
        public static bool IsDateTimeMask(string path)
        {
            return path != null && DateTimeMaskRegex.IsMatch(path);
        }

        /// <summary>
        /// Replaces each date mask with today's date (yesterday's when usePreviousDay is set) in
        /// that format; the rest of the path is left as it is.
        /// </summary>
        public static string EscapePath(string path, bool usePreviousDay = false)
        {
            if (!IsDateTimeMask(path))
            {
                return path;
            }
            var dt = usePreviousDay ? DateTime.Now.AddDays(-1) : DateTime.Now;
            return DateTimeMaskRegex.Replace(path, m => dt.ToString(m.Groups[1].Value, CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// The escaped path as this machine reaches it on the host (see HostModel.GetUncPathFromGenericPath).
        /// </summary>
        public static string EscapePathEx(HostModel hostModel, string mask, bool usePreviousDay)
        {
            var path = EscapePath(mask, usePreviousDay);
            return hostModel == null ? path : hostModel.GetUncPathFromGenericPath(path);
        }

        /// <summary>
        /// The folder of the escaped path (see EscapePathEx); fileName gets the rest after the last
        /// backslash (a file name or a mask). A path without a backslash is all file name.
        /// </summary>
        public static string GetEscapedPath(HostModel hostModel, string mask, bool usePreviousDay, out string fileName)
        {
            var path = EscapePathEx(hostModel, mask, usePreviousDay);
            var position = path.LastIndexOf('\\');
            if (position == -1)
            {
                fileName = path;
                return string.Empty;
            }
            fileName = path.Substring(position + 1);
            return path.Substring(0, position);
        }

        /// <summary>
        /// Opens the folder in the desktop's file browser.
        /// </summary>
        public static void Explore(string path)
        {
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
        }
    }
}
