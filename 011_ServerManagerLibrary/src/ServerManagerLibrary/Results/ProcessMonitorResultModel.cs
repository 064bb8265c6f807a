/*
 * Adds a process count to the process result it derives from, written after the base fields and
 * read back in the same order.
 */
using System;
using System.IO;

namespace ServerManagerLibrary
{
    /// <summary>
    /// How many processes of the name run.
    /// </summary>
    [Serializable]
    public class ProcessMonitorResultModel : Win32ProcessMonitorResultModel
    {
        public int Count { get; set; }

        public ProcessMonitorResultModel() { }
        public ProcessMonitorResultModel(BinaryReader br) : base(br) { }

        public override void SerializeIn(BinaryReader br)
        {
            base.SerializeIn(br);
            // Read after the base fields, matching SerializeOut's order.
            Count = br.ReadInt32();
        }

        public override void SerializeOut(BinaryWriter bw)
        {
            base.SerializeOut(bw);
            bw.Write(Count);
        }
    }
}
