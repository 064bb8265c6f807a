using ServerManager.Lib.Cfgs;

namespace ServerManager.Lib.Actions
{
    /// <summary>
    /// Settings of one kind of action; ActionCfg reads the kind byte and then the matching
    /// subclass reads its own version byte and fields.
    /// </summary>
    public abstract class BaseActionCfg : BaseCfg
    {
        /// <summary>
        /// Type of action config.
        /// </summary>
        public abstract ActionTypes Type { get; }
    }
}
