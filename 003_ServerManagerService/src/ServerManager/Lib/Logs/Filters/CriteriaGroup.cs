/*
 * Concrete criteria group for log filters. Both factory overrides build log Criteria and
 * CriteriaGroup objects, so every node below a root of this type is one of those two types.
 */
using ServerManager.Lib.Filters.Complex;
using System.IO;

namespace ServerManager.Lib.Logs.Filters
{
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
