namespace ServerManagerLibrary
{
    /// <summary>
    /// A stored file of this product (a .dat of the 2018 edition, ...) written in a format version
    /// the reader does not know.
    /// </summary>
    public class VersionException : XPlatformShared.VersionException
    {
        public VersionException(object source, int version) : base(source, version)
        {
        }
    }
}
