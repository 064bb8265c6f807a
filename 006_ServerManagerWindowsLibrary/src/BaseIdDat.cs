/*
 * Keeps models in a dictionary keyed by a uint Id. The file holds, after the BaseDat header, the
 * next free id, an item count and each model in turn. Models are rebuilt through a constructor on
 * T that takes a BinaryReader, and are written through their own SerializeOut. Adds, edits and
 * deletes run under synchObject and by default save at once. IsDirty is also true when any
 * contained item is dirty, so Save writes item edits made elsewhere. Nested locks from Save and
 * IsDirty are fine because lock is re-entrant on the same thread.
 */
using ServerManagerLibrary;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace ServerManagerWindowsLibrary
{
    public abstract class BaseIdDat<T> : BaseDat where T : BasePkIdModel
    {
        /// <summary>
        /// Id 0 marks an unsaved model, so numbering starts at 1. The counter is persisted and
        /// never decreases, so ids from GetNextId are not reissued after deletes or reloads.
        /// </summary>
        uint nextId = 1;
        protected Dictionary<uint, T> items = new Dictionary<uint, T>();

        protected BaseIdDat(string fileName, bool isCommon = true)
            : base(fileName, isCommon)
        {
        }

        protected uint GetNextId()
        {
            return nextId++;
        }

        /// <summary>
        /// T must have a public constructor taking a BinaryReader. Without one, GetConstructor
        /// returns null and the call throws, which Load logs.
        /// </summary>
        T CreateModel(BinaryReader br)
        {
            return (T)typeof(T).GetConstructor(new Type[] { typeof(BinaryReader) }).Invoke(new object[] { br });
        }

        protected override void SerializeIn(BinaryReader br)
        {
            // Clearing first makes a reload replace the set rather than merge into it. A duplicate
            // Id in the file makes Add throw, leaving only the items read so far.
            this.items.Clear();
            base.SerializeIn(br);

            nextId = br.ReadUInt32();
            int count = br.ReadInt32();

            for (int i = 0; i < count; i++)
            {
                T model = CreateModel(br);
                items.Add(model.Id, model);
            }
        }

        protected override void SerializeOut(BinaryWriter bw)
        {
            lock (synchObject)
            {
                base.SerializeOut(bw);

                bw.Write(nextId);
                bw.Write(items.Count);

                foreach (var model in items.Values)
                {
                    model.SerializeOut(bw);
                }
            }
        }

        public override bool IsDirty
        {
            get
            {
                lock (synchObject)
                {
                    if (isDirty == true)
                    {
                        return true;
                    }

                    foreach (var item in items.Values)
                    {
                        if (item.IsDirty)
                        {
                            return true;
                        }
                    }

                    return isDirty;
                }
            }
        }

        public virtual void SetItem(T model, bool save = true)
        {
            lock (synchObject)
            {
                // An Id already present updates the stored instance in place through Copy, so
                // references handed out earlier see the change.
                if (items.ContainsKey(model.Id) == false)
                {
                    if (items.Count == int.MaxValue)
                    {
                        throw new Exception(Resources.ERROR_MAX_NUMBER);
                    }

                    // if the id is set to 0 then this is a new item
                    if (model.Id == 0)
                    {
                        model.Id = GetNextId();
                    }

                    // Skips ids already taken. For example, items 1 and 2 with nextId 1 try 1,
                    // then 2, then settle on 3. A nonzero Id not yet present is kept as supplied,
                    // and nextId is not moved past it.
                    while (items.ContainsKey(model.Id))
                    {
                        model.Id = GetNextId();
                    }

                    items.Add(model.Id, model);
                    isDirty = true;
                }
                else
                {
                    items[model.Id].Copy(model);
                    isDirty = true;
                }

                if (save)
                {
                    Save();
                }
            }
        }

        public virtual T DeleteItem(uint id, bool save = true)
        {
            T cacheItem = default(T);

            lock (synchObject)
            {
                // An unknown id throws KeyNotFoundException here, before anything is removed or
                // saved.
                cacheItem = items[id];

                if (items.Remove(id))
                {
                    isDirty = true;
                }

                if (save)
                {
                    Save();
                }
            }

            return cacheItem;
        }

        public void DeleteRange(List<uint> ids)
        {
            lock (synchObject)
            {
                // Ids not present are ignored; the Save that follows writes only if something is
                // dirty.
                foreach (var id in ids)
                {
                    if (items.Remove(id))
                    {
                        isDirty = true;
                    }
                }

                Save();
            }
        }

        public virtual T GetItem(uint? id)
        {
            // A null or unknown id yields default(T), which is null because models are reference
            // types.
            if (id == null)
            {
                return default(T);
            }

            lock (synchObject)
            {
                return items.ContainsKey(id.Value) ? items[id.Value] : default(T);
            }
        }

        /// <summary>
        /// Results follow the order of ids and leave out absent ones; a repeated id gives a
        /// repeated model.
        /// </summary>
        public virtual List<T> GetItems(List<uint> ids)
        {
            lock (synchObject)
            {
                List<T> list = new List<T>();

                foreach (var id in ids)
                {
                    if (items.ContainsKey(id))
                    {                        
                        var item = items[id];

                        if (item != null)
                        {
                            list.Add(item);
                        }
                    }
                }

                return list;
            }
        }

        public T[] Items
        {
            get
            {
                // Each read copies into a new array under the lock. Callers get a snapshot that
                // later adds or removes do not change, though the models themselves are shared.
                lock (synchObject)
                {
                    List<T> collection = new List<T>();

                    foreach (T item in items.Values)
                    {
                        if (item != null)
                        {
                            collection.Add(item);
                        }
                    }

                    return collection.ToArray();
                }
            }
        }

        public int Count
        {
            get
            {
                lock (synchObject)
                {
                    return items.Count;
                }
            }
        }

        /// <summary>
        /// Saves at once, writing the header, the unchanged next id and a zero count.
        /// </summary>
        public void Clear()
        {
            lock (synchObject)
            {
                this.items.Clear();
                this.isDirty = true;
                Save();
            }
        }
    }
}
