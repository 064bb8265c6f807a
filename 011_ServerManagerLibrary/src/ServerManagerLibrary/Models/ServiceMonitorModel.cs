using System;
using System.IO;

namespace ServerManagerLibrary
{
    /// <summary>
    /// Checks that a service runs: critical when it is in any other state.
    /// </summary>
    [Serializable]
    public class ServiceMonitorModel : BaseTemplateTypeModel
    {
        public string ServiceName { get; set; }

        public ServiceMonitorModel() { }
        public ServiceMonitorModel(BinaryReader br) : base(br) { }

        public override ResultTypes ResultType => ResultTypes.Service;

        public override void SerializeIn(BinaryReader br)
        {
            base.SerializeIn(br);
            ServiceName = br.ReadString();
        }

        public override void SerializeOut(BinaryWriter bw)
        {
            base.SerializeOut(bw);
            bw.WriteString(ServiceName);
        }
    }
}
