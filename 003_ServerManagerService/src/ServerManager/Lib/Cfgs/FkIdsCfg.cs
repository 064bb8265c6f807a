using System;
using System.Collections.Generic;
using System.IO;

namespace ServerManager.Lib.Cfgs
{
    /// <summary>
    /// A set of ids pointing at other records (actions, templates, groups, ...): version byte, a
    /// 32-bit count, then that many 32-bit ids.
    /// </summary>
    public class FkIdsCfg : BaseCfg
    {
        private const byte VERSION_1 = 1;

        public List<uint> Ids = new List<uint>();

        public FkIdsCfg()
        {
        }

        public FkIdsCfg(BinaryReader br)
        {
            byte version = br.ReadByte();
            if ((version > VERSION_1) || (version == 0)) throw new Exception("FkIdsCfg: Invalid version");

            int count = br.ReadInt32();
            for (int n = 0; n < count; n++)
                AddId(br.ReadUInt32());
        }

        /// <summary>
        /// Adds the id once; a repeated id is ignored, so the list stays a set.
        /// </summary>
        public void AddId(uint id)
        {
            if (!Ids.Contains(id))
                Ids.Add(id);
        }
    }
}
