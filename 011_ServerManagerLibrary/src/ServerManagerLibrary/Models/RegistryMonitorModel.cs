using System;
using System.IO;

namespace ServerManagerLibrary
{
    /// <summary>
    /// Checks a registry value: critical when the key or value is missing, or when Value is set and the value differs from it.
    /// </summary>
    [Serializable]
    public class RegistryMonitorModel : BaseTemplateTypeModel
    {
        /// <summary>The full key path, e.g. "HKEY_LOCAL_MACHINE\\SOFTWARE\\Vendor".</summary>
        public string Key { get; set; }
        public string ValueName { get; set; }
        /// <summary>The expected value as text; empty accepts any value.</summary>
        public string Value { get; set; }

        public RegistryMonitorModel() { }
        public RegistryMonitorModel(BinaryReader br) : base(br) { }

        public override ResultTypes ResultType => ResultTypes.Registry;

        public override void SerializeIn(BinaryReader br)
        {
            base.SerializeIn(br);
            Key = br.ReadString();
            ValueName = br.ReadString();
            Value = br.ReadString();
        }

        public override void SerializeOut(BinaryWriter bw)
        {
            base.SerializeOut(bw);
            bw.WriteString(Key);
            bw.WriteString(ValueName);
            bw.WriteString(Value);
        }
    }
}
