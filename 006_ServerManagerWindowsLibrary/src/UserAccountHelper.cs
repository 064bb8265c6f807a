/*
 * Resolves a Windows SID string to an account name by querying Win32_UserAccount over WMI. If the
 * given scope finds no match, it tries the local machine next. If neither finds a match, or the
 * local query throws, the SID string itself is returned.
 */
using System;
using System.Management;
using XPlatformWindowsShared.Wmi;

namespace ServerManagerWindowsLibrary
{
    public static class UserAccountHelper
    {
        public static string GetUserFromSid(ManagementScope ms, string sid)
        {
            string retVal = GetUserFromSidInternal(ms, sid);
            // Getting the SID back means the lookup found nothing; a real account name never
            // equals its SID string here.
            if (retVal == sid)
            { // didn't resolve, try a local scope
                try
                {
                    retVal = GetUserFromSidInternal(WmiHelper.GetLocalManagementScope(), sid);
                }
                catch (Exception)
                {
                    // do nothing, return the sid string
                }
            }
            return retVal;
        }

        private static string GetUserFromSidInternal(ManagementScope ms, string sid)
        {
            // The SID is escaped so that a backslash or quote cannot end the WQL string literal
            // early. The first row returned gives the name.
            using (var col = WmiUtil.GetCollection(ms, $"Select Name from Win32_UserAccount where sid='{EscapeWqlString(sid)}'"))
            {
                foreach (ManagementObject mo in col)
                {
                    // just get the first
                    using (mo)
                    {
                        return (string)mo["Name"];
                    }
                }
            }
            return sid;
        }

        private static string EscapeWqlString(string value)
        {
            if (value == null)
            {
                return null;
            }
            return value.Replace("\\", "\\\\").Replace("'", "\\'");
        }
    }
}
