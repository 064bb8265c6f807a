/*
 * Loads report configurations from reports.dat into an id-keyed dictionary after the base's
 * group-assignment data, holding synchObject for the whole load so Items never reads a half-filled
 * dictionary.
 */
using ServerManager.Lib.Reports;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace ServerManager.Lib.Dat
{
    public class ReportsDat : BaseGroupAssignmentsDat
    {
        private const byte VERSION_1 = 1;

        public ReportsDat()
            : this(null)
        {
        }

        private Dictionary<uint, ReportCfg> items = new Dictionary<uint, ReportCfg>();

        public ReportsDat(string path)
        : base("reports.dat", path)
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
                return DatFileTypes.ReportsDat;
            }
        }

        protected override void SerializeIn(BinaryReader br)
        {
            lock (synchObject)
            {
                base.SerializeIn(br);

                items.Clear();
                // Unlike the other config files here, the record count is stored as an unsigned
                // 32-bit integer, so the stream layout must keep that width.
                uint count = br.ReadUInt32();
                for (uint i = 0; i < count; i++)
                {
                    ReportCfg cfg = new ReportCfg(br);
                    // A duplicate Id makes Add throw inside the lock; the lock is still released
                    // as the exception leaves the block.
                    items.Add(cfg.Id, cfg);
                }
            }
        }

        /// <summary>
        /// Returns a new list sorted by name; this read is taken under the lock.
        /// </summary>
        public List<ReportCfg> Items
        {
            get
            {
                lock (synchObject)
                {
                    return items.Values.OrderBy(x => x.Name).ToList();
                }
            }
        }
    }
}
