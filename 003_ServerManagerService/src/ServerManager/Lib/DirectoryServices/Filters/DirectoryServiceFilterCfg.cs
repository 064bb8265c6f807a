using System.IO;
using ServerManager.Lib.Filters;
using ServerManager.Lib.Filters.Complex;

namespace ServerManager.Lib.DirectoryServices.Filters
{
    /// <summary>
    /// A criteria tree over directory (LDAP) attributes, used to pick the computers an
    /// auto-config adds. Stored like the complex log filters.
    /// </summary>
    public class DirectoryServiceFilterCfg : Logs.Filters.BaseComplexFilterCfg
    {
        public DirectoryServiceFilterCfg(BinaryReader br) : base(br) { }

        public override FilterTypes Type
        {
            get { return FilterTypes.ActiveDirectory; }
        }

        public override BaseCriteriaGroup CreateCriteriaGroup(BaseCriteriaGroup parent, BinaryReader br)
        {
            return new CriteriaGroup(parent, br);
        }
    }
}
