/*
 * Adds a service status string to the process result it derives from; the status is written after
 * the base fields and read back at the same position.
 */
using System;
using System.IO;

namespace ServerManagerLibrary
{
    /// <summary>
    /// The state the service is in.
    /// </summary>
    [Serializable]
    public class ServiceMonitorResultModel : Win32ProcessMonitorResultModel
    {
        public string Status { get; set; }

        public ServiceMonitorResultModel() { }
        public ServiceMonitorResultModel(BinaryReader br) : base(br) { }

        public override void SerializeIn(BinaryReader br)
        {
            base.SerializeIn(br);
            // Reads what WriteString wrote in SerializeOut.
            Status = br.ReadString();
        }

        public override void SerializeOut(BinaryWriter bw)
        {
            base.SerializeOut(bw);
            bw.WriteString(Status);
        }
    }
}
