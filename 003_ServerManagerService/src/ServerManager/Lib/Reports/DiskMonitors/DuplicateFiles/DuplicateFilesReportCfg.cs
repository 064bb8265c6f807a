/*
 * Reads the three match flags of a duplicate files report after the shared directories block.
 */
namespace ServerManager.Lib.Reports.DiskMonitors.DuplicateFiles
{
    using System;
    using System.IO;

    using ServerManager.Lib.Templates.DiskMonitors;

    using ServerManagerLibrary;

    public class DuplicateFilesReportCfg : BaseDirectoriesReportCfg
    {
        public bool MatchName = false;
        public bool MatchSize = false;
        public bool MatchModifiedDate = false;

        #region Version History

        private const byte VERSION_1 = 1;

        #endregion

        #region Constructors.

        public DuplicateFilesReportCfg(BinaryReader br) : base(br)
        {
            // When the base block was version 1, no version byte of this class is read and the
            // flags follow straight away. When it was version 2, a byte that must equal 1 comes
            // first.
            if (Version != VERSION_1)
            {
                byte version = br.ReadByte();
                if (version > VERSION_1 ||
                    version == 0)
                    throw new VersionException(this, version);
            }

            // Each flag is one byte, read in the stored order name, size, modified date.
            MatchName = br.ReadBoolean();
            MatchSize = br.ReadBoolean();
            MatchModifiedDate = br.ReadBoolean();
        }

        #endregion
    }
}
