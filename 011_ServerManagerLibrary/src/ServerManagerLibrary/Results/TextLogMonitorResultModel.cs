using System;
using System.IO;

namespace ServerManagerLibrary
{
    /// <summary>
    /// The files a text log monitor read, one item each.
    /// </summary>
    [Serializable]
    public class TextLogMonitorResultModel : BaseListCollectionResultModel
    {
        public TextLogMonitorResultModel() { }
        public TextLogMonitorResultModel(BinaryReader br) : base(br) { }
        /// <summary>A copy, made by writing the model out and reading it back.</summary>
        public TextLogMonitorResultModel(TextLogMonitorResultModel model) { Copy(model); }
    }
}
