/*
 * Defines the readers for the auto-config group file and the auto-config file. The group reader
 * only supplies its file name and type tag to the shared group logic. The config reader reads the
 * base data, then a list of AutoConfigCfg records keyed by id, and returns them sorted by name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ServerManager.Lib.AutoConfigs;

namespace ServerManager.Lib.Dat
{
    public class AutoConfigGroupsDat : BaseGroupsDat
    {
        #region Constructors

        public AutoConfigGroupsDat() : this(null) { }

        public AutoConfigGroupsDat(string path) : base("autoconfiggroups.dat", path) { }

        #endregion

        #region Property Methods

        public override DatFileTypes FileType
        {
            get { return DatFileTypes.AutoConfigGroupsDat; }
        }

        #endregion
    }

    public class AutoConfigsDat : BaseGroupAssignmentsDat
    {
        private const byte VERSION_1 = 1;

        #region Constructors

        public AutoConfigsDat() : this(null) { }

        public AutoConfigsDat(string path) : base("autoconfigs.dat", path) { }

        #endregion

        #region Property Methods

        protected override byte Version
        {
            get { return VERSION_1; }
        }

        public override DatFileTypes FileType
        {
            get { return DatFileTypes.AutoConfigsDat; }
        }

        protected override void SerializeIn(BinaryReader br)
        {
            base.SerializeIn(br);

            items.Clear();
            // The count here is an unsigned 32-bit value. Records follow back to back, each
            // consumed by the AutoConfigCfg constructor, and a duplicate id throws from
            // Dictionary.Add.
            uint count = br.ReadUInt32();
            for (uint n = 0; n < count; n++)
            {
                AutoConfigCfg cfg = new AutoConfigCfg(br);
                items.Add(cfg.Id, cfg);
            }
        }

        #endregion

        #region Objects

        private Dictionary<uint, AutoConfigCfg> items = new Dictionary<uint, AutoConfigCfg>();
        public List<AutoConfigCfg> Items
        {
            get { return items.Values.OrderBy(x => x.Name).ToList(); }
        }

        #endregion

    }
}
