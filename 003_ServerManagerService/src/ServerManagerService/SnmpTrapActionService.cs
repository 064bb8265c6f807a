using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Lextm.SharpSnmpLib;
using Lextm.SharpSnmpLib.Messaging;
using ServerManagerLibrary;
using XPlatformShared;
using XPlatformShared.Protocols.Roap;

namespace ServerManagerService
{
    /// <summary>
    /// Sends an SNMP trap to the manager at Host and Port: v2c (or v1) with the action's trap OID,
    /// the service's up time, and the message ({TAGS} replaced) as the OID's ".1" variable.
    /// </summary>
    public class SnmpTrapActionService : BaseActionService
    {
        public SnmpTrapActionService(Sender sender, ISenderLogger logger, BaseExecutable executable) : base(sender, logger, executable) { }

        /// <summary>
        /// The Windows SNMP service forwards event-log entries as traps through an extension agent
        /// registered in it. Where there is no SNMP service (as under Mono) there is nothing to
        /// register, and that is logged.
        /// </summary>
        public static void InstallSnmpAgent(Action<Level, string> log)
        {
            if (Environment.OSVersion.Platform != PlatformID.Win32NT)
            {
                log(Level.Debug, "SNMP agent: " + Resources.ERROR_OBJECT_NOT_FOUND.AppendKvp(Resources.NAME, "SNMP"));
                return;
            }
            using (var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\SNMP\Parameters\ExtensionAgents", true))
            {
                if (key == null)
                {
                    log(Level.Debug, "SNMP agent: " + Resources.ERROR_OBJECT_NOT_FOUND.AppendKvp(Resources.NAME, "SNMP"));
                    return;
                }
                const string AGENT = @"SOFTWARE\Microsoft\SNMP_EVENTS\EventLog\CurrentVersion";
                if (key.GetValueNames().Any(n => string.Equals(key.GetValue(n) as string, AGENT, StringComparison.OrdinalIgnoreCase)))
                    return;
                var index = 1;
                while (key.GetValue(index.ToString()) != null)
                    index++;
                key.SetValue(index.ToString(), AGENT);
                log(Level.Info, "SNMP agent: " + AGENT);
            }
        }

        protected override Task ExecuteAsync(ActionModel model, BaseModel typeModel, ActionData data)
        {
            var trapModel = TypeModel<SnmpTrapActionModel>(model);
            var address = Dns.GetHostAddresses(trapModel.Host).FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork)
                ?? throw new Exception(Resources.SNMP_ERROR_IP.AppendKvp(Resources.HOST, trapModel.Host));
            var receiver = new IPEndPoint(address, trapModel.Port);
            var enterprise = new ObjectIdentifier(trapModel.EnterpriseOid);
            var message = data.ReplaceTags(trapModel.Message) ?? string.Empty;
            var variables = new List<Variable> { new Variable(new ObjectIdentifier(trapModel.EnterpriseOid + ".1"), new OctetString(message)) };
            var upTime = (uint)((DateTime.Now - Process.GetCurrentProcess().StartTime).TotalMilliseconds / 10);
            var community = new OctetString(trapModel.Community);
            if (trapModel.Version == SnmpVersionTypes.V1)
            {
                var agent = Dns.GetHostAddresses(NetworkUtil.LocalHostName).FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork) ?? IPAddress.Loopback;
                Messenger.SendTrapV1(receiver, agent, community, enterprise, GenericCode.EnterpriseSpecific, 1, upTime, variables);
            }
            else
            {
                Messenger.SendTrapV2(Messenger.NextRequestId, VersionCode.V2, receiver, community, enterprise, upTime, variables);
            }
            return Task.CompletedTask;
        }
    }
}
