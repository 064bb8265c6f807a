/*
 * Reads the common head of the complex filters: a version byte that must be 1 and a marker byte
 * that must equal CriteriaTypes.Group. It then builds the root criteria group through the
 * subclass's CreateCriteriaGroup.
 */
using ServerManager.Lib.Filters;
using ServerManager.Lib.Filters.Complex;
using ServerManager.Lib.Logs.Filters;
using ServerManagerLibrary;
using System;
using System.IO;

namespace ServerManager.Lib.Logs.Filters
{
    public abstract class BaseComplexFilterCfg : BaseFilterCfg
    {
        const byte VERSION_1 = 1;

        protected BaseCriteriaGroup group;

        protected BaseComplexFilterCfg(BinaryReader br)
        {
            byte version = br.ReadByte();

            if (version > VERSION_1 || version == 0)
                throw new Exception("BaseComplexFilterCfg: Invalid version");

            if (br.ReadByte() != (byte)CriteriaTypes.Group)
                throw new Exception("FiltersDat is corrupt.");

            // The root has a null parent. The override runs during this base constructor, before
            // the subclass constructor body.
            group = CreateCriteriaGroup(null, br);
        }

        public BaseCriteriaGroup Group
        {
            get
            {
                return group;
            }
        }

        public abstract BaseCriteriaGroup CreateCriteriaGroup(BaseCriteriaGroup parent, BinaryReader br);
    }
}
