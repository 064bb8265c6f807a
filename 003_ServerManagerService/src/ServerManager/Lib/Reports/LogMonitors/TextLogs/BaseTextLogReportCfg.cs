/*
 * Shared reader for text log reports. After the common report block it reads a version byte that
 * must be 1, a date criteria block, a day and time block, and a 16-bit counted list of repository
 * text log ids.
 */
namespace ServerManager.Lib.Reports.LogMonitors.TextLogs
{
    using System;
    using System.Collections.Generic;
    using System.IO;

    using ServerManager.Lib.LogRepository;
    using ServerManager.Lib.Logs.Filters;
    using ServerManager.Lib.Schedules;

    using ServerManagerLibrary;

    public abstract class BaseTextLogReportCfg : BaseReportCfg
    {
        #region Version History

        // 1 - Initial release.

        private const byte VERSION_1 = 1;

        #endregion

        #region Variables.

        public DateCriteriaCfg DateCriteriaCfg;

        public DayTimeXCfg DayTimeXCfg;

        public List<RepositoryTextLogId> RepLogIds = new List<RepositoryTextLogId>();

        #endregion

        #region Constructors.

        public BaseTextLogReportCfg(BinaryReader br) : base(br)
        {
            byte version = br.ReadByte();
            if (version > VERSION_1 ||
                version == 0)
                throw new VersionException(this, version);

            // Both nested blocks read their own bytes and must come before the id list.
            DateCriteriaCfg = new DateCriteriaCfg(br);
            DayTimeXCfg = new DayTimeXCfg(br);

            // A count of 0 leaves RepLogIds empty; at most 65535 ids can be stored.
            UInt16 number = br.ReadUInt16();
            for (int i = 0; i < number; i++)
            {
                RepLogIds.Add(new RepositoryTextLogId(br));
            }
        }

        #endregion
    }
}
