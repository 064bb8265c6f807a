using System;
using System.IO;

namespace ServerManagerLibrary
{
    /// <summary>
    /// SNMP traps received from a host, collected into the repository (the host's "SNMP Traps"
    /// log).
    /// </summary>
    [Serializable]
    public class SnmpTrapConsolidationModel : BaseTemplateTypeModel
    {
        public SnmpTrapConsolidationModel() { }
        public SnmpTrapConsolidationModel(BinaryReader br) : base(br) { }

        public override ResultTypes ResultType => ResultTypes.SnmpTrapConsolidation;
    }
}
