/*
 * Holds a registry value as text and carries it through a binary stream after the base result's
 * fields, in matching write and read order.
 */
using System;
using System.IO;

namespace ServerManagerLibrary
{
    /// <summary>
    /// The registry value read, as text.
    /// </summary>
    [Serializable]
    public class RegistryMonitorResultModel : BaseResultModel
    {
        public string Value { get; set; }

        public RegistryMonitorResultModel() { }
        public RegistryMonitorResultModel(BinaryReader br) : base(br) { }

        public override void SerializeIn(BinaryReader br)
        {
            base.SerializeIn(br);
            // Stays the last field read, because SerializeOut writes it last.
            Value = br.ReadString();
        }

        public override void SerializeOut(BinaryWriter bw)
        {
            base.SerializeOut(bw);
            bw.WriteString(Value);
        }
    }
}
