namespace XPlatformServer
{
    /// <summary>
    /// A listener of the object server (TCP or relay).
    /// </summary>
    public interface IServer
    {
        void Close();
    }
}
