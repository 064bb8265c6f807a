using System;
using System.Collections.Generic;
using System.IO;
using ServerManager.Lib.Cfgs;

namespace ServerManager.Lib.Schedules
{
    /// <summary>
    /// Weekly windows (day, hour, minute to day, hour, minute): version byte, a 16-bit count, then
    /// the windows. An empty list means no window is set.
    /// </summary>
    public class DayTimeXCfg : BaseCfg
    {
        private const byte VERSION_1 = 1;

        public List<DayTimeXItemCfg> Items = new List<DayTimeXItemCfg>();

        public DayTimeXCfg(BinaryReader br)
        {
            byte version = br.ReadByte();
            if ((version > VERSION_1) || (version == 0)) throw new Exception("DayTimeXCfg: Invalid version");

            ushort count = br.ReadUInt16();
            for (ushort n = 0; n < count; n++)
                Items.Add(new DayTimeXItemCfg(br));
        }
    }

    /// <summary>
    /// One window, six bytes: begin day, hour, minute, then end day, hour, minute.
    /// </summary>
    public class DayTimeXItemCfg
    {
        public DayOfWeek BeginDay;
        public byte BeginHour;
        public byte BeginMinute;
        public DayOfWeek EndDay;
        public byte EndHour;
        public byte EndMinute;

        public DayTimeXItemCfg(BinaryReader br)
        {
            BeginDay = (DayOfWeek)br.ReadByte();
            BeginHour = br.ReadByte();
            BeginMinute = br.ReadByte();
            EndDay = (DayOfWeek)br.ReadByte();
            EndHour = br.ReadByte();
            EndMinute = br.ReadByte();
        }
    }
}
