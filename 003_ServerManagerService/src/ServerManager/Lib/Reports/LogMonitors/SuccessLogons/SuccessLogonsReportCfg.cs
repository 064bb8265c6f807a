/*
 * Reads a success logons report: the security event log block, then a version byte that must be 1,
 * then a show-count flag and a 32-bit unsigned Types value.
 */
namespace ServerManager.Lib.Reports.LogMonitors.SuccessLogons
{
    using System;
    using System.IO;

    using ServerManagerLibrary;

    public class SuccessLogonsReportCfg : BaseSecurityEventLogReportCfg
    {
        public bool ShowCount = false;
        public UInt32 Types = 0;

        #region Version History

        // 1 - Initial release.

        private const byte VERSION_1 = 1;

        #endregion

        #region Constructors.

        public SuccessLogonsReportCfg(BinaryReader br)
            : base(br)
        {
            byte version = br.ReadByte();
            if (version > VERSION_1 ||
                version == 0)
                throw new VersionException(this, version);

            ShowCount = br.ReadBoolean();
            // Four bytes are read and stored as they are, with no check on their value.
            Types = br.ReadUInt32();
        }

        #endregion
    }
}
