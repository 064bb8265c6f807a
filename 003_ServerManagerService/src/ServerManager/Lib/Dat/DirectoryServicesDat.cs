/*
 * Reads directory service settings from directoryservices.dat: after the shared id block comes a
 * 32-bit count of DirectoryServiceCfg records, each stored by its id. A repeated id throws, and
 * the caught exception ends the load with the records read so far.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ServerManager.Lib.DirectoryServices;

namespace ServerManager.Lib.Dat
{
    public class DirectoryServicesDat : PkIdDat
    {
        private const byte VERSION_1 = 1;

        #region Constructors

        public DirectoryServicesDat() : this(null) { }

        public DirectoryServicesDat(string path) : base("directoryservices.dat", path) { }

        #endregion

        #region Property Methods

        protected override byte Version
        {
            get { return VERSION_1; }
        }

        public override DatFileTypes FileType
        {
            get { return DatFileTypes.DirectoryServicesDat; }
        }

        protected override void SerializeIn(BinaryReader br)
        {
            base.SerializeIn(br);

            items.Clear();
            int count = br.ReadInt32();
            for (int n = 0; n < count; n++)
            {
                DirectoryServiceCfg cfg = new DirectoryServiceCfg(br);
                items.Add(cfg.Id, cfg);
            }
        }

        #endregion

        #region Objects

        private Dictionary<uint, DirectoryServiceCfg> items = new Dictionary<uint, DirectoryServiceCfg>();
        public List<DirectoryServiceCfg> Items
        {
            // Returns a fresh copy of the values in dictionary order, with no sorting, unlike the
            // name-sorted lists of the action readers.
            get { return items.Values.ToList(); } // Do not sort.  We get speed from associative array.
        }

        #endregion
    }
}
