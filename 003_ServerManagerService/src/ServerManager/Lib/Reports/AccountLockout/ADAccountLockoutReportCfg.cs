/*
 * Reads the lockout report's own settings from a binary stream after the shared report block, and
 * accepts layout versions 1 and 2.
 */
namespace ServerManager.Lib.Reports.AccountLockout
{
    using System;
    using System.IO;

    using ServerManagerLibrary;

    public class ADAccountLockoutReportCfg : BaseReportCfg
    {
        public bool AdEnabled = false;
        public UInt32 DirectoryServiceCfgId = 0;
        public bool HideErrorItems = false;

        #region Version History

        // 1 - Initial release. 

        private const byte VERSION_1 = 1;
        private const byte VERSION_2 = 2;

        #endregion

        #region Constructors.

        public ADAccountLockoutReportCfg(BinaryReader br) : base(br)
        {
            byte version = br.ReadByte();
            // A version of 0, or one above 2, throws before any field of this class is read.
            if (version > VERSION_2 ||
                version == 0)
                throw new VersionException(this, version);

            // Version 1 streams store no flag, so it defaults to true; version 2 streams store it
            // as one byte before the id.
            if (version > VERSION_1)
                AdEnabled = br.ReadBoolean();
            else
                AdEnabled = true;

            DirectoryServiceCfgId = br.ReadUInt32();
            HideErrorItems = br.ReadBoolean();
        }

        #endregion
    }
}
