using System;
using System.IO;

namespace ServerManagerLibrary
{
    /// <summary>
    /// A file monitor as the service hands it to an agent, with the last result to compare with.
    /// </summary>
    [Serializable]
    public class FileMonitorAgentModel : FileMonitorModel
    {
        public FileMonitorAgentModel() { }
        public FileMonitorAgentModel(BinaryReader br) : base(br) { }

        public SResultModel LastResultModel { get; set; }

        public override void SerializeIn(BinaryReader br)
        {
            base.SerializeIn(br);
            LastResultModel = (SResultModel)br.ReadNullableSerializable();
        }

        public override void SerializeOut(BinaryWriter bw)
        {
            base.SerializeOut(bw);
            bw.WriteNullableSerializable(LastResultModel);
        }
    }
}
