/*
 * Reads a file extension report: the shared directories block, then only this class's version
 * byte, which must be 1. No other fields are stored.
 */
namespace ServerManager.Lib.Reports.DiskMonitors.FileExtension
{
    using System;
    using System.IO;

    using ServerManager.Lib.Templates.DiskMonitors;

    using ServerManagerLibrary;

    public class FileExtensionReportCfg : BaseDirectoriesReportCfg
    {
        #region Version History

        private const byte VERSION_1 = 1;

        #endregion

        #region Constructors.

        public FileExtensionReportCfg(BinaryReader br) : base(br)
        {
            byte version = br.ReadByte();
            // A version of 0, or one above 1, throws a version exception.
            if (version > VERSION_1 ||
                version == 0)
                throw new VersionException(this, version);
        }

        #endregion
    }
}
