/*
 * Text log variant of the complex filter. Only its Type differs from the event log and syslog
 * variants, and groups are built as the shared log CriteriaGroup.
 */
using ServerManager.Lib.Filters;
using ServerManager.Lib.Filters.Complex;
using System.IO;

namespace ServerManager.Lib.Logs.TextLogs.Filters
{
    public class ComplexFilterCfg : Logs.Filters.BaseComplexFilterCfg
    {
        public ComplexFilterCfg(BinaryReader br) : base(br) { }

        public override FilterTypes Type
        {
            get { return FilterTypes.TextLog; }
        }
        public override BaseCriteriaGroup CreateCriteriaGroup(BaseCriteriaGroup parent, BinaryReader br)
        {
            return new ServerManager.Lib.Logs.Filters.CriteriaGroup(parent, br);
        }
    }
}
