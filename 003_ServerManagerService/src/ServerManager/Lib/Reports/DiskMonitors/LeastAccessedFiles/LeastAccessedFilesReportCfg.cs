/*
 * Reads a least accessed files report: the shared directories block, then a version byte that must
 * be 1, then a 16-bit unsigned value kept in max.
 */
namespace ServerManager.Lib.Reports.DiskMonitors.LeastAccessedFiles
{
    using System;
    using System.IO;

    using ServerManager.Lib.Templates.DiskMonitors;

    using ServerManagerLibrary;

    public class LeastAccessedFilesReportCfg : BaseDirectoriesReportCfg
    {
        #region Variables.

        private UInt16 max;

        #endregion

        #region Version History

        private const byte VERSION_1 = 1;

        #endregion

        #region Constructors.

        public LeastAccessedFilesReportCfg(BinaryReader br) : base(br)
        {
            byte version = br.ReadByte();
            if (version > VERSION_1 ||
                version == 0)
                throw new VersionException(this, version);

            // Only two bytes are read here; widening the type would shift every later read in the
            // stream.
            max = br.ReadUInt16();
        }

        #endregion
    }
}
