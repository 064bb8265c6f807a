using ServerManager.Lib.Cfgs;

namespace ServerManager.Lib.Data
{
    /// <summary>
    /// Settings of one kind of data provider; DataProviderCfg reads the kind byte and then the
    /// matching subclass reads its own version byte and fields.
    /// </summary>
    public abstract class BaseDataProviderCfg : BaseCfg
    {
        public abstract DataProviderTypes Type { get; }
    }
}
