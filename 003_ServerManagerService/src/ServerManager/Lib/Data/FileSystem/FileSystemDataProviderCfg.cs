using System;
using System.IO;

namespace ServerManager.Lib.Data.FileSystem
{
    /// <summary>
    /// Log repository in a folder: version byte, the folder path and whether text is written as
    /// Unicode.
    /// </summary>
    public class FileSystemDataProviderCfg : BaseDataProviderCfg
    {
        private const byte VERSION_1 = 1;

        public string Path;
        public bool Unicode;

        public FileSystemDataProviderCfg(BinaryReader br)
        {
            byte version = br.ReadByte();
            if ((version > VERSION_1) || (version == 0)) throw new Exception("FileSystemDataProviderCfg: Invalid version");

            Path = br.ReadString();
            Unicode = br.ReadBoolean();
        }

        public override DataProviderTypes Type
        {
            get { return DataProviderTypes.FileSystem; }
        }
    }
}
