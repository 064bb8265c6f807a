/*
 * Reads the text log part of a filter-action assignment after the shared base fields: version 1,
 * then whether to include earlier and later entries, with a two-byte count for each. Both counts
 * are always present in the stream, even when their flag is false.
 */
using System.IO;
using ServerManagerLibrary;

namespace ServerManager.Lib.Templates.LogMonitors.TextLog
{
    public class TextLogFilterActionAssignmentCfg : BaseFilterActionAssignmentCfg
    {
        private const byte VERSION_1 = 1;

        #region Properties

        public bool IncludePreviousEntries;
        public ushort PreviousEntryCount;
        public bool IncludeFollowingEntries;
        public ushort FollowingEntryCount;

        #endregion
        
        public TextLogFilterActionAssignmentCfg(BinaryReader br)
            : base(br)
        {
            byte version = br.ReadByte();

            if (version > VERSION_1 || version == 0)
            {
                throw new VersionException(this, version);
            }

            IncludePreviousEntries = br.ReadBoolean();
            PreviousEntryCount = br.ReadUInt16();
            IncludeFollowingEntries = br.ReadBoolean();
            FollowingEntryCount = br.ReadUInt16();
        }
    }
}
