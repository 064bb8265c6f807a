using System;
using System.IO;

namespace ServerManagerLibrary
{
    /// <summary>
    /// Text logs collected into the repository.
    /// </summary>
    [Serializable]
    public class TextLogConsolidationModel : FileSystemBaseModel<TextLogConsolidationItemModel>
    {
        public TextLogConsolidationModel() { }
        public TextLogConsolidationModel(BinaryReader br) : base(br) { }
    }
}
