// Stand-in for ITALicensingShared, the outside licensing library's shared types, which no registry serves.
// Only the members the project calls. It holds no licence format and grants no licence: reading a purchased
// licence always fails with ITALicensingException, so only the built-in 30-day evaluation can run.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace ITALicensingShared
{
    public enum Product
    {
        ConsoleManager,
        DiskMonitor,
        EventLogManager,
        InternetServerMonitor,
        WindowsSyslogServer,
        TextLogMonitor,
    }

    public enum Err
    {
        None,
        NotLicensed,
    }

    public class ITALicensingException : Exception
    {
        public ITALicensingException(Err errorCode, string message, ITALicense license = null) : base(message)
        {
            ErrorCode = errorCode;
            License = license;
        }

        public Err ErrorCode { get; }

        public ITALicense License { get; }
    }

    public class Customer
    {
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string Company { get; set; }
        public string Address1 { get; set; }
        public string Address2 { get; set; }
        public string City { get; set; }
        public string State { get; set; }
        public string Zip { get; set; }
        public string Country { get; set; }
        public string Email { get; set; }
    }

    public class RegistrationItem
    {
        public string Mac { get; set; }
        public int NodeCount { get; set; }
        public string Host { get; set; }
        public string LocalIp { get; set; }
    }

    /// <summary>A purchased licence. The stand-in can't read or make one.</summary>
    public class ITALicense
    {
        public ITALicense(BinaryReader br)
        {
            throw new ITALicensingException(Err.NotLicensed, "The licensing library is not available.");
        }

        public void SerializeOut(BinaryWriter bw)
        {
            throw new ITALicensingException(Err.NotLicensed, "The licensing library is not available.");
        }

        public RegistrationItem GetRegistrationItem() => null;
        public Product Product { get; }
        public string SerialNumber { get; }
        public string FileName { get; }
        public Customer Customer { get; }
        public DateTime ExpDate { get; }
        public int OrderId { get; }
        public DateTime OrderDate { get; }
        public bool IsOffLine { get; }
        public bool IsUnlimited { get; }
        public DateTime GracePeriodExpiration { get; }
        public bool IsInGracePeriod { get; }
        public string SKU { get; }
        public List<RegistrationItem> RegistrationItems { get; } = new List<RegistrationItem>();
        public int NodeCount { get; }
        public int TotalNodeCount { get; }
    }

    public static class Utils
    {
        /// <summary>Removes separators and white space and upper-cases the MAC; throws unless 12 hex digits remain.</summary>
        public static string TrimAndValidateMac(string mac)
        {
            var sb = new StringBuilder();
            foreach (char c in mac ?? string.Empty)
            {
                if (Uri.IsHexDigit(c))
                    sb.Append(char.ToUpperInvariant(c));
                else if (c != ':' && c != '-' && c != '.' && !char.IsWhiteSpace(c))
                    throw new ArgumentException("Invalid MAC address: " + mac);
            }
            if (sb.Length != 12)
                throw new ArgumentException("Invalid MAC address: " + mac);
            return sb.ToString();
        }

        /// <summary>The MAC in pairs joined by '-', e.g. 00-11-22-33-44-55.</summary>
        public static string DisplayMac(string mac)
        {
            if (string.IsNullOrEmpty(mac))
                return mac;
            var sb = new StringBuilder();
            for (int i = 0; i < mac.Length; i += 2)
            {
                if (i > 0)
                    sb.Append('-');
                sb.Append(mac, i, Math.Min(2, mac.Length - i));
            }
            return sb.ToString();
        }
    }
}
