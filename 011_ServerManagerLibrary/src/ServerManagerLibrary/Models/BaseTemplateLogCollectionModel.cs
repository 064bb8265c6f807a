using System;
using System.IO;

namespace ServerManagerLibrary
{
    /// <summary>
    /// A log template: the kind of log it reads (LogType) and the settings of that kind
    /// (TypeModel, e.g. an EventLogConsolidationModel or a TextLogConsolidationModel), written
    /// with its type name.
    /// </summary>
    [Serializable]
    public abstract class BaseTemplateLogCollectionModel : BaseTemplateTypeModel
    {
        public LogTypes LogType { get; set; }
        public BaseModel TypeModel { get; set; }

        protected BaseTemplateLogCollectionModel() { }
        protected BaseTemplateLogCollectionModel(BinaryReader br) : base(br) { }

        public override void SerializeIn(BinaryReader br)
        {
            base.SerializeIn(br);
            LogType = (LogTypes)br.ReadByte();
            TypeModel = (BaseModel)br.ReadNullableSerializable();
        }

        public override void SerializeOut(BinaryWriter bw)
        {
            base.SerializeOut(bw);
            bw.Write((byte)LogType);
            bw.WriteNullableSerializable(TypeModel);
        }
    }
}
