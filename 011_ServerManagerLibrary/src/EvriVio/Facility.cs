/*
 * Lists the syslog facility codes 0 to 23. For example, a PRI value of 165 gives facility 165 / 8
 * = 20 (Local4), with severity 165 % 8 = 5.
 */
namespace EvriVio
{
    /// <summary>
    /// Syslog facility (RFC 5424): a message's PRI value divided by 8.
    /// </summary>
    public enum Facility : byte
    {
        Kern = 0,
        User = 1,
        Mail = 2,
        Daemon = 3,
        Auth = 4,
        Syslog = 5,
        Lpr = 6,
        News = 7,
        Uucp = 8,
        Clock = 9,
        Auth10 = 10,
        Ftp = 11,
        Ntp = 12,
        Auth13 = 13,
        Auth14 = 14,
        Clock15 = 15,
        Local0 = 16,
        Local1 = 17,
        Local2 = 18,
        Local3 = 19,
        Local4 = 20,
        Local5 = 21,
        Local6 = 22,
        Local7 = 23,
    }
}
