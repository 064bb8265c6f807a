/*
 * Reads the block that starts the body of id-keyed dat files: a version byte that must be 1, and a
 * 32-bit id that is read and not kept. Derived readers call this first.
 */
using System;
using System.IO;
using ServerManager.Lib.Cfgs;

namespace ServerManager.Lib.Dat
{
    public abstract class PkIdDat : BaseDat
    {
        private byte VERSION_1 = 1;

        #region Constructors

        protected PkIdDat(string fileName, string path = null) : base(fileName, path) { }

        protected PkIdDat(BinaryReader br) : base(br) { }
        #endregion

        #region Property Methods

        protected override void SerializeIn(BinaryReader br)
        {
            byte version = br.ReadByte();
            if ((version > VERSION_1) || (version == 0)) throw new Exception("PkIdDat: Invalid version");

            uint id = br.ReadUInt32();
        }

        #endregion
    }
}
