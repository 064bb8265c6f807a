/*
 * Loads filter configurations from filters.dat into a dictionary keyed by id, after the base reads
 * its group-assignment data from the same stream, and offers them as a name-sorted list or by id.
 */
using ServerManager.Lib.Filters;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace ServerManager.Lib.Dat
{
    public class FiltersDat : BaseGroupAssignmentsDat
    {
        private const byte VERSION_1 = 1;

        public FiltersDat()
            : this(null)
        {
        }

        private Dictionary<uint, FilterCfg> items = new Dictionary<uint, FilterCfg>();

        public FiltersDat(string path)
        : base("filters.dat", path)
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
                return DatFileTypes.FiltersDat;
            }
        }

        protected override void SerializeIn(BinaryReader br)
        {
            // The base part must be read first because it comes before the filter records in the
            // stream.
            base.SerializeIn(br);

            items.Clear();
            int count = br.ReadInt32();
            for (int i = 0; i < count; i++)
            {
                FilterCfg cfg = new FilterCfg(br);
                // Dictionary.Add throws on a repeated Id, so a file with duplicate ids fails to
                // load.
                items.Add(cfg.Id, cfg);
            }
        }

        public List<FilterCfg> Items
        {
            get
            {
                return items.Values.OrderBy(x => x.Name).ToList();
            }
        }

        public FilterCfg Get(uint id)
        {
            // Unknown ids give null.
            return items.ContainsKey(id) ? items[id] : null;
        }
    }
}
