/*
 * Shared reader for event log reports. After the common report block it reads a version byte of 1
 * or 2, a date criteria block, a day and time block, and a counted list of repository log ids.
 * Version 2 adds counted lists of group ids and log names. Each count is a 16-bit unsigned prefix,
 * so a list holds at most 65535 entries, and a count of 0 leaves it empty.
 */
namespace ServerManager.Lib.Reports.LogMonitors
{
    using System;
    using System.Collections.Generic;
    using System.IO;

    using ServerManager.Lib.LogRepository;
    using ServerManager.Lib.Logs.Filters;
    using ServerManager.Lib.Schedules;

    using ServerManagerLibrary;

    public abstract class BaseEventLogReportCfg : BaseReportCfg
    {
        #region Version History

        // 1 - Initial release.
        // 2 - Added Logs.

        private const byte VERSION_1 = 1;
        private const byte VERSION_2 = 2;

        #endregion

        #region Variables.

        public DateCriteriaCfg DateCriteriaCfg;

        public DayTimeXCfg DayTimeXCfg;

        public List<RepositoryEventLogId> RepLogIds = new List<RepositoryEventLogId>();
        public List<RepositoryGroupId> RepGroupIds = new List<RepositoryGroupId>();

        public List<string> Logs = new List<string>();

        #endregion

        #region Constructors.

        public BaseEventLogReportCfg(BinaryReader br) : base(br)
        {
            byte version = br.ReadByte();
            if (version > VERSION_2 ||
                version == 0)
                throw new VersionException(this, version);

            // Both nested blocks come before the id lists and read their own bytes.
            DateCriteriaCfg = new DateCriteriaCfg(br);
            DayTimeXCfg = new DayTimeXCfg(br);

            UInt16 number = br.ReadUInt16();
            for (int i = 0; i < number; i++)
            {
                RepLogIds.Add(new RepositoryEventLogId(br));
            }

            // Version 1 streams end after the log ids, so RepGroupIds and Logs stay empty.
            if (version > VERSION_1)
            {
                number = br.ReadUInt16();
                for (int i = 0; i < number; i++)
                {
                    RepGroupIds.Add(new RepositoryGroupId(br));
                }

                number = br.ReadUInt16();
                for (int i = 0; i < number; i++)
                {
                    // Each name is read as a length-prefixed string.
                    Logs.Add(br.ReadString());
                }
            }
        }

        #endregion
    }
}
