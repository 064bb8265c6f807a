/*
 * Reads a date range setting with no version byte: a range byte, an hour count, then each Use flag
 * followed by its date stored as ticks.
 */
using ServerManagerLibrary;
using System;
using System.IO;

namespace ServerManager.Lib.Logs.Filters
{
    public class DateCriteriaCfg : Cfgs.BaseCfg
    {
        public DateTimeRanges Value;
        public ushort LastXHours;
        public bool UseAfter;
        public bool UseBefore;
        public DateTime After;
        public DateTime Before;

        public DateCriteriaCfg() { }

        public DateCriteriaCfg(BinaryReader br)
        {
            Value = (DateTimeRanges)br.ReadByte();
            LastXHours = br.ReadUInt16();
            UseAfter = br.ReadBoolean();
            // Both dates are read whatever their flags say, and out-of-range ticks throw.
            After = new DateTime(br.ReadInt64());
            UseBefore = br.ReadBoolean();
            Before = new DateTime(br.ReadInt64());
        }
    }
}
