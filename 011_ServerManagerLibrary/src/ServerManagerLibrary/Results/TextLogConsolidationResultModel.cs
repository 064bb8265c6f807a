using System;
using System.IO;

namespace ServerManagerLibrary
{
    /// <summary>
    /// The files a text log consolidation read, one item each.
    /// </summary>
    [Serializable]
    public class TextLogConsolidationResultModel : BaseListCollectionResultModel
    {
        public TextLogConsolidationResultModel() { }
        public TextLogConsolidationResultModel(BinaryReader br) : base(br) { }
    }
}
