using System;
using System.IO;

namespace ServerManagerLibrary
{
    /// <summary>
    /// A text log collected into the repository.
    /// </summary>
    [Serializable]
    public class TextLogConsolidationItemModel : TextLogMonitorBaseItemModel
    {
        /// <summary>The filter an entry has to pass to be stored (0: none).</summary>
        public uint FilterId { get; set; }

        public TextLogConsolidationItemModel() { }
        public TextLogConsolidationItemModel(BinaryReader br) : base(br) { }

        public override void SerializeIn(BinaryReader br)
        {
            base.SerializeIn(br);
            FilterId = br.ReadUInt32();
        }

        public override void SerializeOut(BinaryWriter bw)
        {
            base.SerializeOut(bw);
            bw.Write(FilterId);
        }
    }
}
