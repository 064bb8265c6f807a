/*
 * Holds what every node of a filter criteria tree shares: its parent group, a sequence number that
 * orders it among its siblings, a logical string and a negation flag. The stream stores these as
 * Int16, string and Boolean, in that order.
 */
using System.IO;

namespace ServerManager.Lib.Filters.Complex
{
    public abstract class BaseCriteria
    {
        protected BaseCriteriaGroup parent;
        short sequence;

        protected string logical;

        protected bool @not;

        /// <summary>
        /// A root group is built with a null parent, as BaseComplexFilterCfg does when it reads the
        /// top of the tree.
        /// </summary>
        protected BaseCriteria(BaseCriteriaGroup parent)
        {
            this.parent = parent;
            logical = string.Empty;
        }
        /// <summary>
        /// Chains to the first constructor so that the parent is set and Logical is initialised
        /// before any field is read.
        /// </summary>
        protected BaseCriteria(BaseCriteriaGroup parent, BinaryReader br) : this(parent)
        {
            sequence = br.ReadInt16();
            logical = br.ReadString();
            @not = br.ReadBoolean();
        }

        public BaseCriteriaGroup Parent
        {
            get
            {
                return parent;
            }
        }

        public short Sequence 
        {
            get
            {
                return sequence;
            }
            set
            {
                sequence = value;
            }
        }

        public string Logical
        {
            get
            {
                return logical;
            }
            set
            {
                logical = value;
            }
        }

        public bool Not
        {
            get
            {
                return @not;
            }
        }
    }
}
