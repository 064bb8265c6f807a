/*
 * Adds user filtering shared by the security event log reports. After the event log block it reads
 * a version byte that must be 1, an AD-users flag, and two counted lists of user names: included
 * users first, then excluded ones.
 */
namespace ServerManager.Lib.Reports.LogMonitors
{
    using System;
    using System.Collections.Generic;
    using System.IO;

    using ServerManagerLibrary;

    public abstract class BaseSecurityEventLogReportCfg : BaseEventLogReportCfg
    {
        public List<string> IncludeUsers = new List<string>();
        public List<string> ExcludeUsers = new List<string>();
        public bool OnlyShowADUsers = false;

        #region Version History

        // 1 - Initial release.

        private const byte VERSION_1 = 1;

        #endregion

        #region Constructors.

        public BaseSecurityEventLogReportCfg(BinaryReader br) : base(br)
        {
            byte version = br.ReadByte();
            if (version > VERSION_1 ||
                version == 0)
                throw new VersionException(this, version);

            OnlyShowADUsers = br.ReadBoolean();

            UInt16 number = br.ReadUInt16();
            // The counter is a UInt16 like the count, so it can reach any stored count up to
            // 65535.
            for (UInt16 count = 0; count < number; count++)
            {
                IncludeUsers.Add(br.ReadString());
            }

            // The excluded list follows the included list directly. For example, counts 2 and 0
            // read two names, then leave ExcludeUsers empty.
            number = br.ReadUInt16();
            for (UInt16 count = 0; count < number; count++)
            {
                ExcludeUsers.Add(br.ReadString());
            }
        }

        #endregion
    }
}
