/*
 * Reads one file mask for text log consolidation in a fixed order: the base constructor, this
 * version byte, the inherited SerializeIn, the entry pattern, read options, consolidation filter
 * id, filter-action assignments and retention policy ids. Versions 1 and 2 are accepted. Because
 * every part follows the last on the same reader, each must consume exactly its own bytes.
 */
using System.IO;
using ServerManager.Lib.Cfgs;
using ServerManagerLibrary;

namespace ServerManager.Lib.Templates.LogMonitors.TextLog.Consolidation
{
    public class MaskCfg : BaseMaskCfg
    {
        private const byte VERSION_1 = 1;
        private const byte VERSION_2 = 2;

        #region Properties

        public EntryPatternCfg EntryPatternCfg;
        public ReadMethods ReadMethod;
        public bool UseLogicalFileName;
        public string LogicalFileName;
        public uint ConsolidationFilterId;

        public BaseFilterActionAssignmentCfgCollection FaaCfgCollection = new BaseFilterActionAssignmentCfgCollection();
        public FkIdsCfg LogRepositoryRetentionPolicyTemplateIdsCfg = new FkIdsCfg();

        #endregion

        public MaskCfg(BinaryReader br)
            : base(br)
        {
            byte version = br.ReadByte();

            if (version > VERSION_2 || version == 0)
            {
                throw new VersionException(this, version);
            }

            //Relies upon combination of settings from legacy BaseMaskCfg class
            SerializeIn(br);

            // The entry pattern is read only after SerializeIn, so its bytes start wherever that
            // call leaves the reader.
            EntryPatternCfg = new EntryPatternCfg(br);

            ReadMethod = (ReadMethods)br.ReadByte();
            UseLogicalFileName = br.ReadBoolean();
            LogicalFileName = br.ReadString();
            ConsolidationFilterId = br.ReadUInt32();

            // The count is one byte, so at most 255 assignments; RemoveSortOrder then folds any
            // SortValue numbers into list order.
            byte count = br.ReadByte();

            for (byte i = 0; i < count; i++)
            {
                FaaCfgCollection.FaaCfgs.Add(new TextLogFilterActionAssignmentCfg(br));
            }

            FaaCfgCollection.RemoveSortOrder();

            // Version 1 stores a single retention policy id, added to the initial empty list;
            // version 2 replaces that list with one read from the stream.
            if (version == VERSION_1)
            {
                LogRepositoryRetentionPolicyTemplateIdsCfg.AddId(br.ReadUInt32());
            }
            else if (version > VERSION_1)
            {
                LogRepositoryRetentionPolicyTemplateIdsCfg = new FkIdsCfg(br);
            }
        }
    }
}
