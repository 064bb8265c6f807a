using ServerManager.Lib.Filters.Complex;
using System.IO;

namespace ServerManager.Lib.DirectoryServices.Filters
{
    /// <summary>
    /// A group of directory criteria; its children are directory criteria and groups.
    /// </summary>
    public class CriteriaGroup : BaseCriteriaGroup
    {
        public CriteriaGroup(BaseCriteriaGroup parent, BinaryReader br) : base(parent, br) { }

        public override BaseCriteria CreateCriteria(BaseCriteriaGroup parent, BinaryReader br)
        {
            return new Criteria(parent, br);
        }
        public override BaseCriteriaGroup CreateCriteriaGroup(BaseCriteriaGroup parent, BinaryReader br)
        {
            return new CriteriaGroup(parent, br);
        }
    }
}
