using System;
using System.IO;

namespace XPlatformWindowsShared.IO
{
    /// <summary>
    /// Where a product keeps its data: below the common application data folder (ProgramData on Windows,
    /// /usr/share under Mono), in the company folder and then the product's own folder.
    /// </summary>
    public static partial class XPath
    {
        /// <summary>The common application data folder itself (ProgramData on Windows).</summary>
        public static string BaseCommonApplicationDataPath
        {
            get { return Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData); }
        }
        
        public const string COMPANY_NAME = "EvriVio";

        /// <summary>The product's folder name; the server takes it from its first argument.</summary>
        public static string PRODUCT_NAME = "XPlatformServer";

        public static string CommonCompanyApplicationDataPath
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), COMPANY_NAME); }
        }

        public static string CommonApplicationDataPath
        {
            get { return Path.Combine(CommonCompanyApplicationDataPath, PRODUCT_NAME); }
        }

        /// <summary>The object server's log file.</summary>
        public static string ServerLogFile
        {
            get { return Path.Combine(CommonApplicationDataPath, "Logs", "XPlatformServer.log"); }
        }

        /// <summary>The object server's security settings (XPlatformShared.SecurityProperties as JSON).</summary>
        public static string ServerJsonFile
        {
            get { return Path.Combine(CommonApplicationDataPath, "XPlatformServer.json"); }
        }
    }
}
