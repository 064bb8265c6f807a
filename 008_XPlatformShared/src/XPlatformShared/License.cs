/*
 * Describes the product license a host is running under: a purchased key wrapped from the
 * licensing library, a built-in evaluation license tied to a MAC address, or neither. Every
 * License property checks the purchased license first, then the evaluation license, then falls
 * back to a default. This gives display strings, node limits and expiry dates one shape whichever
 * kind is present. Licenses and host registrations round-trip through binary readers and writers
 * in a fixed field order. Reports and tag-substituted templates are built from these properties.
 */
using ITALicensingShared;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using XPlatformShared.Data;
using XPlatformShared.Protocols;

namespace XPlatformShared
{
    public class DemoLicense : ISerializable
    {
        /// <summary>
        /// Length of the evaluation, in days, also shown by ToString.
        /// </summary>
        public const int DEMO_PERIOD = 30;
        /// <summary>
        /// Node allowance given to the evaluation license's single host registration.
        /// </summary>
        public const int DEMO_NODE_COUNT = 50;
        LicenseHostRegistration registration;
        DateTime dateInstalled;
        DateTime dateExpires;
        /// <summary>
        /// Builds an evaluation license for the local machine: the registration takes the MAC and
        /// the evaluation node allowance, and the expiry is computed from the install date.
        /// </summary>
        public DemoLicense(
            DateTime dateInstalled,
            string mac)
        {
            this.registration = new LicenseHostRegistration(mac, DEMO_NODE_COUNT);
            this.dateInstalled = dateInstalled;
            // Drops the time of day, so expiry falls at midnight. Installed at 15:00 on day D, the
            // license expires at 00:00 on day D+31, giving thirty full days after the install day.
            this.dateExpires = new DateTime(dateInstalled.Year, dateInstalled.Month, dateInstalled.Day);
            this.dateExpires = dateExpires.AddDays(DEMO_PERIOD + 1);
        }
        public DemoLicense(BinaryReader br)
        {
            this.SerializeIn(br);
        }
        public LicenseHostRegistration Registration
        {
            get
            {
                return this.registration;
            }
        }
        public int MaxNodes
        {
            get
            {
                return registration.MaxNodes;
            }
        }
        public DateTime DateExpires
        {
            get
            {
                return dateExpires;
            }
        }
        public DateTime DateInstalled
        {
            get
            {
                return dateInstalled;
            }
        }
        /// <summary>
        /// Reads the registration, install date and expiry in the same order SerializeOut writes
        /// them; changing either method alone breaks stored data.
        /// </summary>
        public void SerializeIn(BinaryReader br)
        {
            this.registration = new LicenseHostRegistration(br);
            this.dateInstalled = br.ReadDateTime();
            this.dateExpires = br.ReadDateTime();
        }
        public void SerializeOut(BinaryWriter bw)
        {
            this.registration.SerializeOut(bw);
            bw.Write(this.dateInstalled);
            bw.Write(this.dateExpires);
        }
        public override string ToString()
        {
            return string.Format("{0} Day Evaluation", DEMO_PERIOD);
        }
    }
    /// <summary>
    /// Only one of Value (a purchased license) and demoLicense is set by the constructors.
    /// Registration holds the host entry for the demo case or the first registration item of a
    /// purchased license.
    /// </summary>
    public class License : ISerializable
    {
        public ITALicense Value;
        private DemoLicense demoLicense;
        public LicenseHostRegistration Registration;
        public bool IsViolating;

        static public string ProductNameFromProduct(Product product)
        {
            switch (product)
            {
                case Product.ConsoleManager: { return "EvriVio Server Manager"; }
                case Product.DiskMonitor: { return "EvriVio Disk Monitor"; }
                case Product.EventLogManager: { return "EvriVio Event Log Manager"; }
                case Product.InternetServerMonitor: { return "EvriVio Internet Server Monitor"; }
                case Product.WindowsSyslogServer: { return "EvriVio Windows Syslog Server"; }
                case Product.TextLogMonitor: { return "EvriVio Text Log Monitor"; }
            }
            return "EvriVio Server Manager";
        }
        /// <summary>
        /// Returns one product name per line, each line ending with a newline. ConsoleManager and
        /// any value without its own case map to the default name.
        /// </summary>
        static public string ProductNameFromProduct(List<Product> products)
        {
            StringBuilder sb = new StringBuilder();
            foreach (Product product in products)
            {
                switch (product)
                {
                    case Product.DiskMonitor: { sb.AppendLine("EvriVio Disk Monitor"); break; }
                    case Product.EventLogManager: { sb.AppendLine("EvriVio Event Log Manager"); break; }
                    case Product.InternetServerMonitor: { sb.AppendLine("EvriVio Internet Server Monitor"); break; }
                    case Product.WindowsSyslogServer: { sb.AppendLine("EvriVio Windows Syslog Server"); break; }
                    case Product.TextLogMonitor: { sb.AppendLine("EvriVio Text Log Monitor"); break; }
                    default: { sb.AppendLine("EvriVio Server Manager"); break; }
                }
            }
            return sb.ToString();
        }
        /// <summary>
        /// Leaves every field null, the unlicensed state; used before SerializeIn fills the object.
        /// </summary>
        public License()
        {
        }
        public License(ITALicense itaLicense)
        {
            this.Value = itaLicense;
            // The host registration comes from the purchased license's registration item.
            this.Registration = new LicenseHostRegistration(itaLicense.GetRegistrationItem());
        }
        public License(
            DateTime installDate,
            string mac)
        {
            // The registration is shared with the evaluation license object, not copied.
            this.demoLicense = new DemoLicense(installDate, mac);
            this.Registration = this.demoLicense.Registration;
        }
        public string ProductName
        {
            get
            {
                // A purchased license uses the static mapping; otherwise Product is always
                // ConsoleManager, so the default name results.
                if (this.Value != null)
                {
                    return ProductNameFromProduct(this.Value.Product);
                }
                switch (this.Product)
                {
                    case Product.ConsoleManager: { return "EvriVio Server Manager"; }
                    case Product.EventLogManager: { return "EvriVio Event Log Manager"; }
                    case Product.InternetServerMonitor: { return "EvriVio Internet Server Monitor"; }
                    case Product.WindowsSyslogServer: { return "EvriVio Windows Syslog Server"; }
                    case Product.TextLogMonitor: { return "EvriVio Text Log Monitor"; }
                    default: { return "EvriVio Server Manager"; }
                }
            }
        }
        /// <summary>
        /// Serial number for a purchased license, the evaluation label for a demo, and an empty
        /// string when unlicensed. ToString and report text use it.
        /// </summary>
        public string Key
        {
            get
            {
                if (this.Value != null)
                {
                    return this.Value.SerialNumber;
                }
                if (this.demoLicense != null)
                {
                    return this.demoLicense.ToString();
                }
                return string.Empty;
            }
        }
        public string FileName
        {
            get
            {
                if (this.Value == null)
                {
                    return null;
                }
                return this.Value.FileName;
            }
        }
        public string Email
        {
            get
            {
                if (this.Value != null)
                {
                    return this.Value.Customer.Email;
                }
                return string.Empty;
            }
        }
        public DateTime DateExpires
        {
            get
            {
                if (this.Value != null)
                {
                    return this.Value.ExpDate;
                }
                if (this.demoLicense != null)
                {
                    return this.demoLicense.DateExpires;
                }
                return new DateTime();
            }
        }
        /// <summary>
        /// TimeSpan.Days truncates toward zero, so 2 days 23 hours left gives 2. Less than one day,
        /// an expired license, or the default date when unlicensed all give 0.
        /// </summary>
        public int DaysRemaining
        {
            get
            {
                TimeSpan ts = this.DateExpires.Subtract(DateTime.Now);
                if (ts.Days > 0)
                {
                    return ts.Days;
                }
                return 0;
            }
        }
        public int OrderId
        {
            get
            {
                if (this.Value != null)
                {
                    return this.Value.OrderId;
                }
                return 0;
            }
        }
        public DateTime DatePlaced
        {
            get
            {
                if (this.Value != null)
                {
                    return this.Value.OrderDate;
                }
                if (this.demoLicense != null)
                {
                    return this.demoLicense.DateInstalled;
                }
                // With no license, the current time is returned, so the value changes on each
                // read.
                return DateTime.Now;
            }
        }
        public Product Product
        {
            get
            {
                if (this.Value != null)
                {
                    return Value.Product;
                }
                return Product.ConsoleManager;
            }
        }
        /// <summary>
        /// Counted as offline whenever there is no purchased license, including during an
        /// evaluation.
        /// </summary>
        public bool IsOffLine
        {
            get
            {
                if (this.Value == null)
                {
                    return true;
                }
                return Value.IsOffLine;
            }
        }
        public bool IsUnlimited
        {
            get
            {
                if (this.Value != null)
                {
                    return Value.IsUnlimited;
                }
                return false;
            }
        }
        public bool IsDemo
        {
            get
            {
                return this.demoLicense != null;
            }
        }
        /// <summary>
        /// True for any purchased license and false otherwise; the license's own grace-period state
        /// is not checked here.
        /// </summary>
        public bool IsGracePeriodValid
        {
            get
            {
                return this.Value != null;
            }
        }
        public DateTime GracePeriodExpiration
        {
            get
            {
                if (this.Value == null)
                {
                    return new DateTime();
                }
                return Value.GracePeriodExpiration;
            }
        }
        public bool IsInGracePeriod
        {
            get
            {
                if (this.Value == null)
                {
                    return false;
                }
                return Value.IsInGracePeriod;
            }
        }
        /// <summary>
        /// Node allowance of this host's registration alone, unlike MaxNodeCount, which is the
        /// license total.
        /// </summary>
        public int MaxInstanceNodeCount
        {
            get
            {
                return this.Registration.MaxNodes;
            }
        }
        public string Sku
        {
            get
            {
                if (this.Value != null)
                {
                    return this.Value.SKU;
                }
                if (this.demoLicense != null)
                {
                    return "DEMO";
                }
                return "N/A";
            }
        }
        /// <summary>
        /// Builds a new list on each read: every registration item of a purchased license, or the
        /// single local registration otherwise. The list is sorted by host, IP, MAC and node count,
        /// so callers get a stable order.
        /// </summary>
        public List<LicenseHostRegistration> RegistrationItems
        {
            get
            {
                List<LicenseHostRegistration> list = new List<LicenseHostRegistration>();
                if (this.Value != null)
                {
                    foreach (RegistrationItem ri in Value.RegistrationItems)
                    {
                        list.Add(new LicenseHostRegistration(ri));
                    }
                }
                else if (this.Registration != null)
                {
                    list.Add(Registration);
                }
                return list
                    .OrderBy(i => i.Host)
                    .ThenBy(i => i.IP)
                    .ThenBy(i => i.Mac)
                    .ThenBy(i => i.MaxNodes)
                    .ToList();

            }
        }
        public int MaxNodeCount
        {
            get
            {
                if (this.Value != null)
                {
                    return this.Value.NodeCount;
                }
                else if (this.demoLicense != null)
                {
                    return this.demoLicense.MaxNodes;
                }
                return 0;
            }
        }
        /// <summary>
        /// A demo reports its full allowance as registered, so demo values match MaxNodeCount.
        /// </summary>
        public int RegisteredNodeCount
        {
            get
            {
                if (this.Value != null)
                {
                    return this.Value.TotalNodeCount;
                }
                else if (this.demoLicense != null)
                {
                    return this.demoLicense.MaxNodes;
                }
                return 0;
            }
        }
        /// <summary>
        /// Reads a type byte first. A purchased or demo payload follows only for those two types;
        /// any other byte reads no payload. A flag then says whether a host registration follows.
        /// </summary>
        public void SerializeIn(BinaryReader br)
        {
            LicenseTypes licType = (LicenseTypes)br.ReadByte();
            switch (licType)
            {
                case LicenseTypes.EvriVio:
                    {
                        this.Value = new ITALicense(br);
                        break;
                    }
                case LicenseTypes.Demo:
                    {
                        this.demoLicense = new DemoLicense(br);
                        break;
                    }
            }
            if (br.ReadBoolean())
            {
                this.Registration = new LicenseHostRegistration(br);
            }
        }
        /// <summary>
        /// Writes the purchased license in preference to the demo. Unlicensed writes only the type
        /// byte, which SerializeIn reads back without a payload.
        /// </summary>
        public void SerializeOut(BinaryWriter bw)
        {
            if (this.Value != null)
            {
                bw.Write((byte)LicenseTypes.EvriVio);
                this.Value.SerializeOut(bw);
            }
            else if (this.demoLicense != null)
            {
                bw.Write((byte)LicenseTypes.Demo);
                this.demoLicense.SerializeOut(bw);
            }
            else
            {
                bw.Write((byte)LicenseTypes.Unlicensed);
            }
            if (this.Registration != null)
            {
                bw.Write(true);
                this.Registration.SerializeOut(bw);
            }
            else
            {
                bw.Write(false);
            }
        }
        public override string ToString()
        {
            return this.Key;
        }
        /// <summary>
        /// One-line summary; unlimited licenses show "UNL" in place of a node count.
        /// </summary>
        public string ToShortString()
        {
            if (this.IsUnlimited)
            {
                return string.Format("{0}  Key: {1}  Nodes: {2}  Exp: {3}",
                    this.ProductName,
                    this.Key,
                    "UNL",
                    this.DateExpires.ToShortDateString());

            }
            return string.Format("{0}  Key: {1}  Nodes: {2}  Exp: {3}",
                this.ProductName,
                this.Key,
                this.MaxNodeCount,
                this.DateExpires.ToShortDateString());
        }
        public string ProductVersion
        {
            get
            {
                // This is the version of the assembly holding License, not of the running
                // executable.
                return Assembly.GetExecutingAssembly().GetName().Version.ToString();
            }
        }
        /// <summary>
        /// Builds the multi-section plain-text report with CRLF line ends. currentHostInUseCount is
        /// the caller's count of configured nodes and only feeds the configured and available
        /// figures.
        /// </summary>
        public string ToDetailString(int currentHostInUseCount)
        {
            StringBuilder sb = new StringBuilder(4096);
            if (this.IsDemo)
            {
                sb.Append(" ------ Product Information------\r\n");
                sb.Append(" Name:        " + this.ProductName + "\r\n");
                sb.Append(" Version:     " + this.ProductVersion + "\r\n");
            }
            else
            {
                sb.Append(" ------ Product Information------\r\n");
                sb.Append(" Name:        " + this.ProductName + "\r\n");
                sb.Append(" Version:     " + this.ProductVersion + "\r\n");
            }
            sb.Append("\r\n ------ License Information ------\r\n");
            sb.Append(" License:           " + this.ToString() + "\r\n");
            if (this.IsUnlimited)
            {
                sb.Append(" Total # of nodes:  Unlimited\r\n");
            }
            else
            {
                sb.Append(" Total # of nodes:  " + this.MaxNodeCount.ToString() + "\r\n");
            }
            if (this.IsDemo)
            {
                sb.Append(" Demo expires on:   " + this.DateExpires.ToLongDateString() + "\r\n");
            }
            else
            {
                sb.Append(" Maintenance expires on: " + this.DateExpires.ToLongDateString() + "\r\n");
            }

            sb.Append("\r\n ------ Registration Information ------\r\n");
            if (!this.IsDemo)
            {
                sb.Append(string.Format(" MAC address:            {0}\r\n", this.Registration.DisplayMac));
            }

            if (this.IsUnlimited)
            {
                sb.Append(" # of instance nodes:    Unlimited\r\n");
                sb.Append(string.Format(" # of configured nodes:  {0}\r\n", currentHostInUseCount));
                sb.Append(" # of available nodes:   Unlimited\r\n");
            }
            else
            {
                sb.Append(string.Format(" # of instance nodes:    {0}\r\n", this.Registration.MaxNodes));
                sb.Append(string.Format(" # of configured nodes:  {0}\r\n", currentHostInUseCount));
                // Available nodes is the host's allowance minus nodes in use, with no floor: an
                // allowance of 50 with 12 in use gives 38, and 55 in use gives -5.
                sb.Append(string.Format(" # of available nodes:   {0}\r\n", (this.Registration.MaxNodes - currentHostInUseCount)));
            }
            // Order and customer sections are left out of demo reports. The customer section needs
            // a purchased license.
            if (!this.IsDemo)
            {
                sb.Append("\r\n ------ Order Information ------\r\n");
                sb.Append(string.Format(" Order number: {0}\r\n", this.OrderId));
                sb.Append(string.Format(" Purchased on: {0}\r\n", this.DatePlaced.ToLongDateString()));
            }
            if (this.Value != null)
            {
                sb.Append("\r\n ------ Registered To ------\r\n");
                AppendCustomerDetail(sb);
            }
            string s = sb.ToString();
            // The last section always ends with CRLF, which is removed so callers can append or
            // display the text without a trailing blank line.
            if (s.EndsWith("\r\n"))
            {
                s = s.Remove(s.Length - 2, 2);
            }
            return s;

        }
        /// <summary>
        /// Writes a postal-style block and skips empty fields. The name line and the city/state/zip
        /// line always end with CRLF, so missing fields leave a blank line, not a missing one. City
        /// carries its own comma, giving " Springfield, IL 62701".
        /// </summary>
        private void AppendCustomerDetail(StringBuilder strBldr)
        {
            Customer customer = this.Value.Customer;
            if (customer.FirstName != null &&
                customer.FirstName.Length > 0)
            {
                strBldr.Append(" " + customer.FirstName);
            }
            if (customer.LastName != null &&
                customer.LastName.Length > 0)
            {
                strBldr.Append(" " + customer.LastName);
            }
            strBldr.Append("\r\n");
            if (customer.Company != null &&
                customer.Company.Length > 0)
            {
                strBldr.Append(" " + customer.Company + "\r\n");
            }
            if (customer.Address1 != null &&
                customer.Address1.Length > 0)
            {
                strBldr.Append(" " + customer.Address1 + "\r\n");
            }
            if (customer.Address2 != null &&
                customer.Address2.Length > 0)
            {
                strBldr.Append(" " + customer.Address2 + "\r\n");
            }
            if (customer.City != null &&
                customer.City.Length > 0)
            {
                strBldr.Append(" " + customer.City + ",");
            }
            if (customer.State != null &&
                customer.State.Length > 0)
            {
                strBldr.Append(" " + customer.State);
            }
            if (customer.Zip != null &&
                customer.Zip.Length > 0)
            {
                strBldr.Append(" " + customer.Zip);
            }
            strBldr.Append("\r\n");
            if (customer.Country != null &&
                customer.Country.Length > 0)
            {

                strBldr.Append(" " + customer.Country + "\r\n");
            }
            if (customer.Email != null &&
                customer.Email.Length > 0)
            {
                strBldr.Append(" Email: " + customer.Email + "\r\n");
            }
        }
        /// <summary>
        /// Needs both first and last name; if either is missing or empty, the license email is
        /// used. Reading it requires a purchased license, since Customer comes from Value.
        /// </summary>
        private string FullName
        {
            get
            {
                Customer customer = this.Value.Customer;
                if (!string.IsNullOrEmpty(customer.FirstName) &&
                    !string.IsNullOrEmpty(customer.LastName))
                {
                    return string.Format("{0} {1}", customer.FirstName.Trim(), customer.LastName.Trim());
                }
                return this.Email;
            }
        }

        /// <summary>
        /// Replaces each placeholder in the template with its license value, one tag at a time. The
        /// Contains guard means a tag's property is read only when the template holds that tag. A
        /// value inserted earlier that itself contains a later tag would be replaced again. {HOST}
        /// and {LOCALHOST} both give the machine name; currentCount fills the in-use node tag.
        /// </summary>
        public string ReplaceTags(string buf, int currentCount)
        {
            const string NAME = "{NAME}";
            const string HOST = "{HOST}";
            const string PRODUCT_NAME = "{PRODUCT_NAME}";
            const string ORDER_DATE = "{ORDER_DATE}";
            const string ORDER_NUMBER = "{ORDER_NUMBER}";
            const string LICENSE_KEY = "{LICENSE_KEY}";
            const string SKU = "{SKU}";
            const string MAX_NODE_COUNT = "{MAX_NODE_COUNT}";
            const string CURRENT_NODE_COUNT = "{CURRENT_NODE_COUNT}";
            const string MAX_INSTANCE_NODE_COUNT = "{MAX_INSTANCE_NODE_COUNT}";
            const string INSTANCE_IN_USE_NODE_COUNT = "{INSTANCE_IN_USE_NODE_COUNT}";
            const string REGISTRATION_ITEMS = "{REGISTRATION_ITEMS}";
            const string LOCALHOST = "{LOCALHOST}";
            const string FILENAME = "{FILENAME}";

            if (buf.Contains(HOST))
            {
                buf = buf.Replace(HOST, Environment.MachineName);
            }
            if (buf.Contains(NAME))
            {
                buf = buf.Replace(NAME, this.FullName);
            }
            if (buf.Contains(PRODUCT_NAME))
            {
                buf = buf.Replace(PRODUCT_NAME, this.ProductName);
            }
            if (buf.Contains(ORDER_DATE))
            {
                buf = buf.Replace(ORDER_DATE, this.DatePlaced.ToShortDateString());
            }
            if (buf.Contains(ORDER_NUMBER))
            {
                buf = buf.Replace(ORDER_NUMBER, this.OrderId.ToString());
            }
            if (buf.Contains(LICENSE_KEY))
            {
                buf = buf.Replace(LICENSE_KEY, this.Key);
            }
            if (buf.Contains(SKU))
            {
                buf = buf.Replace(SKU, this.Sku);
            }
            if (buf.Contains(MAX_NODE_COUNT))
            {
                buf = buf.Replace(MAX_NODE_COUNT, this.MaxNodeCount.ToString());
            }
            if (buf.Contains(CURRENT_NODE_COUNT))
            {
                buf = buf.Replace(CURRENT_NODE_COUNT, this.Value.TotalNodeCount.ToString());
            }
            if (buf.Contains(MAX_INSTANCE_NODE_COUNT))
            {
                buf = buf.Replace(MAX_INSTANCE_NODE_COUNT, this.MaxInstanceNodeCount.ToString());
            }
            if (buf.Contains(MAX_INSTANCE_NODE_COUNT))
            {
                buf = buf.Replace(MAX_INSTANCE_NODE_COUNT, this.MaxInstanceNodeCount.ToString());
            }
            if (buf.Contains(INSTANCE_IN_USE_NODE_COUNT))
            {
                buf = buf.Replace(INSTANCE_IN_USE_NODE_COUNT, currentCount.ToString());
            }
            if (buf.Contains(LOCALHOST))
            {
                buf = buf.Replace(LOCALHOST, Environment.MachineName);
            }
            if (buf.Contains(FILENAME))
            {
                buf = buf.Replace(FILENAME, this.Value.FileName);
            }
            return buf;

        }
        /// <summary>
        /// Column order matches the array returned by LicenseHostRegistration.ToRow. Rows follow
        /// the sorted order of RegistrationItems.
        /// </summary>
        public DataTableEx GetRegistrationItemsDataTable()
        {
            DataTableEx dt = new DataTableEx("Registered Installations");
            dt.AddColumn("Host");
            dt.AddColumn("IP");
            dt.AddColumn("MAC Address");
            dt.AddColumn("Node Count");
            foreach (LicenseHostRegistration item in this.RegistrationItems)
            {
                dt.AddRow(item.ToRow());
            }
            return dt;
        }
    }
    /// <summary>
    /// One licensed installation: host name, local IP, MAC and node allowance. DisplayMac is always
    /// derived from Mac, never stored or serialized.
    /// </summary>
    public class LicenseHostRegistration : IComparable
    {
        public string Host;
        public string IP;
        public string Mac;
        public string DisplayMac;
        public int MaxNodes;

        const string LOCALHOST = "127.0.0.1";
        public LicenseHostRegistration(
            string mac,
            int maxNodes)
        {
            // The MAC is normalized first, so Mac and DisplayMac both use the validated form.
            mac = Utils.TrimAndValidateMac(mac);
            this.Mac = mac;
            this.DisplayMac = Utils.DisplayMac(this.Mac);
            this.MaxNodes = maxNodes;
            this.Host = Environment.MachineName;
            // A locally built registration always names this machine and the loopback address, not
            // a real network address.
            this.IP = LOCALHOST;
        }
        public LicenseHostRegistration(RegistrationItem reg)
        {
            this.Mac = reg.Mac;
            this.DisplayMac = Utils.DisplayMac(this.Mac);
            this.MaxNodes = reg.NodeCount;
            this.Host = reg.Host;
            this.IP = reg.LocalIp;
        }
        /// <summary>
        /// Reads MAC, node count, host and IP in the order SerializeOut writes them.
        /// </summary>
        public LicenseHostRegistration(BinaryReader br)
        {
            this.Mac = br.ReadString();
            this.DisplayMac = Utils.DisplayMac(this.Mac);
            this.MaxNodes = br.ReadInt32();
            this.Host = br.ReadString();
            this.IP = br.ReadString();
        }
        public void SerializeOut(BinaryWriter bw)
        {
            bw.WriteString(this.Mac);
            bw.Write(this.MaxNodes);
            bw.WriteString(this.Host);
            bw.WriteString(this.IP);
        }
        public object[] ToRow()
        {
            object[] row = new object[4];
            row[0] = this.Host;
            row[1] = this.IP;
            row[2] = this.DisplayMac;
            row[3] = this.MaxNodes;
            return row;
        }
        public override string ToString()
        {
            // Uses the raw MAC string, not the display form.
            return string.Format("{0} {1} {2} {3}", this.Host, this.IP, this.Mac, this.MaxNodes);
        }
        #region IComparable Members

        /// <summary>
        /// Orders by host, then IP, then MAC with culture-sensitive string comparison, then node
        /// count. The same instance compares equal, and a non-registration or null argument returns
        /// -1, so this instance sorts before it.
        /// </summary>
        public int CompareTo(object obj)
        {
            LicenseHostRegistration d = obj as LicenseHostRegistration;
            if (this == d)
            {
                return 0;
            }
            if (d == null)
            {
                return -1;
            }
            //
            // Weed out different host strings
            //
            int c = string.Compare(this.Host, d.Host);
            if (c != 0)
            {
                return c;
            }
            //
            // Weed out different ip strings
            //
            c = string.Compare(this.IP, d.IP);
            if (c != 0)
            {
                return c;
            }
            //
            // Weed out different mac string
            //
            c = string.Compare(this.Mac, d.Mac);
            if (c != 0)
            {
                return c;
            }
            //
            // Weed out different MaxNodes values
            //
            c = this.MaxNodes - d.MaxNodes;
            if (c != 0)
            {
                return c;
            }
            return 0;
        }

        #endregion
    }
}
