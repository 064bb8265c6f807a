/*
 * Holds SNMP server settings from snmpserver.dat as public fields with defaults, filled by
 * SerializeIn in a fixed order: flags, port, bind address, trap config id, an OID-to-text map,
 * then for version 2 and later a community set; version 1 files get a single public community.
 */
using System.Collections.Generic;
using System.IO;

namespace ServerManager.Lib.Dat
{
    public class SnmpServerDat : BaseDat
    {
        public bool Enabled = true;
        /// <summary>
        /// Port has no initializer, so it is 0 until a file is loaded.
        /// </summary>
        public ushort Port;
        public string BindAddress;
        public bool MonitorAll = true;
        public uint DefaultSnmpTrapCfgId;
        public bool DnsLookup = true;
        public Dictionary<string, string> Mappings = new Dictionary<string, string>();

        public SnmpServerDat()
            : this(null)
        {
        }

        public SnmpServerDat(string path)
        : base(
            "snmpserver.dat",
            path
        )
        {
        }

        public HashSet<string> Communities = new HashSet<string>();

        private byte VERSION_1 = 1;
        private byte VERSION_2 = 2;

        protected override byte Version
        {
            get
            {
                return VERSION_2;
            }
        }

        public override DatFileTypes FileType
        {
            get
            {
                return DatFileTypes.SnmpServerDat;
            }
        }

        protected override void SerializeIn(BinaryReader br)
        {
            Enabled = br.ReadBoolean();
            Port = br.ReadUInt16();
            BindAddress = br.ReadString();
            MonitorAll = br.ReadBoolean();
            DefaultSnmpTrapCfgId = br.ReadUInt32();
            DnsLookup = br.ReadBoolean();

            int count = br.ReadInt32();
            // Clearing after the count is read does not touch the stream; reloading replaces all
            // earlier mappings.
            Mappings.Clear();
            for (int i = 0; i < count; i++)
            {
                string oid = br.ReadString();
                string text = br.ReadString();

                // On a repeated OID the first text is kept and later ones are skipped, since Add
                // would otherwise throw.
                if (!Mappings.ContainsKey(oid))
                {
                    Mappings.Add(
                        oid,
                        text
                    );
                }
            }

            Communities.Clear();
            if (version > VERSION_1)
            {
                // Communities are cleared first, so loading again into the same instance drops
                // the earlier entries.
                count = br.ReadInt32();
                for (int i = 0; i < count; i++)
                {
                    string community = br.ReadString();
                    // Repeated communities collapse to one entry.
                    if (!Communities.Contains(community))
                    {
                        Communities.Add(community);
                    }
                }
            }
            else
            {
                // Version 1 files store no communities, so the set then holds only public.
                Communities.Add("public");
            }
        }
    }
}
