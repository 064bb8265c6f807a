using System;
using System.IO;

namespace ServerManagerLibrary
{
    /// <summary>
    /// Checks that a TCP port of the host accepts connections: critical when the connection is refused or not made within Timeout milliseconds.
    /// </summary>
    [Serializable]
    public class TcpPortMonitorModel : BaseTemplateTypeModel
    {
        public int Port { get; set; }
        public int Timeout { get; set; } = 5000;

        public TcpPortMonitorModel() { }
        public TcpPortMonitorModel(BinaryReader br) : base(br) { }

        public override ResultTypes ResultType => ResultTypes.TcpPort;

        public override void SerializeIn(BinaryReader br)
        {
            base.SerializeIn(br);
            Port = br.ReadInt32();
            Timeout = br.ReadInt32();
        }

        public override void SerializeOut(BinaryWriter bw)
        {
            base.SerializeOut(bw);
            bw.Write(Port);
            bw.Write(Timeout);
        }
    }
}
