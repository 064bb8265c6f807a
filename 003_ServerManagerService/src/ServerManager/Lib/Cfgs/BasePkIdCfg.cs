using System;
using System.IO;

namespace ServerManager.Lib.Cfgs
{
    /// <summary>
    /// A record keyed by a 32-bit id that also carries a name: version byte, id, name.
    /// </summary>
    public abstract class BasePkIdCfg : BaseCfg
    {
        private const byte VERSION_1 = 1;

        public uint Id;
        public string Name;

        protected BasePkIdCfg(BinaryReader br)
        {
            byte version = br.ReadByte();
            // Only version 1 is accepted.
            if ((version > VERSION_1) || (version == 0)) throw new Exception("BasePkIdCfg: Invalid version");

            Id = br.ReadUInt32();
            Name = br.ReadString();
        }
    }
}
