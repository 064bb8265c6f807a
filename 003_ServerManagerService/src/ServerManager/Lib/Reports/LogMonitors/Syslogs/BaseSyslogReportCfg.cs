/*
 * Shared reader for syslog reports, in the same layout as the event log base but without the log
 * name list. After the common report block it reads a version byte of 1 or 2, a date criteria
 * block, a day and time block, and a 16-bit counted list of repository syslog ids. From version 2
 * it also reads a counted list of group ids.
 */
namespace ServerManager.Lib.Reports.LogMonitors.Syslogs
{
    using System;
    using System.Collections.Generic;
    using System.IO;

    using ServerManager.Lib.LogRepository;
    using ServerManager.Lib.Logs.Filters;
    using ServerManager.Lib.Schedules;

    using ServerManagerLibrary;

    public abstract class BaseSyslogReportCfg : BaseReportCfg
    {
        #region Version History

        // 1 - Initial release.
        // 2 - Added Repository Syslog.

        private const byte VERSION_1 = 1;
        private const byte VERSION_2 = 2;

        #endregion

        #region Variables.

        public DateCriteriaCfg DateCriteriaCfg;

        public DayTimeXCfg DayTimeXCfg;

        /// <summary>
        /// Initialized here, so it is empty when the stored count is 0.
        /// </summary>
        public List<RepositorySyslogId> RepLogIds = new List<RepositorySyslogId>();
        /// <summary>
        /// Stays empty for version 1 streams, which store no group ids.
        /// </summary>
        public List<RepositoryGroupId> RepGroupIds = new List<RepositoryGroupId>();

        #endregion

        #region Constructors.

        public BaseSyslogReportCfg(BinaryReader br) : base(br)
        {
            byte version = br.ReadByte();
            if (version > VERSION_2 ||
                version == 0)
                throw new VersionException(this, version);

            DateCriteriaCfg = new DateCriteriaCfg(br);
            DayTimeXCfg = new DayTimeXCfg(br);

            // Up to 65535 ids, each read by its own constructor in stored order.
            UInt16 number = br.ReadUInt16();
            for (int i = 0; i < number; i++)
            {
                RepLogIds.Add(new RepositorySyslogId(br));
            }

            // Version 1 streams end after the syslog ids.
            if (version > VERSION_1)
            {
                number = br.ReadUInt16();
                for (int i = 0; i < number; i++)
                {
                    RepGroupIds.Add(new RepositoryGroupId(br));
                }
            }
        }

        #endregion
    }
}
