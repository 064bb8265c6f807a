/*
 * Reads a largest files report: the shared directories block, then a version byte that must be 1,
 * then a 32-bit unsigned value kept in max.
 */
namespace ServerManager.Lib.Reports.DiskMonitors.LargestFiles
{
    using System;
    using System.IO;

    using ServerManager.Lib.Templates.DiskMonitors;

    using ServerManagerLibrary;

    public class LargestFilesReportCfg : BaseDirectoriesReportCfg
    {
        #region Variables.

        /// <summary>
        /// Private, and this class has no accessor for it.
        /// </summary>
        private UInt32 max;

        #endregion

        #region Version History

        private const byte VERSION_1 = 1;

        #endregion

        #region Constructors.

        public LargestFilesReportCfg(BinaryReader br) : base(br)
        {
            byte version = br.ReadByte();
            if (version > VERSION_1 ||
                version == 0)
                throw new VersionException(this, version);

            // BinaryReader reads four bytes here, little-endian.
            max = br.ReadUInt32();
        }

        #endregion
    }
}
