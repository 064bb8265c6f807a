/*
 * Reads a list of network names and, from version 2 on, a list of exclusions. Two-character
 * entries that end in '$' are rewritten with ':' in place of the '$'.
 */
using System.Collections.Generic;
using System.IO;

namespace ServerManager.Lib.IO
{
    public class NetNamesCfg : Cfgs.BaseCfg
    {
        public List<string> NetNames = new List<string>();
        public List<string> Exclusions = new List<string>();
        public bool ScanAllDiskShares;

        const byte VERSION_1 = 1;
        const byte VERSION_2 = 2;

        public NetNamesCfg(BinaryReader br)
        {
            byte version = br.ReadByte();

            // Versions 1 and 2 are accepted; any other value throws VersionException.
            if (version > VERSION_2 || version == 0)
                throw new ServerManagerLibrary.VersionException(this, version);

            ScanAllDiskShares = br.ReadBoolean();


            // The byte count limits NetNames to 255 entries per record, while exclusions use a
            // UInt16 count.
            byte count = br.ReadByte();

            for (byte i = 0; i < count; i++)
            {
                string volume = br.ReadString();

                // For example "C$" becomes "C:", while longer names such as "data$" stay
                // unchanged.
                if (volume.Length == 2 && volume.EndsWith("$"))
                    volume = volume.Replace("$", ":");

                NetNames.Add(volume);
            }

            if(version > VERSION_1)
            {
                ushort exclusions = br.ReadUInt16();

                for (ushort i = 0; i < exclusions; i++)
                {
                    string exclusion = br.ReadString();

                    if (exclusion.Length == 2 && exclusion.EndsWith("$"))
                        exclusion = exclusion.Replace("$", ":");

                    Exclusions.Add(exclusion);
                }
            }
        }
    }
}
