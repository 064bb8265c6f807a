using System;
using System.IO;

namespace ServerManagerLibrary
{
    /// <summary>
    /// Text logs watched for matching entries.
    /// </summary>
    [Serializable]
    public class TextLogMonitorModel : FileSystemBaseModel<TextLogMonitorItemModel>
    {
        public TextLogMonitorModel() { }
        public TextLogMonitorModel(BinaryReader br) : base(br) { }
    }
}
