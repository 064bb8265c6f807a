using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace ServerManagerLibrary
{
    /// <summary>
    /// How a schedule places its runs: at a fixed frequency, spread over a range, or driven by
    /// events (real time). The other spellings are aliases.
    /// </summary>
    public enum ScheduleTypes : byte
    {
        None = 0,
        Fixed = 1,
        Range = 2,
        RealTime = 3,
        /// <summary>Runs only while the monitor's status is being watched.</summary>
        OnStatusMonitoring = 4,

        Basic = Fixed,
    }

    /// <summary>
    /// A time of day, to the minute.
    /// </summary>
    [Serializable]
    public class TimeOfDay : BaseModel
    {
        public int Hour { get; set; }
        public int Minute { get; set; }

        public TimeOfDay() { }
        public TimeOfDay(BinaryReader br) : base(br) { }

        public TimeOfDay(int hour, int minute = 0)
        {
            Hour = hour;
            Minute = minute;
        }

        public TimeSpan TimeSpan => new TimeSpan(Hour, Minute, 0);

        public long Ticks => TimeSpan.Ticks;

        public override void SerializeIn(BinaryReader br)
        {
            base.SerializeIn(br);
            Hour = br.ReadByte();
            Minute = br.ReadByte();
        }

        public override void SerializeOut(BinaryWriter bw)
        {
            base.SerializeOut(bw);
            bw.Write((byte)Hour);
            bw.Write((byte)Minute);
        }

        public override string ToString()
        {
            return $"{Hour:00}:{Minute:00}";
        }
    }

    /// <summary>
    /// One excluded period: on Day, from Start to End (End at or before Start reaches midnight).
    /// </summary>
    [Serializable]
    public class DayTimeXItemModel : BaseModel
    {
        public DayOfWeek Day { get; set; }
        public TimeOfDay Start { get; set; } = new TimeOfDay();
        public TimeOfDay End { get; set; } = new TimeOfDay();

        public DayTimeXItemModel() { }
        public DayTimeXItemModel(BinaryReader br) : base(br) { }

        /// <summary>The 2018 edition's names of Day, Start and End; EndDay is kept only in memory (a period ends on its own day).</summary>
        public DayOfWeek BeginDay { get => Day; set => Day = value; }
        public int BeginHour { get => Start.Hour; set => Start.Hour = value; }
        public int BeginMinute { get => Start.Minute; set => Start.Minute = value; }
        public DayOfWeek EndDay { get; set; }
        public int EndHour { get => End.Hour; set => End.Hour = value; }
        public int EndMinute { get => End.Minute; set => End.Minute = value; }
        public DayTimeXItemModel(DayTimeXItemModel model)
        {
            Day = model.Day;
            Start = new TimeOfDay(model.Start.Hour, model.Start.Minute);
            End = new TimeOfDay(model.End.Hour, model.End.Minute);
        }

        public long StartTicks => Start.Ticks;
        public long EndTicks => End.Ticks > Start.Ticks ? End.Ticks : TimeSpan.TicksPerDay;

        public bool Contains(DateTime dt)
        {
            var t = dt.TimeOfDay.Ticks;
            return dt.DayOfWeek == Day && t >= StartTicks && t < EndTicks;
        }

        public override void SerializeIn(BinaryReader br)
        {
            base.SerializeIn(br);
            Day = (DayOfWeek)br.ReadByte();
            Start = new TimeOfDay(br);
            End = new TimeOfDay(br);
        }

        public override void SerializeOut(BinaryWriter bw)
        {
            base.SerializeOut(bw);
            bw.Write((byte)Day);
            Start.SerializeOut(bw);
            End.SerializeOut(bw);
        }
    }

    /// <summary>
    /// Day and time exclusions: the periods of the week in which nothing runs. Contains is true
    /// inside an exclusion.
    /// </summary>
    [Serializable]
    public class DayTimeXModel : BaseModel
    {
        public List<DayTimeXItemModel> Items { get; set; } = new List<DayTimeXItemModel>();

        public DayTimeXModel() { }
        public DayTimeXModel(BinaryReader br) : base(br) { }

        public void Add(DayTimeXItemModel item, bool isDirty)
        {
            Items.Add(item);
            IsDirty |= isDirty;
        }

        public bool Contains(DateTime dt) => Items.Any(i => i.Contains(dt));

        /// <summary>Same as Contains: the time falls in an exclusion.</summary>
        public bool IsMatch(DateTime dt) => Contains(dt);

        /// <summary>The excluded ticks of one weekday, overlaps counted once.</summary>
        public long GetDayExclusionTicks(DayOfWeek day)
        {
            long total = 0;
            long end = 0;
            foreach (var item in Items.Where(i => i.Day == day).OrderBy(i => i.StartTicks))
            {
                var start = Math.Max(item.StartTicks, end);
                if (item.EndTicks > start)
                {
                    total += item.EndTicks - start;
                    end = item.EndTicks;
                }
            }
            return total;
        }

        /// <summary>The excluded ticks from dt to the end of its day.</summary>
        public long GetExclusionTicksToday(DateTime dt)
        {
            long total = 0;
            long end = dt.TimeOfDay.Ticks;
            foreach (var item in Items.Where(i => i.Day == dt.DayOfWeek).OrderBy(i => i.StartTicks))
            {
                var start = Math.Max(item.StartTicks, end);
                if (item.EndTicks > start)
                {
                    total += item.EndTicks - start;
                    end = item.EndTicks;
                }
            }
            return total;
        }

        /// <summary>The excluded ticks of the day the given number of days after today.</summary>
        public long GetNextDayExclusionTicks(int days) => GetDayExclusionTicks(DateTime.Today.AddDays(days).DayOfWeek);

        /// <summary>The excluded ticks of a whole week.</summary>
        public long ExclusionTicksNext7Days => Enum.GetValues(typeof(DayOfWeek)).Cast<DayOfWeek>().Sum(d => GetDayExclusionTicks(d));

        public override void SerializeIn(BinaryReader br)
        {
            base.SerializeIn(br);
            Items = new List<DayTimeXItemModel>();
            for (int i = br.ReadInt32(); i > 0; i--)
                Items.Add(new DayTimeXItemModel(br));
        }

        public override void SerializeOut(BinaryWriter bw)
        {
            base.SerializeOut(bw);
            bw.Write(Items.Count);
            foreach (var item in Items)
                item.SerializeOut(bw);
        }

        public override string ToString()
        {
            return string.Join(", ", Items.Select(i => $"{i.Day} {i.Start}-{i.End}"));
        }
    }

    /// <summary>
    /// A monitor's last day/time exclusion change, kept by the monitors object so that entering or
    /// leaving an exclusion is logged once.
    /// </summary>
    public class DayTimeXState
    {
        public bool InExclusion { get; set; }
        public DateTime? ChangedAt { get; set; }
    }

    /// <summary>
    /// A schedule that spreads the runs of all its monitors evenly over each period (minutes,
    /// hours, a day or a week), outside the exclusions.
    /// </summary>
    [Serializable]
    public class ScheduleRangeModel : BaseModel
    {
        public FrequencyTypes FrequencyType { get; set; } = FrequencyTypes.Minute;
        public int EveryXMinutes { get; set; } = 5;
        public int EveryXHours { get; set; } = 1;
        public DayTimeXModel DayTimeXModel { get; set; } = new DayTimeXModel();

        public ScheduleRangeModel() { }
        public ScheduleRangeModel(BinaryReader br) : base(br) { }

        public TimeSpan Interval
        {
            get
            {
                switch (FrequencyType)
                {
                    case FrequencyTypes.Hourly: return TimeSpan.FromHours(Math.Max(1, EveryXHours));
                    case FrequencyTypes.Daily: return TimeSpan.FromDays(1);
                    case FrequencyTypes.Weekly: return TimeSpan.FromDays(7);
                    default: return TimeSpan.FromMinutes(Math.Max(1, EveryXMinutes));
                }
            }
        }

        /// <summary>One period after startTime, moved past any exclusion.</summary>
        public DateTime CalculateNextTime(DateTime startTime)
        {
            return FixedScheduleModel.SkipExclusion(DayTimeXModel, startTime + Interval);
        }

        public string ConfigurationString()
        {
            switch (FrequencyType)
            {
                case FrequencyTypes.Hourly: return $"Range every {EveryXHours} hour(s)";
                case FrequencyTypes.Daily: return "Range daily";
                case FrequencyTypes.Weekly: return "Range weekly";
                default: return $"Range every {EveryXMinutes} minute(s)";
            }
        }

        public override void SerializeIn(BinaryReader br)
        {
            base.SerializeIn(br);
            FrequencyType = (FrequencyTypes)br.ReadByte();
            EveryXMinutes = br.ReadInt32();
            EveryXHours = br.ReadInt32();
            DayTimeXModel = new DayTimeXModel(br);
        }

        public override void SerializeOut(BinaryWriter bw)
        {
            base.SerializeOut(bw);
            bw.Write((byte)FrequencyType);
            bw.Write(EveryXMinutes);
            bw.Write(EveryXHours);
            DayTimeXModel.SerializeOut(bw);
        }
    }

    /// <summary>
    /// A real-time schedule: the monitor runs on events, and is polled every EveryXMinutes minutes
    /// besides (its fixed schedule).
    /// </summary>
    [Serializable]
    public class ScheduleRealTimeModel : BaseModel
    {
        public int EveryXMinutes { get; set; } = 1;
        public DayTimeXModel DayTimeXModel { get; set; } = new DayTimeXModel();

        public ScheduleRealTimeModel() { }
        public ScheduleRealTimeModel(BinaryReader br) : base(br) { }

        public FixedScheduleModel GetFixedScheduleModel()
        {
            return new FixedScheduleModel { FrequencyType = FrequencyTypes.Minute, EveryXMinutes = EveryXMinutes, DayTimeXModel = DayTimeXModel };
        }

        public DateTime CalculateNextTime(DateTime startTime) => GetFixedScheduleModel().CalculateNextTime(startTime);

        public override void SerializeIn(BinaryReader br)
        {
            base.SerializeIn(br);
            EveryXMinutes = br.ReadInt32();
            DayTimeXModel = new DayTimeXModel(br);
        }

        public override void SerializeOut(BinaryWriter bw)
        {
            base.SerializeOut(bw);
            bw.Write(EveryXMinutes);
            DayTimeXModel.SerializeOut(bw);
        }
    }
}
