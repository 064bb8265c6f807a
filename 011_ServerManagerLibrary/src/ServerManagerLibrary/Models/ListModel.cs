/*
 * Keeps a list of items that changes through its own methods mark dirty, and writes the list as an
 * Int32 count followed by each item, reading it back in the same order. SerializeIn and
 * SerializeOut run the base first, then ReadItem or WriteItem once per item. The generic versions
 * treat items as serializable models, and StringListModel overrides both to read and write plain
 * strings.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using XPlatformShared.Protocols;

namespace ServerManagerLibrary
{
    /// <summary>
    /// A serializable list of models: a count, then each item as it writes itself. Items are read
    /// back through their BinaryReader constructor (or parameterless constructor and SerializeIn).
    /// </summary>
    [Serializable]
    public class ListModel<T> : BaseModel, IEnumerable<T>
    {
        public List<T> Items { get; set; } = new List<T>();

        public ListModel()
        {
        }

        public ListModel(IEnumerable<T> items)
        {
            Items.AddRange(items);
        }

        public ListModel(BinaryReader br) : base(br)
        {
        }

        public int Count => Items.Count;
        public int Length => Items.Count;

        public T this[int index]
        {
            get { return Items[index]; }
            set { Items[index] = value; IsDirty = true; }
        }

        public void Add(T item)
        {
            Items.Add(item);
            IsDirty = true;
        }

        /// <summary>Adds the item; the list is marked dirty only when isDirty is set.</summary>
        public void Add(T item, bool isDirty)
        {
            Items.Add(item);
            // The |= keeps an earlier dirty mark, so passing false never clears it.
            IsDirty |= isDirty;
        }

        public void AddRange(IEnumerable<T> items, bool isDirty)
        {
            foreach (var item in items)
                Add(item, isDirty);
        }

        public bool Remove(T item)
        {
            var removed = Items.Remove(item);
            // Removing an item that is not in the list leaves IsDirty as it was.
            IsDirty |= removed;
            return removed;
        }

        public void Clear()
        {
            Items.Clear();
            // Marks the list dirty even when it was already empty.
            IsDirty = true;
        }

        public bool Contains(T item)
        {
            return Items.Contains(item);
        }

        public override void SerializeIn(BinaryReader br)
        {
            base.SerializeIn(br);
            // Fills a separate list and assigns it only after the loop, so a read that throws
            // partway leaves Items unchanged.
            var items = new List<T>();
            // A count of 0 or less skips the loop and yields an empty list.
            int count = br.ReadInt32();
            for (int i = 0; i < count; i++)
            {
                // Items follow each other with no length prefix, so ReadItem must consume exactly
                // what WriteItem wrote.
                items.Add(ReadItem(br));
            }
            Items = items;
        }

        public override void SerializeOut(BinaryWriter bw)
        {
            base.SerializeOut(bw);
            bw.Write(Items.Count);
            foreach (var item in Items)
            {
                WriteItem(bw, item);
            }
        }

        protected virtual T ReadItem(BinaryReader br)
        {
            return (T)br.ReadSerializable(typeof(T));
        }

        protected virtual void WriteItem(BinaryWriter bw, T item)
        {
            ((ISerializable)item).SerializeOut(bw);
        }

        public IEnumerator<T> GetEnumerator()
        {
            return Items.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return Items.GetEnumerator();
        }
    }

    /// <summary>
    /// A serializable list of strings (file masks, names, ...).
    /// </summary>
    [Serializable]
    public class StringListModel : ListModel<string>
    {
        /// <summary>Replaces the items with these.</summary>
        public void ReplaceRange(IEnumerable<string> items)
        {
            // The items are copied into a new list, so later changes to the source sequence do not
            // show up here.
            Items = new List<string>(items);
            IsDirty = true;
        }
        
        public StringListModel()
        {
        }

        public StringListModel(IEnumerable<string> items) : base(items)
        {
        }

        public StringListModel(BinaryReader br) : base(br)
        {
        }

        protected override string ReadItem(BinaryReader br)
        {
            // This read must stay paired with the WriteString in WriteItem.
            return br.ReadString();
        }

        protected override void WriteItem(BinaryWriter bw, string item)
        {
            bw.WriteString(item);
        }

        public override string ToString()
        {
            // For example, items "a" and "b" give "a, b", and an empty list gives an empty string.
            return string.Join(", ", Items);
        }
    }
}
