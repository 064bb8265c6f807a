/*
 * Reads a log repository retention policy template after base(br) runs on the same reader,
 * accepting versions 1 and 2.
 */
using System.IO;
using ServerManagerLibrary;

namespace ServerManager.Lib.Templates.LogMonitors.LogRepositoryRetentionPolicy
{
    public class LogRepositoryRetentionPolicyTemplateCfg : BaseTemplateTypeCfg
    {
        private const byte VERSION_1 = 1;
        private const byte VERSION_2 = 2;

        #region Properties

        public TruncateOptionTypes TruncateOption;
        public ushort MaxDays;
        public bool TruncateArchiveEnabled;
        public ushort MaxArchiveDays;
        public uint FilterId;
        
        #endregion

        public LogRepositoryRetentionPolicyTemplateCfg(BinaryReader br)
            : base(br)
        {
            byte version = br.ReadByte();

            if (version > VERSION_2 || version == 0)
            {
                throw new VersionException(this, version);
            }

            TruncateOption = (TruncateOptionTypes)br.ReadByte();
            MaxDays = br.ReadUInt16();
            TruncateArchiveEnabled = br.ReadBoolean();
            MaxArchiveDays = br.ReadUInt16();

            // An archive limit not above MaxDays is taken as extra days beyond it: MaxDays 30 with
            // MaxArchiveDays 10 gives 40, and MaxArchiveDays 0 gives 30.
            if (MaxArchiveDays <= MaxDays)
            {
                MaxArchiveDays += MaxDays;
            }

            // Only version 2 stores FilterId; version 1 records leave it at 0.
            if (version > VERSION_1)
            {
                FilterId = br.ReadUInt32();				
            }
		}
    }
}
