using System;
using System.Security.Principal;

namespace ServerManagerWindowsLibrary
{
    /// <summary>
    /// Turns security identifiers into account names ("DOMAIN\user") and back. When the name
    /// cannot be looked up (unknown account, or no Windows accounts here), the SID is shown in
    /// its "S-1-5-..." form.
    /// </summary>
    public static class UserSidHelper
    {
        /// <summary>
        /// The account name of a binary SID; an empty string for no SID.
        /// </summary>
        public static string GetUserSidStr(byte[] sid)
        {
            if (sid == null || sid.Length == 0)
            {
                return string.Empty;
            }
            try
            {
                return GetUserSidStr(null, new SecurityIdentifier(sid, 0).Value);
            }
            catch (ArgumentException)
            {
                return BitConverter.ToString(sid);
            }
        }

        /// <summary>
        /// The account name of a SID in its "S-1-5-..." form.
        /// </summary>
        public static string GetUserSidStr(string host, string sid)
        {
            try
            {
                return ((NTAccount)new SecurityIdentifier(sid).Translate(typeof(NTAccount))).Value;
            }
            catch (Exception)
            {
                return sid;
            }
        }

        /// <summary>
        /// The binary SID of an account, or null when it cannot be looked up.
        /// </summary>
        public static byte[] GetUserSid(string host, string userName)
        {
            try
            {
                var sid = (SecurityIdentifier)new NTAccount(userName).Translate(typeof(SecurityIdentifier));
                var bytes = new byte[sid.BinaryLength];
                sid.GetBinaryForm(bytes, 0);
                return bytes;
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
