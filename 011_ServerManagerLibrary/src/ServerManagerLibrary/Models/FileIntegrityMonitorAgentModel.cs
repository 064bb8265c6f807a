using System;
using System.IO;

namespace ServerManagerLibrary
{
    /// <summary>
    /// A file integrity monitor as the service hands it to an agent, with the last result (the baseline) to compare with.
    /// </summary>
    [Serializable]
    public class FileIntegrityMonitorAgentModel : FileIntegrityMonitorModel
    {
        public FileIntegrityMonitorAgentModel() { }
        public FileIntegrityMonitorAgentModel(BinaryReader br) : base(br) { }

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
