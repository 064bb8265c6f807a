/*
 * Reads one text log monitor mask: base mask data, version 1, the inherited SerializeIn, an entry
 * pattern, read options and up to 255 filter-action assignments. Unlike the consolidation mask, it
 * stores no consolidation filter and no retention policy ids, so its bytes end after the
 * assignments.
 */
using System.IO;
using ServerManagerLibrary;

namespace ServerManager.Lib.Templates.LogMonitors.TextLog.Monitor
{
    public class MaskCfg : BaseMaskCfg
    {
        private const byte VERSION_1 = 1;

        #region Properties

        public EntryPatternCfg EntryPatternCfg;
        public ReadMethods ReadMethod;
        public bool UseLogicalFileName;
        public string LogicalFileName;

        public BaseFilterActionAssignmentCfgCollection FaaCfgCollection = new BaseFilterActionAssignmentCfgCollection();


        #endregion

        public MaskCfg(BinaryReader br)
            : base(br)
        {
            byte version = br.ReadByte();

            if (version > VERSION_1 || version == 0)
            {
                throw new VersionException(this, version);
            }

            //Relies upon combination of settings from legacy BaseMaskCfg class
            SerializeIn(br);

            EntryPatternCfg = new EntryPatternCfg(br);

            ReadMethod = (ReadMethods)br.ReadByte();
            UseLogicalFileName = br.ReadBoolean();
            LogicalFileName = br.ReadString();
            
            byte count = br.ReadByte();

            for (byte i = 0; i < count; i++)
            {
                FaaCfgCollection.FaaCfgs.Add(new TextLogFilterActionAssignmentCfg(br));
            }

            // Any SortValue numbers become list order and are reset to 0; if all values are
            // already 0, the list stays as read.
            FaaCfgCollection.RemoveSortOrder();
        }
    }
}
