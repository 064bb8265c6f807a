using System.Collections.Generic;
using System.IO;
using System.Linq;
using ServerManagerLibrary;
using ServerManagerWindowsLibrary;

namespace ServerManagerService
{
    /// <summary>
    /// Links between 32-bit ids, each key owning a list of values; lookups work in both directions.
    /// Changes are saved when the caller asks for it.
    /// </summary>
    public abstract class BaseLinksDat : BaseDat
    {
        private const byte VERSION_1 = 1;

        public Dictionary<uint, List<uint>> Items = new Dictionary<uint, List<uint>>();

        protected BaseLinksDat(string fileName) : base(fileName, true)
        {
        }

        protected override byte Version
        {
            get { return VERSION_1; }
        }

        /// <summary>A copy of all the links, as the console gets them.</summary>
        public AssignmentsModel AssignmentsModel
        {
            get
            {
                var model = new AssignmentsModel();
                lock (synchObject)
                {
                    foreach (var item in Items)
                        model.Links.Add(item.Key, item.Value.ToList());
                }
                return model;
            }
        }

        /// <summary>True when any key lists valueId.</summary>
        protected bool ContainsKeys(uint valueId)
        {
            lock (synchObject)
            {
                return Items.Any(i => i.Value.Contains(valueId));
            }
        }

        /// <summary>The keys that list valueId.</summary>
        protected List<uint> GetKeys(uint valueId)
        {
            lock (synchObject)
            {
                return Items.Where(i => i.Value.Contains(valueId)).Select(i => i.Key).ToList();
            }
        }

        /// <summary>The keys that list any of the values, each once.</summary>
        protected List<uint> GetKeys(BasePkIdModel[] values)
        {
            lock (synchObject)
            {
                var ids = values.Select(v => v.Id).ToList();
                return Items.Where(i => i.Value.Any(ids.Contains)).Select(i => i.Key).Distinct().ToList();
            }
        }

        /// <summary>
        /// A copy of the values of the key, so callers cannot alter the stored list; an unknown key
        /// gives an empty list.
        /// </summary>
        protected List<uint> GetValues(uint keyId)
        {
            lock (synchObject)
            {
                return Items.TryGetValue(keyId, out var values) ? values.ToList() : new List<uint>();
            }
        }

        /// <summary>The values of any of the keys, each once.</summary>
        protected List<uint> GetValues(BasePkIdModel[] keys)
        {
            lock (synchObject)
            {
                return keys.Where(k => Items.ContainsKey(k.Id)).SelectMany(k => Items[k.Id]).Distinct().ToList();
            }
        }

        protected bool IsAssigned(uint keyId, uint valueId)
        {
            lock (synchObject)
            {
                return Items.TryGetValue(keyId, out var values) && values.Contains(valueId);
            }
        }

        /// <summary>Links the value to the key; false when it was linked already.</summary>
        protected bool AddItem(uint keyId, uint valueId, bool save)
        {
            lock (synchObject)
            {
                if (!Items.TryGetValue(keyId, out var values))
                {
                    values = new List<uint>();
                    Items.Add(keyId, values);
                }
                if (values.Contains(valueId))
                {
                    return false;
                }
                values.Add(valueId);
                isDirty = true;
            }
            if (save)
                Save();
            return true;
        }

        /// <summary>Unlinks the value from the key; false when it was not linked.</summary>
        protected bool RemoveItem(uint keyId, uint valueId, bool save)
        {
            bool removed;
            lock (synchObject)
            {
                removed = Items.TryGetValue(keyId, out var values) && values.Remove(valueId);
                if (removed)
                {
                    if (values.Count == 0)
                        Items.Remove(keyId);
                    isDirty = true;
                }
            }
            if (removed && save)
                Save();
            return removed;
        }

        /// <summary>Drops the key with all its links.</summary>
        protected void RemoveKeyItem(uint keyId, bool save)
        {
            lock (synchObject)
            {
                if (Items.Remove(keyId))
                    isDirty = true;
            }
            if (save)
                Save();
        }

        /// <summary>Unlinks the value from every key.</summary>
        protected void RemoveValueItem(uint valueId, bool save)
        {
            lock (synchObject)
            {
                foreach (var key in Items.Keys.ToList())
                {
                    if (Items[key].Remove(valueId))
                    {
                        if (Items[key].Count == 0)
                            Items.Remove(key);
                        isDirty = true;
                    }
                }
            }
            if (save)
                Save();
        }

        /// <summary>Links the target key to every value of the source key.</summary>
        protected void CopyKeys(uint targetKeyId, uint sourceKeyId, bool save)
        {
            foreach (var valueId in GetValues(sourceKeyId))
                AddItem(targetKeyId, valueId, false);
            if (save)
                Save();
        }

        /// <summary>Links the target value to every key of the source value.</summary>
        protected void CopyValues(uint targetValueId, uint sourceValueId, bool save)
        {
            foreach (var keyId in GetKeys(sourceValueId))
                AddItem(keyId, targetValueId, false);
            if (save)
                Save();
        }

        protected override void SerializeIn(BinaryReader br)
        {
            base.SerializeIn(br);
            lock (synchObject)
            {
                Items.Clear();
                int keyCount = br.ReadInt32();
                for (int i = 0; i < keyCount; i++)
                {
                    uint keyId = br.ReadUInt32();
                    int valueCount = br.ReadInt32();
                    var values = new List<uint>();
                    for (int j = 0; j < valueCount; j++)
                        values.Add(br.ReadUInt32());
                    // Keys with no values are dropped on load.
                    if (values.Count > 0)
                        Items[keyId] = values;
                }
            }
        }

        protected override void SerializeOut(BinaryWriter bw)
        {
            base.SerializeOut(bw);
            lock (synchObject)
            {
                bw.Write(Items.Count);
                foreach (var item in Items)
                {
                    bw.Write(item.Key);
                    bw.Write(item.Value.Count);
                    foreach (var value in item.Value)
                        bw.Write(value);
                }
            }
        }
    }
}
