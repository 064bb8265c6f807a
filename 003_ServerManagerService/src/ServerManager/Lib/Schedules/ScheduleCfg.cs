using System;
using System.IO;
using ServerManager.Lib.Cfgs;
using ServerManager.Lib.Groups;
using ServerManagerLibrary;

namespace ServerManager.Lib.Schedules
{
    /// <summary>
    /// A schedule: the group-assignment record, then its own version byte, the schedule type
    /// byte and the settings of that type (fixed or range); other types carry no settings.
    /// </summary>
    public class ScheduleCfg : BaseGroupAssignmentCfg
    {
        private const byte VERSION_1 = 1;

        public ScheduleTypes Type;
        public FixedCfg FixedCfg;
        public RangeCfg RangeCfg;

        public ScheduleCfg(BinaryReader br) : base(br)
        {
            byte version = br.ReadByte();
            if ((version > VERSION_1) || (version == 0)) throw new Exception("ScheduleCfg: Invalid version");

            Type = (ScheduleTypes)br.ReadByte();
            switch (Type)
            {
                case ScheduleTypes.Fixed:
                    FixedCfg = new FixedCfg(br);
                    break;
                case ScheduleTypes.Range:
                    RangeCfg = new RangeCfg(br);
                    break;
            }
        }

        /// <summary>
        /// The frequency of whichever settings the type carries; the default value when neither.
        /// </summary>
        public FrequencyTypes FrequencyType
        {
            get
            {
                if (FixedCfg != null) return FixedCfg.FrequencyType;
                if (RangeCfg != null) return RangeCfg.FrequencyType;
                return default(FrequencyTypes);
            }
        }
    }

    /// <summary>
    /// Runs at fixed points: every X seconds, minutes or hours, or hourly, daily, weekly or
    /// monthly at a time of day, limited to the day/time windows.
    /// </summary>
    public class FixedCfg : BaseCfg
    {
        private const byte VERSION_1 = 1;

        public FrequencyTypes FrequencyType;
        public int EveryXSeconds;
        public int EveryXMinutes;
        public int EveryXHours;
        public int MinutesAfterTheHour;
        public TimeOfDay TimeOfDay;
        public DayOfWeek DayOfWeek;
        public int DayOfMonth;
        public DayTimeXCfg DayTimeXCfg;

        public FixedCfg(BinaryReader br)
        {
            byte version = br.ReadByte();
            if ((version > VERSION_1) || (version == 0)) throw new Exception("FixedCfg: Invalid version");

            // Every field is stored whatever the frequency, so the record has one length.
            FrequencyType = (FrequencyTypes)br.ReadByte();
            EveryXSeconds = br.ReadUInt16();
            EveryXMinutes = br.ReadUInt16();
            EveryXHours = br.ReadUInt16();
            MinutesAfterTheHour = br.ReadByte();
            byte hour = br.ReadByte();
            byte minute = br.ReadByte();
            TimeOfDay = new TimeOfDay(hour, minute);
            DayOfWeek = (DayOfWeek)br.ReadByte();
            DayOfMonth = br.ReadByte();
            DayTimeXCfg = new DayTimeXCfg(br);
        }
    }

    /// <summary>
    /// Runs every X minutes or hours, inside the day/time windows only.
    /// </summary>
    public class RangeCfg : BaseCfg
    {
        private const byte VERSION_1 = 1;

        public FrequencyTypes FrequencyType;
        public int EveryXMinutes;
        public int EveryXHours;
        public DayTimeXCfg DayTimeXCfg;

        public RangeCfg(BinaryReader br)
        {
            byte version = br.ReadByte();
            if ((version > VERSION_1) || (version == 0)) throw new Exception("RangeCfg: Invalid version");

            FrequencyType = (FrequencyTypes)br.ReadByte();
            EveryXMinutes = br.ReadUInt16();
            EveryXHours = br.ReadUInt16();
            DayTimeXCfg = new DayTimeXCfg(br);
        }
    }
}
