using System;

namespace ServerManagerService
{
    /// <summary>
    /// A stored file (a .dat) written in a format version this program does not read.
    /// </summary>
    public class VersionException : Exception
    {
        public VersionException(object dat, int version)
            : base($"Unsupported format version {version} of {dat?.GetType().Name}.")
        {
        }
    }
}
