/*
 * Converts an SNMP variable from the SharpSnmpLib library into the program's SNMP variable model,
 * copying its OID and choosing a data type and typed value by the variable's type code.
 */
using System;
using System.Text;

using ServerManagerLibrary;

using Lextm.SharpSnmpLib;

namespace ServerManagerService
{
    public class SnmpVariableModelEx : SnmpVariableModel
    {
        public SnmpVariableModelEx(Variable v)
        {
            Oid = v.Id.ToString();

            // Each case fills exactly one value property to match DataType, and the others keep
            // their defaults. Text, object identifiers and addresses go to StringValue, 32-bit
            // integers to IntValue, counters and gauges to UIntValue, 64-bit counters to
            // ULongValue and time ticks to TimeSpanValue.
            switch(v.Data.TypeCode)
            {
                case SnmpType.ObjectIdentifier:
                    DataType = EvriVio.SnmpDataTypes.ObjectIdentifier;
                    StringValue = v.GetObjectIdentifier();
                    break;
                case SnmpType.OctetString:
                    DataType = EvriVio.SnmpDataTypes.OctetString;
                    StringValue = v.GetString();
                    break;
                case SnmpType.IPAddress:
                    DataType = EvriVio.SnmpDataTypes.IPAddress;
                    StringValue = v.GetIPAddress().ToString();
                    break;
                case SnmpType.Integer32:
                    DataType = EvriVio.SnmpDataTypes.Int32;
                    IntValue = v.GetInt32();
                    break;
                case SnmpType.Counter32:
                    DataType = EvriVio.SnmpDataTypes.Counter32;
                    UIntValue = v.GetCounter32();
                    break;
                case SnmpType.Gauge32:
                    DataType = EvriVio.SnmpDataTypes.Counter32;
                    UIntValue = v.GetGauge32();
                    break;
                case SnmpType.Counter64:
                    DataType = EvriVio.SnmpDataTypes.Counter64;
                    ULongValue = v.GetCounter64();
                    break;
                case SnmpType.TimeTicks:
                    DataType = EvriVio.SnmpDataTypes.TimeTicks;
                    TimeSpanValue = v.GetTimeSpan();
                    break;
                // Any other type code is stored as an octet string holding the data's ToString
                // text, so unknown types still yield a readable value.
                default:
                    DataType = EvriVio.SnmpDataTypes.OctetString;
                    StringValue = v.Data.ToString();
                    break;
            }
        }
    }
}
