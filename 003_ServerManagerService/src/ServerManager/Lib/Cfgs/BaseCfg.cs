namespace ServerManager.Lib.Cfgs
{
    /// <summary>
    /// Root of every settings record read from the old .dat files. It holds no data of its own;
    /// each subclass reads its fields, starting with its own version byte, in its constructor.
    /// </summary>
    public abstract class BaseCfg
    {
    }
}
