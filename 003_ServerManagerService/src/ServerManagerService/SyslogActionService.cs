/*
 * Builds syslog lines and sends them to a collector when an action fires. ExecuteAsync chooses
 * between relaying the entries that triggered the action and sending one message made from the
 * action's own text. It formats each line through Format, then sends them all over one TCP
 * connection or as separate UDP datagrams.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using EvriVio;
using ServerManagerLibrary;
using XPlatformShared;
using XPlatformShared.Protocols.Roap;

namespace ServerManagerService
{
    /// <summary>
    /// Sends a syslog message (RFC 3164: "&lt;PRI&gt;Mmm dd hh:mm:ss host tag: text") to the
    /// collector at Host and Port, over UDP or, octet-counted (RFC 6587), over TCP. "{RELAY}"
    /// passes on each syslog entry that fired the action with its own priority and facility.
    /// </summary>
    public class SyslogActionService : BaseActionService
    {
        private const string TAG = "ServerManager";

        public SyslogActionService(Sender sender, ISenderLogger logger, BaseExecutable executable) : base(sender, logger, executable) { }

        public static string Format(Facility facility, Priority priority, DateTime time, string host, string text)
        {
            // PRI is the facility times eight plus the low three bits of the priority: a facility
            // of value 4 with a priority of value 2 gives 4*8+2 = 34, so the line starts "<34>".
            var pri = (int)facility * 8 + ((int)priority & 7);
            // RFC 3164 pads a one-digit day with a space: "Dec  4 09:05:01".
            var timestamp = time.ToString("MMM", CultureInfo.InvariantCulture) + " " + time.Day.ToString(CultureInfo.InvariantCulture).PadLeft(2) + " " + time.ToString("HH:mm:ss", CultureInfo.InvariantCulture);
            // Example: facility 1, priority 5, 4 Dec 09:05:01, host "web" and text "up" give
            // "<13>Dec  4 09:05:01 web ServerManager: up".
            return string.Format(CultureInfo.InvariantCulture, "<{0}>{1} {2} {3}: {4}", pri, timestamp, host, TAG, text);
        }

        protected override async Task ExecuteAsync(ActionModel model, BaseModel typeModel, ActionData data)
        {
            var syslogModel = TypeModel<SyslogActionModel>(model);
            var messages = new List<string>();
            // Relaying needs both the literal "{RELAY}" text and syslog trigger data; with any
            // other data, "{RELAY}" goes through ReplaceTags like ordinary text.
            if (syslogModel.Message == "{RELAY}" && data is SyslogActionData syslogData)
            {
                foreach (var entry in syslogData.Entries)
                    messages.Add(Format(entry.Facility, entry.Priority, entry.DateTime, entry.Host, entry.Message));
            }
            else
            {
                // A composed message is stamped with the current time and this machine's name,
                // while relayed ones keep their own time and host.
                messages.Add(Format(syslogModel.Facility, syslogModel.Priority, DateTime.Now, NetworkUtil.LocalHostName, data.ReplaceTags(syslogModel.Message)));
            }

            if (syslogModel.UseTcp)
            {
                using (var client = new TcpClient())
                {
                    await client.ConnectAsync(syslogModel.Host, syslogModel.Port);
                    using (var stream = client.GetStream())
                    {
                        foreach (var message in messages)
                        {
                            var bytes = Encoding.UTF8.GetBytes(message);
                            // The length prefix counts UTF-8 bytes, not characters: "é" adds 2, so
                            // "<13>é" is framed as "6 <13>é".
                            var frame = Encoding.ASCII.GetBytes(bytes.Length + " ");
                            await stream.WriteAsync(frame, 0, frame.Length);
                            await stream.WriteAsync(bytes, 0, bytes.Length);
                        }
                    }
                }
            }
            else
            {
                using (var client = new UdpClient())
                {
                    foreach (var message in messages)
                    {
                        var bytes = Encoding.UTF8.GetBytes(message);
                        // Each message is its own datagram, with no length prefix or delimiter.
                        await client.SendAsync(bytes, bytes.Length, syslogModel.Host, syslogModel.Port);
                    }
                }
            }
        }
    }
}
