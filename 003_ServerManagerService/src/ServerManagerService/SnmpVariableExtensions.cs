using System;
using System.Net;
using Lextm.SharpSnmpLib;

namespace ServerManagerService
{
    /// <summary>
    /// A variable's value read as the type its data has; SnmpVariableModelEx calls the one that
    /// matches the data's type code.
    /// </summary>
    public static class SnmpVariableExtensions
    {
        public static string GetObjectIdentifier(this Variable v) => ((ObjectIdentifier)v.Data).ToString();
        public static string GetString(this Variable v) => ((OctetString)v.Data).ToString();
        public static IPAddress GetIPAddress(this Variable v) => ((IP)v.Data).ToIPAddress();
        public static int GetInt32(this Variable v) => ((Integer32)v.Data).ToInt32();
        public static uint GetCounter32(this Variable v) => ((Counter32)v.Data).ToUInt32();
        public static uint GetGauge32(this Variable v) => ((Gauge32)v.Data).ToUInt32();
        public static ulong GetCounter64(this Variable v) => ((Counter64)v.Data).ToUInt64();
        public static TimeSpan GetTimeSpan(this Variable v) => ((TimeTicks)v.Data).ToTimeSpan();
    }
}
