namespace ServerManagerWindowsLibrary
{
    /// <summary>
    /// Represents the ability to create a registry tree off any of the root nodes
    /// of the registry.  The names are those of the root nodes in regedit.
    /// </summary>
    public enum RegistryRootKeys : uint
    {
        /// <summary>
        /// The enum is backed by uint because most values set the top bit and would not fit in int.
        /// The values are not contiguous, so never step through them by incrementing.
        /// </summary>
        HKEY_CLASSES_ROOT = 0x80000000,
        HKEY_CURRENT_USER = 0x80000001,
        HKEY_LOCAL_MACHINE = 0x80000002,
        HKEY_USERS = 0x80000003,
        HKEY_CURRENT_CONFIG = 0x80000005,
        HKEY_DYN_DATA = 0x80000006,
    }

    public enum ProductComponents
    {
        service,
        console,
        agent,
        ServerManager = console,
        IPC64 = console
    }
}
