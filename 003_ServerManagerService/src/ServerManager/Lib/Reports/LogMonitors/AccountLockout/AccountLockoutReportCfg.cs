/*
 * Reads an account lockout log report: the security event log block through the base class, then a
 * version byte that must be 1, then one show-all flag.
 */
namespace ServerManager.Lib.Reports.LogMonitors.AccountLockout
{
    using System;
    using System.IO;

    using ServerManagerLibrary;

    public class AccountLockoutReportCfg : BaseSecurityEventLogReportCfg
    {
        public bool ShowAll;

        #region Version History

        // 1 - Initial release.

        private const byte VERSION_1 = 1;

        #endregion

        #region Constructors.

        public AccountLockoutReportCfg(BinaryReader br)
            : base(br)
        {
            byte version = br.ReadByte();
            // A version of 0, or one above 1, throws before the flag is read.
            if (version > VERSION_1 ||
                version == 0)
                throw new VersionException(this, version);

            ShowAll = br.ReadBoolean();
        }

        #endregion
    }
}
