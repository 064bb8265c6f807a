using System.Runtime.CompilerServices;
using ServerManager.Properties;
using ServerManagerLibrary;

namespace ServerManager
{
    public static class StaticPreferences
    {
        /// <summary>
        /// Defaults to true; it is set to false only when the registry value read at startup is 0
        /// or less.
        /// </summary>
        public static bool DisplayPswd { get; set; } = true;
    }
}
