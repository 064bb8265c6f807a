using System;
using System.IO;

namespace ServerManagerLibrary
{
    /// <summary>
    /// A schedule that fires at a fixed frequency.
    /// </summary>
    [Serializable]
    public class FixedScheduleModel : BaseModel
    {
        public FrequencyTypes FrequencyType { get; set; } = FrequencyTypes.MinuteIncrements;
        public int EveryXMinutes { get; set; } = 1;
        public int EveryXSeconds { get; set; } = 30;
        public int EveryXHours { get; set; } = 1;
        /// <summary>The minute an hourly schedule fires at (not saved: the next time is counted from the hour).</summary>
        public int MinutesAfterTheHour { get; set; }
        public TimeOfDay TimeOfDay { get; set; } = new TimeOfDay();
        public DayOfWeek DayOfWeek { get; set; }
        public int DayOfMonth { get; set; } = 1;
        public DayTimeXModel DayTimeXModel { get; set; } = new DayTimeXModel();

        public FixedScheduleModel() { }
        public FixedScheduleModel(BinaryReader br) : base(br) { }

        /// <summary>
        /// The first time after now that the schedule fires. With fromLastTime the beat is counted
        /// from lastTime (every x minutes after it, skipping those already past), otherwise from
        /// now. E.g. every 5 minutes, last 10:00, now 10:12: 10:15 from the last time, 10:17 from
        /// now. A first run and a retry are timed the same way at a fixed frequency.
        /// </summary>
        public DateTime CalculateNextTime(DateTime now, DateTime lastTime, bool isFirstRun, bool isRetry, bool fromLastTime)
        {
            switch (FrequencyType)
            {
                case FrequencyTypes.Minute:
                case FrequencyTypes.Hourly:
                case FrequencyTypes.Daily:
                case FrequencyTypes.Weekly:
                case FrequencyTypes.Monthly:
                    // Calendar frequencies fall on fixed times, whatever the last run.
                    return CalculateNextTime(now);
                case FrequencyTypes.Second:
                    var seconds = TimeSpan.FromSeconds(Math.Max(1, EveryXSeconds));
                    return UpdateNextTimeForExclusion(fromLastTime && lastTime <= now && lastTime + seconds > now ? lastTime + seconds : now + seconds);
                case FrequencyTypes.MinuteIncrements:
                    var interval = TimeSpan.FromMinutes(Math.Max(1, EveryXMinutes));
                    if (!fromLastTime || lastTime > now)
                    {
                        return now + interval;
                    }
                    var next = lastTime + interval;
                    if (next <= now)
                    {
                        next = lastTime + TimeSpan.FromTicks(((now - lastTime).Ticks / interval.Ticks + 1) * interval.Ticks);
                    }
                    return next;
                default:
                    throw new NotSupportedException($"Frequency {FrequencyType} is not supported.");
            }
        }

        /// <summary>
        /// The first time after startTime that the schedule fires, outside the exclusions: every x
        /// seconds after it; every x minutes or hours counted from midnight; daily, weekly or
        /// monthly at TimeOfDay.
        /// </summary>
        public DateTime CalculateNextTime(DateTime startTime)
        {
            DateTime next;
            var day = startTime.Date;
            switch (FrequencyType)
            {
                case FrequencyTypes.Second:
                    next = startTime.AddSeconds(Math.Max(1, EveryXSeconds));
                    break;
                case FrequencyTypes.Minute:
                case FrequencyTypes.MinuteIncrements:
                case FrequencyTypes.Hourly:
                    var interval = FrequencyType == FrequencyTypes.Hourly ? TimeSpan.FromHours(Math.Max(1, EveryXHours)) : TimeSpan.FromMinutes(Math.Max(1, EveryXMinutes));
                    next = day + TimeSpan.FromTicks(((startTime - day).Ticks / interval.Ticks + 1) * interval.Ticks);
                    break;
                case FrequencyTypes.Daily:
                    next = day + TimeOfDay.TimeSpan;
                    if (next <= startTime)
                        next = next.AddDays(1);
                    break;
                case FrequencyTypes.Weekly:
                    next = day.AddDays(((int)DayOfWeek - (int)day.DayOfWeek + 7) % 7) + TimeOfDay.TimeSpan;
                    if (next <= startTime)
                        next = next.AddDays(7);
                    break;
                case FrequencyTypes.Monthly:
                    next = MonthDay(day.Year, day.Month) + TimeOfDay.TimeSpan;
                    if (next <= startTime)
                    {
                        var month = day.AddMonths(1);
                        next = MonthDay(month.Year, month.Month) + TimeOfDay.TimeSpan;
                    }
                    break;
                default:
                    throw new NotSupportedException($"Frequency {FrequencyType} is not supported.");
            }
            return UpdateNextTimeForExclusion(next);
        }

        /// <summary>DayOfMonth of that month, or its last day when the month is shorter.</summary>
        private DateTime MonthDay(int year, int month)
        {
            return new DateTime(year, month, Math.Min(Math.Max(1, DayOfMonth), DateTime.DaysInMonth(year, month)));
        }

        /// <summary>The time itself, or when it falls in an exclusion the first minute after it.</summary>
        public DateTime UpdateNextTimeForExclusion(DateTime nextTime) => SkipExclusion(DayTimeXModel, nextTime);

        /// <summary>
        /// Steps a minute at a time out of the exclusion, for at most a year of minutes in case the
        /// exclusion never ends.
        /// </summary>
        public static DateTime SkipExclusion(DayTimeXModel dayTimeXModel, DateTime nextTime)
        {
            if (dayTimeXModel == null)
                return nextTime;
            for (int i = 0; i < 525600 && dayTimeXModel.Contains(nextTime); i++)
                nextTime = nextTime.AddMinutes(1);
            return nextTime;
        }

        public override void SerializeIn(BinaryReader br)
        {
            base.SerializeIn(br);
            FrequencyType = (FrequencyTypes)br.ReadByte();
            EveryXMinutes = br.ReadInt32();
            EveryXSeconds = br.ReadInt32();
            EveryXHours = br.ReadInt32();
            TimeOfDay = new TimeOfDay(br);
            DayOfWeek = (DayOfWeek)br.ReadByte();
            DayOfMonth = br.ReadInt32();
            DayTimeXModel = new DayTimeXModel(br);
        }

        public override void SerializeOut(BinaryWriter bw)
        {
            base.SerializeOut(bw);
            bw.Write((byte)FrequencyType);
            bw.Write(EveryXMinutes);
            bw.Write(EveryXSeconds);
            bw.Write(EveryXHours);
            TimeOfDay.SerializeOut(bw);
            bw.Write((byte)DayOfWeek);
            bw.Write(DayOfMonth);
            DayTimeXModel.SerializeOut(bw);
        }

        public override string ToString()
        {
            switch (FrequencyType)
            {
                case FrequencyTypes.Second: return $"Every {EveryXSeconds} second(s)";
                case FrequencyTypes.Hourly: return $"Every {EveryXHours} hour(s)";
                case FrequencyTypes.Daily: return $"Daily at {TimeOfDay}";
                case FrequencyTypes.Weekly: return $"Weekly on {DayOfWeek} at {TimeOfDay}";
                case FrequencyTypes.Monthly: return $"Monthly on day {DayOfMonth} at {TimeOfDay}";
                default: return $"Every {EveryXMinutes} minute(s)";
            }
        }
    }
}
