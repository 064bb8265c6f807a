using System;

namespace XPlatformShared
{
    /// <summary>
    /// Thrown when serialized data carries a version that the reader does not know.
    /// </summary>
    public class VersionException : Exception
    {
        public VersionException(object source, int version)
            : base(string.Format("Unsupported version {0} of {1}.", version, source is string ? source : source?.GetType().Name))
        {
            Version = version;
        }

        public int Version { get; private set; }
    }
}
