/*
 * Loads action definitions from actions.dat into a dictionary keyed by action id. It reads them
 * after whatever base.SerializeIn reads, and serves them sorted by name or by id lookup.
 */
using System;
using System.Collections.Generic;
using System.IO;
using ServerManager.Lib.Actions;
using System.Linq;

namespace ServerManager.Lib.Dat
{
    public class ActionsDat : BaseGroupAssignmentsDat
    {
        private const byte VERSION_1 = 1;

        #region Constructors

        public ActionsDat() : this(null) { }
        
        public ActionsDat(string path) : base("actions.dat", path) { }

        #endregion

        #region Property Methods

        protected override byte Version
        {
            get { return VERSION_1; }
        }

        public override DatFileTypes FileType
        {
            get { return DatFileTypes.ActionsDat; }
        }

        protected override void SerializeIn(BinaryReader br)
        {
            base.SerializeIn(br);

            items.Clear();
            // A 32-bit record count follows the base data, and each ActionCfg reads its own bytes.
            // A repeated id makes Dictionary.Add throw, which ends the load.
            int count = br.ReadInt32();
            for (int n = 0; n < count; n++)
            {
                ActionCfg cfg = new ActionCfg(br);
                items.Add(cfg.Id, cfg);
            }
        }

        #endregion

        #region Objects

        private Dictionary<uint, ActionCfg> items = new Dictionary<uint, ActionCfg>();
        public List<ActionCfg> Items
        {
            // Builds a new list on each call, ordered by Name, so adding or removing entries in it
            // does not change the stored set.
            get { return items.Values.OrderBy(x => x.Name).ToList(); }
        }

        #endregion

        public ActionCfg Get(uint id)
        {
            // Unknown ids return null instead of throwing.
            if (!items.ContainsKey(id)) return null;
            return items[id];
        }
    }
}
