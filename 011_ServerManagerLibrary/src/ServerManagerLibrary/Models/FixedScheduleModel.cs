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

        public override void SerializeIn(BinaryReader br)
        {
            base.SerializeIn(br);
            FrequencyType = (FrequencyTypes)br.ReadByte();
            EveryXMinutes = br.ReadInt32();
        }

        public override void SerializeOut(BinaryWriter bw)
        {
            base.SerializeOut(bw);
            bw.Write((byte)FrequencyType);
            bw.Write(EveryXMinutes);
        }

        public override string ToString()
        {
            return $"{FrequencyType} {EveryXMinutes}";
        }
    }
}
