/*
 * Reads a new accounts report, which stores nothing beyond the security event log block and its
 * own version byte; that byte must be 1.
 */
namespace ServerManager.Lib.Reports.LogMonitors.NewAccounts
{
    using System;
    using System.IO;

    using ServerManagerLibrary;

    public class NewAccountsReportCfg : BaseSecurityEventLogReportCfg
    {
        #region Version History

        // 1 - Initial release.

        private const byte VERSION_1 = 1;

        #endregion

        #region Constructors.

        public NewAccountsReportCfg(BinaryReader br)
            : base(br)
        {
            byte version = br.ReadByte();
            if (version > VERSION_1 ||
                version == 0)
                throw new VersionException(this, version);
        }

        #endregion
    }
}
