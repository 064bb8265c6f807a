/*
 * Loads schedule configurations from schedules.dat into an id-keyed dictionary after the base
 * reads its group-assignment data, and serves them as a name-sorted list or by id.
 */
using ServerManager.Lib.Schedules;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace ServerManager.Lib.Dat
{
    public class SchedulesDat : BaseGroupAssignmentsDat
    {
        private const byte VERSION_1 = 1;

        public SchedulesDat()
            : this(null)
        {
        }

        private Dictionary<uint, ScheduleCfg> items = new Dictionary<uint, ScheduleCfg>();

        public SchedulesDat(string path)
        : base("schedules.dat", path)
        {
        }

        protected override byte Version
        {
            get
            {
                return VERSION_1;
            }
        }

        public override DatFileTypes FileType
        {
            get
            {
                return DatFileTypes.SchedulesDat;
            }
        }

        protected override void SerializeIn(BinaryReader br)
        {
            // Base data precedes the schedule records in the stream, so this call must come first.
            base.SerializeIn(br);

            items.Clear();
            int count = br.ReadInt32();
            for (int i = 0; i < count; i++)
            {
                ScheduleCfg cfg = new ScheduleCfg(br);
                // Add throws on a repeated Id, which ends the load.
                items.Add(cfg.Id, cfg);
            }
        }

        public List<ScheduleCfg> Items
        {
            get
            {
                // Each call builds a new list, so callers may change it without touching the
                // dictionary.
                return items.Values.OrderBy(x => x.Name).ToList();
            }
        }

        public ScheduleCfg Get(uint id)
        {
            return items.ContainsKey(id) ? items[id] : null;
        }
    }
}
