/*
 * Base for the filter settings types, each of which reports its own FilterTypes value.
 */
namespace ServerManager.Lib.Filters
{
    public abstract class BaseFilterCfg : Cfgs.BaseCfg
    {
        public abstract FilterTypes Type { get; }
    }
}
