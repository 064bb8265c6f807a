/*
 * Holds a one-to-many map of 32-bit ids read from a file and answers queries both ways: the values
 * for given keys, and the keys that list a given value. The body is a key count followed by each
 * key, its value count and its values. Query results are new lists, so changing them does not
 * alter Items.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ServerManager.Lib.Cfgs;

namespace ServerManager.Lib.Dat
{
    public abstract class BaseLinksDat : BaseDat
    {
        private const byte VERSION_1 = 1;

        public Dictionary<uint, List<uint>> Items = new Dictionary<uint, List<uint>>();

        protected BaseLinksDat(string fileName, string path = null)
			: base(fileName, path)
        {
        }

		protected override byte Version
		{
			get { return VERSION_1; }
		}

        protected bool ContainsKeys(uint valueId)
        {
            return Items.SelectMany(i => i.Value, (i, n) => new { i, n }).Where(a => a.n == valueId).Select(a => a.i.Key).Count() > 0;
        }

        protected List<uint> GetKeys(uint valueId)
        {
            // Pairs each key with each of its values and keeps the keys whose value matches. A key
            // that lists the value twice appears twice here, unlike the array overload, which
            // applies Distinct. Example: {5:[1,2], 7:[2]} gives [5, 7] for value 2.
            return Items.SelectMany(i => i.Value, (i, n) => new { i, n }).Where(a => a.n == valueId).Select(a => a.i.Key).ToList();
        }

        protected List<uint> GetKeys(BasePkIdCfg[] valueCfgs)
        {
            List<uint> keys = new List<uint>();
            foreach (BasePkIdCfg valueCfg in valueCfgs)
            {
                IEnumerable<uint> ngrps = Items.SelectMany(i => i.Value, (i, n) => new { i, n }).Where(a => a.n == valueCfg.Id).Select(a => a.i.Key);
                keys.AddRange(ngrps);
            }
            return keys.Distinct().ToList();
        }

        protected List<uint> GetValues(uint keyId)
        {
            if (Items.ContainsKey(keyId))
                return Items[keyId].ToList();
            else
                return new List<uint>();
        }

        protected List<uint> GetValues(BasePkIdCfg[] keyCfgs)
        {
            List<uint> values = new List<uint>();
           
            foreach (BasePkIdCfg keyCfg in keyCfgs)
            {
                if(Items.ContainsKey(keyCfg.Id))
                    values.AddRange(Items[keyCfg.Id]);
            }
            
            // Merges the value lists of all the given keys and removes repeats. Keys absent from
            // Items add nothing, so for keys 5 and 7 above this yields [1, 2].
            return values.Distinct().ToList();
        }

        protected bool IsAssigned(uint keyId, uint valueId)
        {
            return Items.ContainsKey(keyId) && Items[keyId].Contains(valueId);
        }

        protected override void SerializeIn(BinaryReader br)
        {
            lock (synchObject)
            {
                Items.Clear();
                int keyCount = br.ReadInt32();
                for (int i = 0; i < keyCount; i++)
                {
                    uint keyId = br.ReadUInt32();
                    int valueCount = br.ReadInt32();
                    // Keys with no values are skipped, which matches GetValues returning an empty
                    // list for them.
                    if (valueCount > 0)
                    {
                        List<uint> values = new List<uint>();
                        for (int j = 0; j < valueCount; j++)
                            values.Add(br.ReadUInt32());
                        Items.Add(keyId, values);
                    }
                }
            }
        }
    }
}
