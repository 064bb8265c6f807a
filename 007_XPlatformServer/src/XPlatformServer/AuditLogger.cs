/*
 * Writes audit entries to a Windows event log with a given log name and source, adding details
 * about the caller and extra key/value pairs to each message. The constructor binds an EventLog to
 * the name and source and, when either does not yet exist, writes an entry recording its creation.
 * Log takes the caller's identity from a protocol Sender when one is passed, otherwise from the
 * local process and machine. Failures in either place are sent to Logger.Instance instead of being
 * thrown to the caller.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using XPlatformShared;
using XPlatformShared.Protocols.Roap;

namespace XPlatformServer
{
    public class AuditLogger
    {
        #region Members

        public string Name { get; set; }

        public string Source { get; set; }

        private EventLog eventLog;

        #endregion

        #region Constructor

        public AuditLogger(string name, string source)
        {
            try
            {
                {
                    Name = name;
                    Source = source;
                    eventLog = new EventLog(name) { Source = source };

                    // Existence is checked before anything is written. The first WriteEntry
                    // registers a missing source and creates its log, so if both are missing, the
                    // source check below already finds it and only the log-created entry is
                    // written.
                    if (!EventLog.Exists(name))
                    {
                        Log(null, EventLogEntryType.Information, BaseAuditIds.LogCreated, "Event log created.", new Dictionary<string, object>() { { "Log", Name } });
                    }

                    if (!EventLog.SourceExists(source))
                    {
                        Log(null, EventLogEntryType.Information, BaseAuditIds.SourceCreated, "Event log source created.", new Dictionary<string, object>() { { "Log", Name }, { "Source", Source } });
                    }
                }
            }
            catch (Exception err)
            {
                Logger.Instance.Log(err);
            }
        }

        #endregion

        #region Methods

        /// <summary>
        /// For a remote Sender, the caller's host name comes from a reverse DNS lookup made on
        /// every call. If that lookup raises SocketException, the IP address is used instead. Any
        /// other failure is caught below, and no entry is written.
        /// </summary>
        public void Log(object sender, EventLogEntryType type, int eventId, string message, Dictionary<string, object> kvps)
        {
            try
            {
                string accountName;
                string ipAddress = null;
                string clientHost;

                Sender proSender = sender as Sender;
                if (proSender != null)
                {
                    accountName = proSender.Session.UserName;
                    ipAddress = proSender.Session.Address;
                    try
                    {
                        clientHost = Dns.GetHostEntry(ipAddress).HostName;
                    }
                    catch (System.Net.Sockets.SocketException)
                    {
                        clientHost = ipAddress;
                    }
                }
                else
                {
                    accountName = Environment.UserName;
                    // A null or non-Sender caller is recorded as the current OS user on the
                    // loopback address and the local machine name.
                    ipAddress = "127.0.0.1";
                    clientHost = Environment.MachineName;
                }

                // Create a core set of information
                Dictionary<string, object> values = new Dictionary<string, object>()
                {
                    { "Account Name", accountName },
                    { "Client Host", clientHost },
                    { "Client IP", ipAddress },
                };

                // Add the passed in information
                values.AppendKvps(kvps);

                eventLog.WriteEntry(message.AppendKvpsOnNewLine(values), type, eventId);
            }
            catch (Exception err)
            {
                Logger.Instance.Log(err);
            }
        }

        #endregion
    }

    /// <summary>
    /// Event ids that the AuditLogger constructor uses for its log-created (1) and source-created
    /// (2) entries.
    /// </summary>
    public class BaseAuditIds
    {
        public static readonly int LogCreated = 1;
        public static readonly int SourceCreated = 2;
    }
}
