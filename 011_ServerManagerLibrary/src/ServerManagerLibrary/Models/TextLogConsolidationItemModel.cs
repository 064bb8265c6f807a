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
        public TextLogConsolidationItemModel() { }
        public TextLogConsolidationItemModel(BinaryReader br) : base(br) { }
    }
}
