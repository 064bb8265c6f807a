/*
 * Syslog variant of the complex filter. The base class reads the criteria tree, and this override
 * builds each group as the shared log CriteriaGroup.
 */
using ServerManager.Lib.Filters;
using ServerManager.Lib.Filters.Complex;
using ServerManager.Lib.Logs.Filters;
using System.IO;

namespace ServerManager.Lib.Logs.Syslogs.Filters
{
    public class ComplexFilterCfg : Logs.Filters.BaseComplexFilterCfg
    {
        public ComplexFilterCfg(BinaryReader br) : base(br) { }

        public override FilterTypes Type
        {
            get { return FilterTypes.Syslog; }
        }
        public override BaseCriteriaGroup CreateCriteriaGroup(BaseCriteriaGroup parent, BinaryReader br)
        {
            return new ServerManager.Lib.Logs.Filters.CriteriaGroup(parent, br);
        }
    }
}
