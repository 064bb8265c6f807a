/*
 * Records a TCP connection's response time and carries it through a binary stream after the base
 * result's fields.
 */
using System;
using System.IO;

namespace ServerManagerLibrary
{
    /// <summary>
    /// How long the connection took, in milliseconds.
    /// </summary>
    [Serializable]
    public class TcpPortMonitorResultModel : BaseResultModel
    {
        public long ResponseTime { get; set; }

        public TcpPortMonitorResultModel() { }
        public TcpPortMonitorResultModel(BinaryReader br) : base(br) { }

        public override void SerializeIn(BinaryReader br)
        {
            base.SerializeIn(br);
            // Eight bytes, matching the long that SerializeOut writes; a narrower read would shift
            // every later field.
            ResponseTime = br.ReadInt64();
        }

        public override void SerializeOut(BinaryWriter bw)
        {
            base.SerializeOut(bw);
            bw.Write(ResponseTime);
        }
    }
}
