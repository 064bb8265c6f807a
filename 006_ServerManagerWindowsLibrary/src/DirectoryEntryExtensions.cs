/*
 * Wraps System.DirectoryServices queries against Active Directory. It resolves the default naming
 * context, expands a user or group name into a list of SAM account names, and checks whether a
 * name is a non-machine user account. GetUserList is the main entry point: it calls IsUserAccount
 * first, then either GetAllUsers, or GetDistinguishedName followed by GetGroupUsers, all searching
 * under the same DirectoryEntry root. Every value placed into an LDAP filter passes through
 * EscapeFilterValue first. A COM error equal to SERVER_NOT_OPERATIONAL is rethrown as a report
 * error, while other lookup failures fall back to treating the input as a single user or as
 * invalid.
 */
using ServerManagerLibrary;
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using XPlatformShared;

namespace ServerManagerWindowsLibrary
{
    public static class DirectoryEntryExtensions
    {
        public const string ROOTDSE = "LDAP://rootDSE";
        private const string SAM_ACCOUNT_NAME = "SAMAccountName";
        private const string SAM_ACCOUNT_TYPE = "samaccounttype";
        private const string DISTINGUISHED_NAME = "distinguishedName";
        private const string BUILTIN = "BUILTIN";

        public const string ORGANIZATIONALUNIT = "organizationalUnit";
        public const string USER = "user";
        public const string COMPUTER = "computer";
        public const string NAME = "name";
        public const string USERPRINCIPALNAME = "userPrincipalName";
        public const string LOCKOUTTIME = "lockouttime";
        public const string LOCKOUTDURATION = "lockoutDuration";
        public const string MSDSRESULTANTPSO = "msDS-ResultantPSO";
        public const string MSDSLOCKOUTDURATION = "msDS-LockoutDuration";
        /// <summary>
        /// COM error code that the catch blocks single out: only this code is rethrown, and other
        /// COM errors are absorbed.
        /// </summary>
        private const int SERVER_NOT_OPERATIONAL = -2147016646;

        public static DirectoryEntry GetDefaultDirectoryEntry(Action<Level, string> log)
        {
            string rootUrl = null;

            try
            {
                log(Level.Verbose, Resources.DIRECTORY_SERVICES_DISCOVERING);

                DirectoryEntry de = new DirectoryEntry(ROOTDSE);

                rootUrl = (string)de.Properties["defaultNamingContext"].Value;
                string path = "LDAP://" + rootUrl;
                de = new DirectoryEntry(path);

                DirectoryServiceModel model = new DirectoryServiceModel();
                model.Name = de.Name;
                model.Path = rootUrl;

                log(Level.Verbose, Resources.DIRECTORY_SERVICES_DISCOVER_SUCCESS
                    .AppendKvp(Resources.PATH, path));

                return de;
            }
            catch (Exception ex)
            {
                log(Level.Info, Resources.DIRECTORY_SERVICES_DISCOVER_ERROR
                    .AppendKvp(Resources.ERROR, ex.Message));

                return null;
            }
        }

        /// <summary>
        /// Expands a name into SAM account names. A name that is itself a user account gives a
        /// one-element list, and the exact words "users" or "domain users" (any case) give every
        /// user. Anything else is looked up as a group and expanded through its members. Returns
        /// null when the group is not found, and an empty list when the group has no matching
        /// members.
        /// </summary>
        public static List<string> GetUserList(this DirectoryEntry de, string userNameOrGroup, Action<Level, string> log)
        {
            List<string> users = null;

            try
            {
                if (de.IsUserAccount(userNameOrGroup))
                {
                    users = new List<string>();
                    if (!users.Contains(userNameOrGroup))
                    {
                        users.Add(userNameOrGroup);
                        log(Level.Debug, "Verified user.  User: " + userNameOrGroup);
                    }
                }
                else if (string.Compare("users", userNameOrGroup, true) == 0 ||
                    string.Compare("domain users", userNameOrGroup, true) == 0)
                {
                    users = GetAllUsers(de);
                    log(Level.Debug, "Retreived user list.  Count: " + users.Count);
                }
                else
                {
                    string path = GetDistinguishedName(de, userNameOrGroup);
                    if (!string.IsNullOrEmpty(path))
                    {
                        users = GetGroupUsers(de, path);
                        if (users != null && users.Count > 0)
                        {
                            log(Level.Debug, "Retreived user list for group.  Path: " + path + "  Group: " + userNameOrGroup + "  Count: " + users.Count);
                        }
                        else
                        {
                            log(Level.Debug, "Retreived empty user list for group.  Path: " + path + "  Group: " + userNameOrGroup);
                        }
                    }
                    else
                    {
                        log(Level.Debug, "Group not found.  Username or Group: " + userNameOrGroup);
                    }
                }
            }
            catch (COMException cex)
            {
                // Only this error aborts the caller; it is wrapped with the entry path and message
                // so the report can show which directory failed.
                if (cex.ErrorCode == SERVER_NOT_OPERATIONAL)
                {
                    throw ExceptionExtensions.Create(Resources.REPORT_ERROR_AD, new Dictionary<string, object> { { Resources.PATH, de.Path }, { Resources.ERROR, cex.Message } }, cex);
                }
                else
                {
                    // Any other COM error falls back to a one-element list holding the input name,
                    // replacing any partial result, so the caller still gets an entry to work
                    // with.
                    users?.Clear();
                    if (users == null)
                    {
                        users = new List<string>();
                    }
                    users.Add(userNameOrGroup);
                    log(Level.Debug, "COM error while quering AD.  " + cex.Message + ".");
                }
            }
            catch (System.Exception ex)
            {
                // Non-COM failures take the same fallback: the input name alone is returned.
                users?.Clear();
                if (users == null)
                {
                    users = new List<string>();
                }
                users.Add(userNameOrGroup);
                log(Level.Debug, "Errored while quering AD.  " + ex.Message + ".");
            }

            return users;
        }

        /// <summary>
        /// Answers whether a name is a directory user and caches each answer in userHash under the
        /// name left after GetUserName strips any prefix, so repeated entries for one account cost
        /// a single search. A COM failure other than SERVER_NOT_OPERATIONAL returns false without
        /// caching, so the next call searches again; other exception types propagate.
        /// </summary>
        public static bool IsADUserValid(this DirectoryEntry de, Dictionary<string, bool> userHash, string userName)
        {
            try
            {
                userName = GetUserName(userName);

                if (userHash.ContainsKey(userName))
                {
                    return userHash[userName];
                }

                bool isValid = de.IsUserAccount(userName);
                // Add cannot hit a duplicate key here because ContainsKey just returned false for
                // this name.
                userHash.Add(userName, isValid);

                return isValid;
            }
            catch (COMException cex)
            {
                if (cex.ErrorCode == SERVER_NOT_OPERATIONAL)
                {
                    throw ExceptionExtensions.Create(Resources.REPORT_ERROR_AD, new Dictionary<string, object> { { Resources.PATH, de.Path }, { Resources.ERROR, cex.Message } }, cex);
                }

                return false;
            }
        }

        /// <summary>
        /// Strips a leading current-process domain name or BUILTIN, plus one backslash after it.
        /// When UserDomainName is CORP, "CORP\svc01" becomes "svc01" and "BUILTIN\Users" becomes
        /// "Users"; a name with neither prefix is returned unchanged. The prefix checks are
        /// case-sensitive, and a null input throws.
        /// </summary>
        public static string GetUserName(string val)
        {
            if (val.StartsWith(System.Environment.UserDomainName))
            {
                val = val.Remove(0, System.Environment.UserDomainName.Length);
                if (val.StartsWith(@"\"))
                {
                    val = val.Remove(0, 1);
                }
            }
            else if (val.StartsWith(BUILTIN))
            {
                val = val.Remove(0, BUILTIN.Length);
                if (val.StartsWith(@"\"))
                {
                    val = val.Remove(0, 1);
                }
            }

            return val;
        }

        /// <summary>
        /// Lists the SAM account names of every object with objectClass user under the entry,
        /// sorted ascending.
        /// </summary>
        private static List<string> GetAllUsers(this DirectoryEntry de)
        {
            List<string> list = new List<string>();

            using (DirectorySearcher ds = new DirectorySearcher(de))
            {
                ds.Filter = "(&(objectClass=user))";
                ds.PropertiesToLoad.Add(SAM_ACCOUNT_NAME);
                ds.Sort = new SortOption(SAM_ACCOUNT_NAME, SortDirection.Ascending);
                // A non-zero PageSize makes the searcher fetch results page by page, so the result
                // set is not cut off after one page; SizeLimit 0 sets no client-side cap.
                ds.PageSize = 10000;
                ds.SizeLimit = 0;

                using (SearchResultCollection results = ds.FindAll())
                foreach (SearchResult result in results)
                {
                    string userName = (string)result.Properties[SAM_ACCOUNT_NAME][0];

                    // Names ending in $ are skipped, along with Guest and DefaultAccount, so those
                    // accounts never appear in the all-users list.
                    if (userName.EndsWith("$") || userName == "Guest" || userName == "DefaultAccount")
                    {
                        continue;
                    }
                    list.Add(userName);
                }

                return list;
            }
        }

        /// <summary>
        /// Takes a group's name and returns the distinguishedName
        /// of the first match, or null when nothing matches.
        /// </summary>
        private static string GetDistinguishedName(this DirectoryEntry searchRoot, string groupName)
        {
            using (DirectorySearcher ds = new DirectorySearcher(searchRoot))
            {
                ds.Filter = "(&(objectClass=group)(name=" + EscapeFilterValue(groupName) + "))";
                ds.PropertiesToLoad.Add(DISTINGUISHED_NAME);

                using (SearchResultCollection results = ds.FindAll())
                foreach (SearchResult result in results)
                {
                    // Returning inside the loop still disposes the collection and the searcher
                    // through the using blocks; when several groups share the name, only the first
                    // hit counts.
                    return result.Properties[DISTINGUISHED_NAME][0].ToString();
                }

                return null;
            }
        }

        /// <summary>
        /// Lists the SAM account names of user objects whose memberOf matches the given
        /// distinguished name under the filter's matching rule, sorted and paged like GetAllUsers.
        /// Empty names are skipped, and a group with no matching users gives an empty list.
        /// </summary>
        public static List<string> GetGroupUsers(this DirectoryEntry de, string distinguishedPath)
        {
            List<string> list = new List<string>();

            using (DirectorySearcher ds = new DirectorySearcher(de))
            {
                ds.Filter = "(&(objectClass=user)(memberOf:1.2.840.113556.1.4.1941:=" + EscapeFilterValue(distinguishedPath) + "))";
                ds.PropertiesToLoad.Add(SAM_ACCOUNT_NAME);
                ds.Sort = new SortOption(SAM_ACCOUNT_NAME, SortDirection.Ascending);
                ds.PageSize = 10000;
                ds.SizeLimit = 0;

                using (SearchResultCollection results = ds.FindAll())
                foreach (SearchResult result in results)
                {
                    string userName = result.Properties[SAM_ACCOUNT_NAME][0].ToString();

                    if (string.IsNullOrEmpty(userName))
                    {
                        continue;
                    }

                    list.Add(userName);
                }

                return list;
            }
        }

        /// <summary>
        /// True when a user object with this exact SAM account name exists and its samAccountType
        /// does not carry all MACHINE_ACCOUNT bits. For a normal user, 0x30000000 &amp; 0x30000001
        /// gives 0x30000000, which differs from the mask, so the result is true. A machine's
        /// 0x30000001 yields the mask itself, so the result is false.
        /// </summary>
        private static bool IsUserAccount(this DirectoryEntry de, string userNameOrGroup)
        {
            using (DirectorySearcher ds = new DirectorySearcher(de))
            {
                ds.Filter = "(&(objectClass=user)(SAMAccountName=" + EscapeFilterValue(userNameOrGroup) + "))";
                ds.PropertiesToLoad.Add(SAM_ACCOUNT_TYPE);

                // FindOne returns null when nothing matches, and that case is reported as "not a
                // user" rather than as an error.
                SearchResult result = ds.FindOne();

                if (result == null)
                {
                    return false;
                }

                int samAccountType = (int)result.Properties[SAM_ACCOUNT_TYPE][0];

                if ((SamAccountType.MACHINE_ACCOUNT & samAccountType) == SamAccountType.MACHINE_ACCOUNT)
                {
                    return false;
                }
                else
                {
                    return true;
                }
            }
        }

        /// <summary>
        /// Escapes the characters that carry meaning in an LDAP search filter as a backslash plus
        /// two hex digits. Input such as "a*b" becomes "a\2ab", so the asterisk is matched
        /// literally instead of as a wildcard. Other characters are copied unchanged, and null
        /// returns null.
        /// </summary>
        private static string EscapeFilterValue(string value)
        {
            if (value == null)
            {
                return null;
            }

            StringBuilder sb = new StringBuilder(value.Length);
            foreach (char c in value)
            {
                switch (c)
                {
                    case '\\':
                        sb.Append(@"\5c");
                        break;
                    case '*':
                        sb.Append(@"\2a");
                        break;
                    case '(':
                        sb.Append(@"\28");
                        break;
                    case ')':
                        sb.Append(@"\29");
                        break;
                    case '\0':
                        sb.Append(@"\00");
                        break;
                    default:
                        sb.Append(c);
                        break;
                }
            }

            return sb.ToString();
        }
    }
}
