/*
 * Reads an access permissions report in three steps: the shared directories block through the base
 * class, then this class's version byte, then a nested options block.
 */
namespace ServerManager.Lib.Reports.DiskMonitors.AccessPermissions
{
    using System;
    using System.IO;

    using ServerManager.Lib.Templates.DiskMonitors;

    using ServerManagerLibrary;

    public class AccessPermissionsReportCfg : BaseDirectoriesReportCfg
    {
        public AccessPermissionsOptionsCfg OptionsCfg;

        #region Version History

        private const byte VERSION_1 = 1;

        #endregion

        #region Constructors.

        public AccessPermissionsReportCfg(BinaryReader br) : base(br)
        {
            byte version = br.ReadByte();
            // Only version 1 is accepted here.
            if (version > VERSION_1 ||
                version == 0)
                throw new VersionException(this, version);

            // The nested block reads its own version byte, so the stream holds two version bytes
            // close together at this point.
            OptionsCfg = new AccessPermissionsOptionsCfg(br);
        }

        #endregion
    }
}
