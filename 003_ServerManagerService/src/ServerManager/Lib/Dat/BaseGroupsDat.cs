/*
 * Reads a hierarchical group file: after the shared id block comes a 16-bit count of group
 * records, each built by an overridable factory and stored by id. Once all are loaded, each
 * group's parent chain is walked, and a group whose chain is broken or circular is moved to the
 * top level.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ServerManager.Lib.Groups;

namespace ServerManager.Lib.Dat
{
    public abstract class BaseGroupsDat : PkIdDat
    {
        private const byte VERSION_1 = 1;

        #region Constructors

        public BaseGroupsDat(string fileName, string path = null)
            : base(fileName, path)
        {
        }

        protected BaseGroupsDat(BinaryReader br) : base(br) { }
        #endregion

        #region Property Methods

        protected override byte Version
        {
            get { return VERSION_1; }
        }

        protected override void SerializeIn(BinaryReader br)
        {
            lock (synchObject)
            {
                base.SerializeIn(br);

                items.Clear();
                ushort count = br.ReadUInt16();
                for (int n = 0; n < count; n++)
                {
                    // Derived readers can override CreateGroupCfg to read a richer record type;
                    // the layout after the count is whatever that factory consumes.
                    BaseGroupCfg cfg = CreateGroupCfg(br);
                    items.Add(cfg.Id, cfg);
                }

                // Remove bad parents.  This can happen when adding filter, moving filter to new
                // group, saving, then going back to the filter config and saving it.
                foreach (BaseGroupCfg cfg in items.Values)
                {
                    List<BaseGroupCfg> tmp = new List<BaseGroupCfg>();
                    if (IsParentCfgValid(cfg, tmp) == false)
                        cfg.ParentId = 0;
                }
            }
        }

        protected virtual BaseGroupCfg CreateGroupCfg(BinaryReader br) { return new BaseGroupCfg(br); }

        /// <summary>
        /// Walks up the parents, adding each visited parent to tmp. ParentId 0 ends a valid chain,
        /// while a self-parent, an unknown parent or an already visited parent fails. Example: with
        /// groups 1→2 and 2→1, checking 1 visits 2, then 1, then finds 2 already in tmp. So 1 gets
        /// ParentId 0, and 2 then checks as valid under 1.
        /// </summary>
        private bool IsParentCfgValid(BaseGroupCfg cfg, List<BaseGroupCfg> tmp)
        {
            if (cfg.ParentId == 0) return true;

            if (cfg.ParentId == cfg.Id) return false;

            if (items.ContainsKey(cfg.ParentId) == false) return false;

            BaseGroupCfg pcfg = items[cfg.ParentId];
            if (tmp.Contains(pcfg) == true) return false;

            tmp.Add(pcfg);

            return IsParentCfgValid(pcfg, tmp);
        }

        #endregion

        #region Objects

        protected Dictionary<uint, BaseGroupCfg> items = new Dictionary<uint, BaseGroupCfg>();
        public List<BaseGroupCfg> Items 
        { 
            get 
            {
                lock (synchObject)
                {
                    return items.Values.Select(i => i).ToList(); 
                }
            } 
        }

        #endregion

        #region Methods

        public List<BaseGroupCfg> GetChildren(uint id)
        {
            // Id 0 returns the top-level groups, sorted by name.
            return items.Values.Where(i => i.ParentId == id).OrderBy(i => i.Name).ToList();
        }

        #endregion
    }
}
