using System;
using System.Collections.Generic;
using System.IO;

namespace ServerManagerLibrary
{
    /// <summary>Which entry of a collapsed run of matches a report shows.</summary>
    public enum CollapseOrderTypes : byte
    {
        FirstEvent = 0,
        LastEvent = 1,
        ASC = FirstEvent,
        DESC = LastEvent,
    }

    /// <summary>
    /// A report's frequency rule for one of its filters: entries the filter matches are shown
    /// only when at least Count of them fall within Value Units of each other, and then as one
    /// entry (the first or last of the run, CollapseOrder) that carries the run's count.
    /// </summary>
    [Serializable]
    public class FrequencyRuleModel : BaseModel
    {
        public uint FilterId { get; set; }
        public bool Enabled { get; set; }
        public int Count { get; set; } = 2;
        public int Value { get; set; } = 1;
        public ClearFrequencyUnits Units { get; set; } = ClearFrequencyUnits.Minutes;
        public CollapseOrderTypes CollapseOrder { get; set; }

        public FrequencyRuleModel() { }
        public FrequencyRuleModel(BinaryReader br) : base(br) { }

        public TimeSpan Duration => new FrequencyThresholdModel { Value = Value, Units = Units }.Duration;

        public override void SerializeIn(BinaryReader br)
        {
            base.SerializeIn(br);
            FilterId = br.ReadUInt32();
            Enabled = br.ReadBoolean();
            Count = br.ReadInt32();
            Value = br.ReadInt32();
            Units = (ClearFrequencyUnits)br.ReadByte();
            CollapseOrder = (CollapseOrderTypes)br.ReadByte();
        }

        public override void SerializeOut(BinaryWriter bw)
        {
            base.SerializeOut(bw);
            bw.Write(FilterId);
            bw.Write(Enabled);
            bw.Write(Count);
            bw.Write(Value);
            bw.Write((byte)Units);
            bw.Write((byte)CollapseOrder);
        }
    }

    /// <summary>A log report whose filters may have frequency rules.</summary>
    public interface IStandardLogReportModel
    {
        FrequencyRuleModel GetFrequencyRuleModel(uint filterId);
    }

    /// <summary>
    /// The matches of a report filter held back by its frequency rule. HandleEntry adds a match
    /// to the current run (a run ends when a match comes later than the rule's time after the
    /// run's first); once the run holds Count matches it is released as one entry, and the run
    /// starts again. GetFirst and GetLast give the rest at the end, when it reached the count.
    /// </summary>
    public class FrequencyRuleCache<T> where T : BaseEntry
    {
        private readonly List<T> run = new List<T>();

        public FrequencyRuleModel Model { get; }

        public FrequencyRuleCache(FrequencyRuleModel model)
        {
            Model = model;
        }

        /// <summary>The collapsed entry when the match completes a run, else null (held back).</summary>
        public T HandleEntry(T entry)
        {
            if (run.Count > 0 && (entry.DateTime - run[0].DateTime).Duration() > Model.Duration)
            {
                run.Clear();
            }
            run.Add(entry);
            if (run.Count < Math.Max(1, Model.Count))
            {
                return null;
            }
            var collapsed = Model.CollapseOrder == CollapseOrderTypes.FirstEvent ? GetFirst() : GetLast();
            run.Clear();
            return collapsed;
        }

        public T GetFirst() => Collapse(0);

        public T GetLast() => Collapse(run.Count - 1);

        private T Collapse(int index)
        {
            if (run.Count == 0 || run.Count < Math.Max(1, Model.Count))
            {
                return null;
            }
            var entry = run[index];
            entry.Count = run.Count;
            return entry;
        }
    }
}
