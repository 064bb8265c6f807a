/*
 * Holds filter-action assignments and can fold their SortValue numbers into list order.
 * RemoveSortOrder acts only when some SortValue is above zero: it reorders the list by ascending
 * SortValue, keeping equal values in their prior order, then sets every SortValue to 0, so a
 * second call changes nothing.
 */
using System.Collections.Generic;
using System.Linq;

namespace ServerManager.Lib.Templates.LogMonitors
{
    public class BaseFilterActionAssignmentCfgCollection
    {
        #region Properties

        public List<BaseFilterActionAssignmentCfg> FaaCfgs = new List<BaseFilterActionAssignmentCfg>();

        #endregion

        public void RemoveSortOrder()
        {
            if (IsUsingSortOrder())
            {
                // The sorted copy is taken before Clear empties the list; for example, SortValues
                // A=2, B=0, C=1 become the order B, C, A, each with SortValue 0.
                List<BaseFilterActionAssignmentCfg> aa = FaaCfgs.OrderBy(i => i.SortValue).ToList();

                FaaCfgs.Clear();

                foreach (BaseFilterActionAssignmentCfg faaCfg in aa)
                {
                    faaCfg.SortValue = 0;

                    FaaCfgs.Add(faaCfg);
                }
            }
        }

        private bool IsUsingSortOrder()
        {
            foreach (BaseFilterActionAssignmentCfg faaCfg in FaaCfgs)
            {
                if (faaCfg.SortValue > 0)
                {
                    return true;
                }
            }

            return false;
        }
    }
}
