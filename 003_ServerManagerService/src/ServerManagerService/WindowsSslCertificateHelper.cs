using System;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;
using ServerManagerLibrary;

namespace ServerManagerService
{
    /// <summary>
    /// Reads the personal ("My") certificate store of a host: this machine's own store when the
    /// host is this machine, else the store of the remote machine (\\host\My).
    /// </summary>
    public static class WindowsSslCertificateHelper
    {
        private static bool IsLocal(HostModel host)
        {
            var name = host.Name ?? string.Empty;
            return name == "." || name == "127.0.0.1" || name == "::1"
                || string.Equals(name, "localhost", StringComparison.OrdinalIgnoreCase)
                || string.Equals(name, Environment.MachineName, StringComparison.OrdinalIgnoreCase);
        }

        public static List<X509Certificate2> GetCertificates(HostModel host, StoreLocation storeLocation)
        {
            var store = IsLocal(host)
                ? new X509Store(StoreName.My, storeLocation)
                : new X509Store($@"\\{host.Name}\{StoreName.My}", storeLocation);
            try
            {
                store.Open(OpenFlags.ReadOnly);
                var certificates = new List<X509Certificate2>();
                foreach (var certificate in store.Certificates)
                {
                    certificates.Add(certificate);
                }
                return certificates;
            }
            finally
            {
                store.Close();
            }
        }
    }
}
