/*
 * Loads host configurations from hosts.dat into a dictionary keyed by id after the base has read
 * its group-assignment data, and exposes them as a name-sorted list.
 */
using ServerManager.Lib.Hosts;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace ServerManager.Lib.Dat
{
    public class HostsDat : BaseGroupAssignmentsDat
    {
        private const byte VERSION_1 = 1;

        public HostsDat()
            : this(null)
        {
        }

        private Dictionary<uint, HostCfg> items = new Dictionary<uint, HostCfg>();

        public HostsDat(string path)
        : base("hosts.dat", path)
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
                return DatFileTypes.HostsDat;
            }
        }

        protected override void SerializeIn(BinaryReader br)
        {
            // The base section comes first in the stream, so it must be read before the host
            // count.
            base.SerializeIn(br);

            items.Clear();
            int count = br.ReadInt32();
            for (int i = 0; i < count; i++)
            {
                HostCfg cfg = new HostCfg(br);
                // A repeated Id makes Dictionary.Add throw and stops the load; a count of zero
                // leaves the dictionary empty.
                items.Add(cfg.Id, cfg);
            }
        }

        public List<HostCfg> Items
        {
            get
            {
                return items.Values.OrderBy(
                    x => x.Name
                ).ToList();
            }
        }
    }
}
