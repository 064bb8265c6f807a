/*
 * Reads an object access report: the security event log block, then a version byte that must be 1,
 * then a show-count flag, a one-byte grouping and a 32-bit filter id.
 */
namespace ServerManager.Lib.Reports.LogMonitors.ObjectAccess
{
    using System;
    using System.IO;

    using ServerManagerLibrary;

    public class ObjectAccessReportCfg : BaseSecurityEventLogReportCfg
    {
        public bool ShowCount = false;
        public ObjectAccessReportModel.GroupBy GroupBy;
        public UInt32 FilterId = 0;

        #region Version History

        // 1 - Initial release.

        private const byte VERSION_1 = 1;

        #endregion

        #region Constructors.

        public ObjectAccessReportCfg(BinaryReader br)
            : base(br)
        {
            byte version = br.ReadByte();
            if (version > VERSION_1 ||
                version == 0)
                throw new VersionException(this, version);

            ShowCount = br.ReadBoolean();
            // The grouping is one byte cast to the nested GroupBy enum, and undefined values are
            // kept as they are.
            GroupBy = (ObjectAccessReportModel.GroupBy)br.ReadByte();
            // Read last; a value of 0 is stored as it is.
            FilterId = br.ReadUInt32();
        }

        #endregion
    }
}
