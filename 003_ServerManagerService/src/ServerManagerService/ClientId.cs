using System;
using ServerManagerLibrary;

namespace ServerManagerService
{
    /// <summary>
    /// A sender the SNMP trap and syslog receivers have seen: its address and the host it was
    /// mapped to. The mapping is looked up again once it has expired, so a changed DNS name or a
    /// deleted host is noticed.
    /// </summary>
    public class ClientId
    {
        /// <summary>How long a sender's host mapping is kept.</summary>
        public static readonly TimeSpan EXPIRATION = TimeSpan.FromMinutes(10);

        public string ipAddress;
        public HostModel HostModel { get; set; }
        /// <summary>When the mapping was made or last renewed.</summary>
        public DateTime DateTime { get; set; }

        public ClientId(string ipAddress, HostModel hostModel)
        {
            this.ipAddress = ipAddress;
            HostModel = hostModel;
            DateTime = DateTime.Now;
        }

        public bool IsExpired => DateTime + EXPIRATION < DateTime.Now;
    }
}
