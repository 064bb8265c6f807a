using System;
using System.IO;

namespace ServerManagerLibrary
{
    /// <summary>
    /// A text log watched for matching entries.
    /// </summary>
    [Serializable]
    public class TextLogMonitorItemModel : TextLogMonitorBaseItemModel
    {
        public TextLogMonitorItemModel() { }
        public TextLogMonitorItemModel(BinaryReader br) : base(br) { }
    }
}
