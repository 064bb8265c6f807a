using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using EvriVio;
using ServerManagerLibrary;
using XPlatformShared;

namespace ServerManagerService
{
    /// <summary>
    /// What the UDP and TCP syslog listeners share: the settings, their state, reading a message
    /// (RFC 3164 and RFC 5424), and naming its sender: the sender's address is mapped to a host
    /// (by address, DNS name or FQDN, as IdMethodType says), a sender that is no host yet becomes
    /// one when SaveAll is set, and the host gets the assignments of the settings.
    /// </summary>
    public abstract class BaseSyslogServer : BaseServer
    {
        public delegate void SyslogEntriesReceived(uint hostId, List<SyslogEntry> entries);
        public delegate void NewRemoteSyslogClient(HostModel hostModel);
        public delegate void RemoteSyslogClientExpired(uint hostId);

        public event SyslogEntriesReceived OnSyslogEntriesReceived;
        public event NewRemoteSyslogClient OnNewRemoteSyslogClient;
        public event RemoteSyslogClientExpired OnRemoteSyslogClientExpired;

        protected readonly SyslogServerModel Model;
        public SyslogServerStatsModel stats;
        private readonly Dictionary<string, ClientId> clientCache = new Dictionary<string, ClientId>();
        private int index = 1;
        /// <summary>Completed when the listener has stopped.</summary>
        protected TaskCompletionSource<bool> stopped = Completed();

        /// <summary>"&lt;PRI&gt;" at the start of a message.</summary>
        private static readonly Regex PriRegex = new Regex(@"^<(\d{1,3})>", RegexOptions.Compiled);
        /// <summary>RFC 5424: version, time stamp, host name, then the rest.</summary>
        private static readonly Regex Rfc5424Regex = new Regex(@"^(\d{1,2}) (\S+) (\S+) (.*)$", RegexOptions.Compiled | RegexOptions.Singleline);
        /// <summary>RFC 3164: "Mmm dd hh:mm:ss", then host name and the rest, or the rest alone.</summary>
        private static readonly Regex Rfc3164Regex = new Regex(@"^([A-Z][a-z]{2} [ \d]\d \d\d:\d\d:\d\d) (.*)$", RegexOptions.Compiled | RegexOptions.Singleline);

        protected BaseSyslogServer(SyslogServerModel model, string protocol)
        {
            Model = model;
            stats = new SyslogServerStatsModel(protocol);
        }

        private static TaskCompletionSource<bool> Completed()
        {
            var tcs = new TaskCompletionSource<bool>();
            tcs.SetResult(true);
            return tcs;
        }

        /// <summary>(Re)starts the listener with the current settings.</summary>
        public abstract void Bind();

        public Task WaitForStop() => stopped.Task;

        protected void Log(Level level, string message)
        {
            SyslogServerObject.Instance?.Log(level, $"{stats.Protocol}: {message}");
        }

        public void ClearCache()
        {
            lock (clientCache)
            {
                clientCache.Clear();
                stats.ActiveClientCount = 0;
            }
        }

        public bool Contains(HostModel hostModel)
        {
            lock (clientCache)
            {
                return clientCache.Values.Any(c => c.HostModel != null && c.HostModel.Id == hostModel.Id);
            }
        }

        /// <summary>
        /// One message from a sender: it is read into an entry for the sender's host and handed on.
        /// Senders that are excluded or cannot be made a host are dropped.
        /// </summary>
        protected void MessageReceived(IPEndPoint endPoint, string text)
        {
            if (string.IsNullOrWhiteSpace(text))
                return;
            try
            {
                stats.MessageReceiveCount++;
                stats.LastMessageDT = DateTime.Now;
                if (Model.Verbose)
                    Log(Level.DEBUG, $"{Resources.IP}: {endPoint.Address}  {text}");

                var hostModel = GetHostModel(NetworkUtil.GetAddress(endPoint), out var isNew);
                if (hostModel == null)
                    return;

                var entry = Parse(text);
                entry.Host = hostModel.Name;
                entry.Index = index++;
                // A new sender's monitors may not have started yet (a host just made gets them on the scheduler's next pass).
                if (isNew)
                    SyslogServerObject.Instance.WaitForMonitors(hostModel);
                OnSyslogEntriesReceived?.Invoke(hostModel.Id, new List<SyslogEntry> { entry });
            }
            catch (Exception ex)
            {
                Log(Level.ERROR, Resources.SYSLOG_SERVER_RECV_ERROR.AppendKvp(Resources.ERROR, ex.Message));
            }
        }

        /// <summary>
        /// Reads the priority and facility from "&lt;PRI&gt;" (none: user.notice, RFC 3164 4.3.3)
        /// and takes off the header's time stamp and host name, which the receiver sets itself (the
        /// time of receipt and the sender's host); the rest is the message.
        /// </summary>
        public SyslogEntry Parse(string text)
        {
            var entry = new SyslogEntry(Model);
            var pri = 13;
            text = text.TrimEnd('\r', '\n', '\0');
            var m = PriRegex.Match(text);
            if (m.Success && int.TryParse(m.Groups[1].Value, out var value) && value <= 191)
            {
                pri = value;
                text = text.Substring(m.Length);
            }
            entry.Priority = (Priority)(pri & 7);
            entry.Facility = (Facility)(pri >> 3);
            entry.DateTime = DateTime.Now;

            var m5424 = Rfc5424Regex.Match(text);
            if (m5424.Success && (m5424.Groups[2].Value == "-" || DateTime.TryParse(m5424.Groups[2].Value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out _)))
            {
                entry.Message = m5424.Groups[4].Value;
                return entry;
            }

            var m3164 = Rfc3164Regex.Match(text);
            if (m3164.Success)
            {
                var rest = m3164.Groups[2].Value;
                // A host name is a word without ':' or '[' before the tag ("host app[12]: msg").
                var space = rest.IndexOf(' ');
                if (space > 0)
                {
                    var word = rest.Substring(0, space);
                    if (word.IndexOfAny(new[] { ':', '[' }) < 0)
                        rest = rest.Substring(space + 1);
                }
                entry.Message = rest;
                return entry;
            }

            entry.Message = text;
            return entry;
        }

        /// <summary>
        /// The host of the sender's address, kept in the cache until it expires; isNew when the sender
        /// was not in the cache.
        /// </summary>
        private HostModel GetHostModel(string ip, out bool isNew)
        {
            isNew = false;
            lock (clientCache)
            {
                if (clientCache.TryGetValue(ip, out var clientId))
                {
                    if (!clientId.IsExpired)
                        return clientId.HostModel;

                    var hostname = GetHostNameFromIp(ip);
                    if (clientId.HostModel == null || string.Compare(clientId.HostModel.Name, hostname, true) != 0)
                    {
                        clientId.HostModel = OpenOrCreateHostModel(hostname);
                        if (clientId.HostModel == null)
                        {
                            clientCache.Remove(ip);
                            stats.ActiveClientCount = clientCache.Count;
                            return null;
                        }
                    }
                    clientId.DateTime = DateTime.Now;
                    return clientId.HostModel;
                }

                var hostModel = OpenOrCreateHostModel(GetHostNameFromIp(ip));
                if (hostModel == null)
                    return null;

                clientCache.Add(ip, new ClientId(ip, hostModel));
                stats.ActiveClientCount = clientCache.Count;
                ++stats.CummulativeConnectionCount;
                isNew = true;
                OnNewRemoteSyslogClient?.Invoke(hostModel);
                return hostModel;
            }
        }

        private string GetHostNameFromIp(string ip)
        {
            switch (Model.IdMethodType)
            {
                case HostIdMethodTypes.HostResolution:
                    return NetworkUtil.TryResolveHost(ip);
                case HostIdMethodTypes.IP2FQDN:
                    return NetworkUtil.TryGetFQDNFromIp(ip);
                default:
                    return ip;
            }
        }

        /// <summary>
        /// The host of that name; when there is none and SaveAll is set, a new host in the
        /// "Syslog devices" group. The host then gets the assignments of the settings.
        /// </summary>
        private HostModel OpenOrCreateHostModel(string host)
        {
            if (Model.HostAssignmentsModel.Exclusions.Contains(host))
                return null;

            var newHost = false;
            var hostModel = HostsObject.Instance.dat.GetItem(host);
            if (hostModel == null && Model.SaveAll)
            {
                hostModel = new HostModel(host);
                var parentGroup = GroupsObject.Instance.GetGroup(ExplorerObjectTypes.Host, Resources.SYSLOG_DEVICES);
                if (parentGroup == null)
                {
                    parentGroup = new GroupModel(ExplorerObjectTypes.Host, Resources.SYSLOG_DEVICES);
                    parentGroup = GroupsObject.Instance.Create(null, parentGroup);
                }
                hostModel.GroupAssignmentsModel.AddId(parentGroup.Id);
                hostModel = HostsObject.Instance.Create(this, hostModel);
                newHost = true;
            }

            if (hostModel == null)
            {
                Log(Level.WARN, Resources.ERROR_OBJECT_NOT_FOUND.AppendKvp(Resources.HOST, host));
                return null;
            }

            HostsObject.Instance.SynchronizeAssignments(hostModel, Model.HostAssignmentsModel, newHost);
            return hostModel;
        }

        /// <summary>Forgets senders whose mapping has expired.</summary>
        protected override void HouseKeep()
        {
            List<ClientId> expired;
            lock (clientCache)
            {
                expired = clientCache.Values.Where(c => c.IsExpired).ToList();
                foreach (var c in expired)
                    clientCache.Remove(c.ipAddress);
                stats.ActiveClientCount = clientCache.Count;
            }
            foreach (var c in expired)
            {
                if (c.HostModel != null)
                    OnRemoteSyslogClientExpired?.Invoke(c.HostModel.Id);
            }
        }
    }
}
