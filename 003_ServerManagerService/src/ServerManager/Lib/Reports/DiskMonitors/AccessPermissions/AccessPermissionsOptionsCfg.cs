/*
 * Deserializes the display and filter options of an access permissions report from a binary
 * stream. Only layout version 1 is accepted. The fields are read one after another with no tags,
 * so the order of reads here must match the stored layout byte for byte.
 */
namespace ServerManager.Lib.Reports.DiskMonitors.AccessPermissions
{
    using System;
    using System.IO;

    using ServerManager.Lib.Cfgs;

    using ServerManagerLibrary;

    public class AccessPermissionsOptionsCfg : BaseCfg
    {
        #region Version History

        // 1 - Initial release. 

        private const byte VERSION_1 = 1;

        #endregion

        #region Variables.

        public bool HideRoot = false;
        public bool IncludeSubDirs = false;
        public bool IncludeFiles = false;
        public bool DetailSubDirsAndFiles = false;

        public bool AccessFlags = false;
        public bool AccessMask = false;
        public bool AccessType = false;
        public AccessMask AceMaskFilter = 0;

        public bool IncludeOwner = false;
        public bool ValidateADUser = false;
        public bool HideSystemAccount = false;
        public bool HideInstallerServiceAccount = false;
        public bool HideBuiltInAccounts = false;

        #endregion

        #region Constructors.

        public AccessPermissionsOptionsCfg(BinaryReader br)
        {
            byte version = br.ReadByte();
            // Any version other than 1, including 0, throws before any field is read.
            if (version != VERSION_1)
                throw new VersionException(this, version);

            // The four scope flags come first, one byte each.
            HideRoot = br.ReadBoolean();
            IncludeSubDirs = br.ReadBoolean();
            IncludeFiles = br.ReadBoolean();
            DetailSubDirsAndFiles = br.ReadBoolean();

            // The three column flags come next; the AccessMask flag is a plain boolean, separate
            // from the AccessMask type used by the filter below.
            AccessFlags = br.ReadBoolean();
            AccessMask = br.ReadBoolean();
            AccessType = br.ReadBoolean();
            // The filter is stored in four bytes and cast to the mask type; a value of 0 leaves it
            // at its default.
            AceMaskFilter = (AccessMask)br.ReadUInt32();

            // The five account options close the block, one byte each.
            IncludeOwner = br.ReadBoolean();
            ValidateADUser = br.ReadBoolean();
            HideSystemAccount = br.ReadBoolean();
            HideInstallerServiceAccount = br.ReadBoolean();
            HideBuiltInAccounts = br.ReadBoolean();
        }

        #endregion
    }
}
