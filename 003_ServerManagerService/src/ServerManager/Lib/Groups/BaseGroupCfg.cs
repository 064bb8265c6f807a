using System;
using System.IO;
using ServerManager.Lib.Cfgs;

namespace ServerManager.Lib.Groups
{
    /// <summary>
    /// One node of a group tree: id and name, then its own version byte and the parent id (0 for
    /// a root group). ParentId is writable because BaseGroupsDat moves groups with a broken parent
    /// chain to the root.
    /// </summary>
    public class BaseGroupCfg : BasePkIdCfg
    {
        private const byte VERSION_1 = 1;

        public uint ParentId;

        public BaseGroupCfg(BinaryReader br) : base(br)
        {
            byte version = br.ReadByte();
            if ((version > VERSION_1) || (version == 0)) throw new Exception("BaseGroupCfg: Invalid version");

            ParentId = br.ReadUInt32();
        }
    }
}
