/*
 * Reads a file of 64-bit id links into Items: a 32-bit key count, then for each key a 64-bit id, a
 * 32-bit value count and that many 64-bit values.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace ServerManager.Lib.Dat
{
    public abstract class BaseLinks64Dat : BaseDat
    {
        private const byte VERSION_1 = 1;

        public Dictionary<ulong, List<ulong>> Items = new Dictionary<ulong, List<ulong>>();

        protected BaseLinks64Dat(string fileName, string path = null)
			: base(fileName, path)
        {
        }

		protected override byte Version
		{
			get { return VERSION_1; }
		}

        protected override void SerializeIn(BinaryReader br)
        {
            Items.Clear();
            int keyCount = br.ReadInt32();
            for (int i = 0; i < keyCount; i++)
            {
                ulong keyId = br.ReadUInt64();
                int valueCount = br.ReadInt32();
                // Keys with zero values are read but not stored, so a missing key and an empty
                // link list look the same to callers.
                if (valueCount > 0)
                {
                    List<ulong> values = new List<ulong>();
                    for (int j = 0; j < valueCount; j++)
                        values.Add(br.ReadUInt64());
                    Items.Add(keyId, values);
                }
            }
        }

    }
}
