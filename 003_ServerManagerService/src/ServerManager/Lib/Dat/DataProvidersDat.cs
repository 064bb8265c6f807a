/*
 * Reads the data provider file: the shared id block, a 32-bit count of DataProviderCfg records
 * stored by id, and, from format version 2, a trailing export flag. Items returns the records in
 * dictionary order without sorting.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ServerManager.Lib.Cfgs;
using ServerManager.Lib.Data;

namespace ServerManager.Lib.Dat
{
    public class DataProvidersDat : PkIdDat
    {
        private const byte VERSION_1 = 1;
        private const byte VERSION_2 = 2;

        public bool EvtExportEnabled = false;

        #region Constructors

        public DataProvidersDat() : this(null) { }

        public DataProvidersDat(string path) : base("dataproviders.dat", path) { }

        #endregion

        #region Property Methods

        protected override byte Version
        {
            get { return VERSION_2; }
        }

        public override DatFileTypes FileType
        {
            get { return DatFileTypes.DataProvidersDat; }
        }

        protected override void SerializeIn(BinaryReader br)
        {
            base.SerializeIn(br);

            items.Clear();
            int count = br.ReadInt32();
            for (int n = 0; n < count; n++)
            {
                DataProviderCfg cfg = new DataProviderCfg(br);
                items.Add(cfg.Id, cfg);
            }

            // This version is the header's format version set by ReadHeader, not the block version
            // PkIdDat reads. Version 1 files end before this byte, so EvtExportEnabled stays
            // false.
            if (version > VERSION_1)
                EvtExportEnabled = br.ReadBoolean();
        }
        #endregion

        #region Objects

        private Dictionary<uint, DataProviderCfg> items = new Dictionary<uint, DataProviderCfg>();
        public List<DataProviderCfg> Items
        {
            get { return items.Values.ToList(); } // Do not sort.  We get speed from associative array.
        }

        #endregion
    }
}
