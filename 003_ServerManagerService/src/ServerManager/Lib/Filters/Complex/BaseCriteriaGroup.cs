/*
 * Reads a criteria group together with its whole subtree. After the shared node fields it reads an
 * end-of-group flag, a child count and, for each child, a type byte that picks CreateCriteriaGroup
 * or CreateCriteria. Children are keyed by sequence in a SortedList and are then renumbered from
 * zero.
 */
using ServerManagerLibrary;
using System.Collections.Generic;
using System.IO;

namespace ServerManager.Lib.Filters.Complex
{
    public abstract class BaseCriteriaGroup : BaseCriteria
    {
        public SortedList<int, BaseCriteria> Children;
        public bool IsEndOfGroup;

        /// <summary>
        /// Renumbers the children 0, 1, 2 in their current key order and clears the first child's
        /// Logical, so keys 2, 5 and 9 become 0, 1 and 2.
        /// </summary>
        protected void ReSequence()
        {
            List<BaseCriteria> list = new List<BaseCriteria>();

            foreach(BaseCriteria criteria in Children.Values)
                list.Add(criteria);

            Children.Clear();

            for (int i = 0; i < list.Count; i++)
            {
                if (i == 0)
                    list[i].Logical = string.Empty;

                list[i].Sequence = (short)i;
                Children.Add(i, list[i]);
            }
        }

        protected BaseCriteriaGroup(BaseCriteriaGroup parent, BinaryReader br) : base(parent, br)
        {
            IsEndOfGroup = br.ReadBoolean();

            // A group flagged as end of group reads no children and leaves Children null.
            if (!IsEndOfGroup)
            {
                Children = new SortedList<int, BaseCriteria>();
                short count = br.ReadInt16();

                for (short i = 0; i < count; i++)
                {
                    CriteriaTypes type = (CriteriaTypes)br.ReadByte();

                    switch (type)
                    {
                        case CriteriaTypes.Group:
                            // The factory methods are abstract overrides called from this base
                            // constructor, so they run before any derived constructor body.
                            BaseCriteriaGroup group = CreateCriteriaGroup(this, br);

                            // A duplicate sequence number is bumped upward until it is free, so
                            // two children read with sequence 1 end up with keys 1 and 2.
                            while (Children.ContainsKey(group.Sequence))
                                group.Sequence += 1;

                            Children.Add(group.Sequence, group);
                            break;
                        case CriteriaTypes.Criteria:
                            BaseCriteria baseCriteria = CreateCriteria(this, br);

                            while (Children.ContainsKey(baseCriteria.Sequence))
                                baseCriteria.Sequence += 1;

                            Children.Add(baseCriteria.Sequence, baseCriteria);
                            break;
                    }
                }

                ReSequence();
            }
        }

        public abstract BaseCriteria CreateCriteria(BaseCriteriaGroup parent, BinaryReader br);
        public abstract BaseCriteriaGroup CreateCriteriaGroup(BaseCriteriaGroup parent, BinaryReader br);
    }
}
