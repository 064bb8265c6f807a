/*
 * Adds the result texts and column labels of the network and protocol monitors to the partial
 * Resources class. Each property returns a fixed English literal, and its name is the key that
 * Resources.ResourceManager finds it by.
 */
namespace ServerManagerLibrary
{
    /// <summary>
    /// Texts of the network and protocol monitors (ping, HTTP, DNS, block lists, NTP, WHOIS,
    /// mail, SSH, throughput).
    /// </summary>
    public static partial class Resources
    {
        public static string ADDRESS => "Address";
        /// <summary>
        /// Texts for failed checks (DNS, WHOIS, HTTP content, mail, NTP) are full sentences, while
        /// labels such as ADDRESS or STRATUM are bare nouns for headers or field names.
        /// </summary>
        public static string DNS_ADDRESS_NOT_FOUND => "The expected address is not among the answers.";
        public static string DNS_ZONE => "Zone";
        public static string DNSBL_LISTED => "Listed";
        public static string DNSBL_NOT_LISTED => "Not listed";
        public static string DOMAIN_EXPIRATION_DATE_NOT_FOUND => "The WHOIS answer has no expiration date.";
        public static string DOMAIN_EXPIRED => "The domain has expired.";
        public static string DOMAIN_EXPIRES_IN => "The domain expires soon.";
        /// <summary>
        /// The unit is part of the label, so a value shown under it should be in bits per second,
        /// not bytes; the same holds for UPLOAD_BITS_PER_SECOND.
        /// </summary>
        public static string DOWNLOAD_BITS_PER_SECOND => "Download (bits/s)";
        public static string EMAIL_MONITOR_MESSAGE_NOT_RECEIVED => "The test message did not arrive in time.";
        public static string EMAIL_MONITOR_TEST_MESSAGE => "Test message of the email monitor.";
        public static string HTTP_CONTENT_FOUND => "The page contains a text it must not contain.";
        public static string HTTP_CONTENT_NOT_FOUND => "The page does not contain the text it must contain.";
        public static string LEAP_INDICATOR => "Leap indicator";
        public static string MODE => "Mode";
        public static string NTP_CLOCK_NOT_SYNCHRONIZED => "The time server's clock is not synchronized.";
        public static string NTP_INVALID_RESPONSE => "The time server's answer is too short.";
        public static string OFFSET => "Offset";
        public static string OUTPUT => "Output";
        public static string ROUND_TRIP_TIME => "Round trip time";
        public static string STATUS_CODE => "Status code";
        public static string STRATUM => "Stratum";
        public static string TEXT => "Text";
        public static string UPLOAD_BITS_PER_SECOND => "Upload (bits/s)";
    }
}
