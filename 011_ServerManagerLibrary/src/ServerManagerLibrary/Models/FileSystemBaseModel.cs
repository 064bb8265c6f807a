using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace ServerManagerLibrary
{
    /// <summary>
    /// The settings of a log kind read from files: one item per file mask.
    /// </summary>
    [Serializable]
    public abstract class FileSystemBaseModel<IM> : BaseModel where IM : BaseModel
    {
        public ListModel<IM> ItemModels { get; set; } = new ListModel<IM>();

        public List<IM> Items => ItemModels.Items;

        /// <summary>A mask that matches no file is then only logged, not reported as an error.</summary>
        public bool IgnoreFileSystemNotFoundErrors { get; set; }

        /// <summary>
        /// The item of the mask (or, for a text log, of the name the log is stored under); null
        /// when there is none.
        /// </summary>
        public IM GetItemModel(string name)
        {
            return Items.FirstOrDefault(i => string.Equals(NameOf(i), name, StringComparison.OrdinalIgnoreCase))
                ?? Items.FirstOrDefault(i => i is TextLogMonitorBaseItemModel t && !string.IsNullOrEmpty(t.LogicalFileName)
                    && string.Equals(t.LogicalFileName, name, StringComparison.OrdinalIgnoreCase));
        }

        public bool ContainsItemModel(string name) => GetItemModel(name) != null;

        /// <summary>Whether an item with the same settings as this one is in the list.</summary>
        public bool ContainsItemModel(IM itemModel) => Items.Any(i => ReferenceEquals(i, itemModel) || i.ToBytes().SequenceEqual(itemModel.ToBytes()));

        private static string NameOf(IM item) => (item as TextLogMonitorBaseItemModel)?.Name ?? (item as NameItemModel)?.Name;

        protected FileSystemBaseModel() { }
        protected FileSystemBaseModel(BinaryReader br) : base(br) { }

        public override void SerializeIn(BinaryReader br)
        {
            base.SerializeIn(br);
            ItemModels = new ListModel<IM>(br);
            IgnoreFileSystemNotFoundErrors = br.ReadBoolean();
        }

        public override void SerializeOut(BinaryWriter bw)
        {
            base.SerializeOut(bw);
            ItemModels.SerializeOut(bw);
            bw.Write(IgnoreFileSystemNotFoundErrors);
        }
    }
}
