/*
 * Shared reader for disk-monitor reports. After the common report block it reads a version byte of
 * 1 or 2, then a directory list block, and from version 2 a size-on-disk flag. It keeps the
 * version so derived readers can branch on the base layout.
 */
namespace ServerManager.Lib.Reports.DiskMonitors
{
    using System;
    using System.IO;

    using ServerManager.Lib.Templates.DiskMonitors;

    using ServerManagerLibrary;

    public abstract class BaseDirectoriesReportCfg : BaseReportCfg
    {
        #region Version History

        // 1 - Initial release.
        // V3.0 - Add CalculateSizeOnDisk.

        protected const byte BASE_VERSION_1 = 1;

        private const byte VERSION_2 = 2;

        #endregion

        #region Variables.

        /// <summary>
        /// Set once in the constructor and exposed read-only to derived classes through Version.
        /// </summary>
        private byte version = 0;

        public DirectoriesCfg DirectoriesCfg;

        public bool CalculateSizeOnDisk = false;

        #endregion

        #region Constructors.

        public BaseDirectoriesReportCfg(BinaryReader br) : base(br)
        {
            version = br.ReadByte();
            if (version > VERSION_2 ||
                version == 0)
                throw new VersionException(this, version);

            DirectoriesCfg = new DirectoriesCfg(br);

            // Version 1 streams end after the directory block, which leaves CalculateSizeOnDisk
            // false.
            if (version > BASE_VERSION_1)
            {
                CalculateSizeOnDisk = br.ReadBoolean();
            }
        }

        #endregion

        #region Properties.

        /// <summary>
        /// After construction this holds 1 or 2, because other values throw.
        /// </summary>
        protected byte Version
        {
            get { return version; }
        }

        #endregion
    }
}
