/*
 * Queries Active Directory through DirectorySearcher to decide whether a name is a user account,
 * to expand a group into its member account names, to list all users, and to read chosen
 * properties of one user. The public entry points turn a COMException whose code is
 * SERVER_NOT_OPERATIONAL into a report error. Other failures go to a fallback result: false, an
 * empty list, or a list holding just the queried name. Every search filter built from caller input
 * goes through EscapeLdapFilter first. IsADUserValid also keeps a caller-owned cache of answers
 * keyed by the name after GetUserName has stripped its prefix.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Runtime.InteropServices;
using System.Text;

using XPlatformShared;

using ServerManagerLibrary;

namespace ServerManagerWindowsLibrary
{
    public static class DirectoryServicesHelperEx
    {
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
        /// The only COM error code that escapes these helpers; any other COMException is handled
        /// locally.
        /// </summary>
        private const int SERVER_NOT_OPERATIONAL = unchecked((Int32)0x8007203A);

        /// <summary>
        /// The caller owns userHash and must pass the same dictionary across calls for the cache to
        /// help; it is not thread-safe.
        /// </summary>
        public static bool IsADUserValid(DirectoryEntry de, Dictionary<string, bool> userHash, string userName)
        {
            try
            {
                userName = GetUserName(userName);

                if (userHash.ContainsKey(userName))
                {
                    return userHash[userName];
                }

                bool isValid = IsUserAccount(de, userName);
                userHash.Add(userName, isValid);
                return isValid;
            }
            catch (COMException e)
            {
                // Other COM errors return false without caching, so a later call for the same name
                // queries the directory again.
                if (e.ErrorCode == SERVER_NOT_OPERATIONAL)
                {
                    throw Resources.REPORT_ERROR_AD.Create(
                        new Dictionary<string, object>() { { Resources.PATH, de.Path }, { Resources.ERROR, e.Message } },
                        e);
                }

                return false;
            }
        }

        /// <summary>
        /// Strips a leading current domain name or "BUILTIN", then one backslash if present, e.g.
        /// "BUILTIN\Administrators" becomes "Administrators". The prefix test is case-sensitive,
        /// and a match is removed even without a following backslash.
        /// </summary>
        public static string GetUserName(string val)
        {
            if (val.StartsWith(Environment.UserDomainName))
            {
                val = val.Remove(0, Environment.UserDomainName.Length);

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
        /// Returns a one-item list for a user account, every user for the names "users" or "domain
        /// users" (any case), the members of a matching group otherwise, and null when no group has
        /// that name. On an error other than server-not-operational, it returns a list holding only
        /// the input name.
        /// </summary>
        public static List<string> GetUserList(DirectoryEntry de, string userNameOrGroup, Action<Level, string> logger)
        {
            List<string> users = null;

            try
            {
                if (IsUserAccount(de, userNameOrGroup))
                {
                    users = new List<string>();
                    if (!users.Contains(userNameOrGroup))
                    {
                        users.Add(userNameOrGroup);
                        logger(Level.INFO, $"Verified user.  User: {userNameOrGroup}");
                    }
                }
                else if (string.Compare("users", userNameOrGroup, true) == 0 || string.Compare("domain users", userNameOrGroup, true) == 0)
                {
                    users = GetAllUsers(de);
                    logger(Level.INFO, $"Retreived user list.  Count: {users.Count}");
                }
                else
                {
                    // Group names that also match a user account never reach this branch, because
                    // the user check runs first.
                    string path = GetDistinguishedName(de, userNameOrGroup);
                    if (!string.IsNullOrEmpty(path))
                    {
                        users = GetGroupUsers(de, path);
                        if (users != null && users.Count > 0)
                        {
                            logger(Level.INFO, $"Retreived user list for group.  Path: {path}  Group: {userNameOrGroup}  Count: {users.Count}");
                        }
                        else
                        {
                            logger(Level.INFO, "Retreived empty user list for group.  Path: " + path + "  Group: " + userNameOrGroup);
                        }
                    }
                    else
                    {
                        logger(Level.INFO, "Group not found.  Username or Group: " + userNameOrGroup);
                    }
                }
            }
            catch (COMException e)
            {
                if (e.ErrorCode == SERVER_NOT_OPERATIONAL)
                {
                    throw Resources.REPORT_ERROR_AD.Create(
                        new Dictionary<string, object>() { { Resources.PATH, de.Path }, { Resources.ERROR, e.Message } },
                        e);
                }

                // Any partial result is dropped so the fallback list contains exactly the queried
                // name.
                users?.Clear();
                if (users == null)
                {
                    users = new List<string>();
                }
                users.Add(userNameOrGroup);

                logger(Level.INFO, "COM error while quering AD.  " + e.Message + ".");
            }
            catch (Exception e)
            {
                users?.Clear();
                if (users == null)
                {
                    users = new List<string>();
                }
                users.Add(userNameOrGroup);

                logger(Level.INFO, "Errored while quering AD.  " + e.Message + ".");
            }
            return users;
        }

        /// <summary>
        /// Unlike GetUserList, errors here yield an empty list rather than the input, and the
        /// rethrown report error carries no path.
        /// </summary>
        public static List<string> GetAllUsers(DirectoryEntry de, Action<Level, string> logger)
        {
            List<string> users = null;

            try
            {
                users = DirectoryServicesHelperEx.GetAllUsers(de);
                logger(Level.INFO, $"Retreived user list.  Count: {users.Count}");
            }
            catch (COMException e)
            {
                if (e.ErrorCode == SERVER_NOT_OPERATIONAL)
                {
                    throw Resources.REPORT_ERROR_AD.Create(
                        new Dictionary<string, object>() { { Resources.ERROR, e.Message } },
                        e);
                }

                users?.Clear();
                if (users == null)
                {
                    users = new List<string>();
                }

                logger(Level.INFO, "COM error while quering AD.  " + e.Message + ".");
            }
            catch (Exception e)
            {
                users?.Clear();
                if (users == null)
                {
                    users = new List<string>();
                }

                logger(Level.INFO, "Errored while quering AD.  " + e.Message + ".");
            }
            return users;
        }

        /// <summary>
        /// PageSize turns on a paged search so result sets larger than one server page are still
        /// returned in full, and SizeLimit 0 sets no client-side cap. Results come back sorted by
        /// SAMAccountName.
        /// </summary>
        private static List<string> GetAllUsers(DirectoryEntry searchRoot)
        {
            List<string> list = new List<string>();
            using (DirectorySearcher searcher = new DirectorySearcher(searchRoot))
            {
                searcher.Filter = "(&(objectClass=user))";
                searcher.PropertiesToLoad.Add(SAM_ACCOUNT_NAME);

                searcher.Sort = new SortOption(SAM_ACCOUNT_NAME, SortDirection.Ascending);
                searcher.PageSize = 10000;
                searcher.SizeLimit = 0;

                using (SearchResultCollection results = searcher.FindAll())
                foreach (SearchResult searchResult in results)
                {
                    // Assumes every user object returns a SAMAccountName; a result without one
                    // would throw and be handled by the public wrapper's catch.
                    string accountName = (string)searchResult.Properties[SAM_ACCOUNT_NAME][0];
                    // Names ending in "$" are excluded along with the exact, case-sensitive names
                    // "Guest" and "DefaultAccount".
                    if (accountName.EndsWith("$") || accountName == "Guest" || accountName == "DefaultAccount")
                    {
                        //Ignore
                    }
                    else
                    {
                        list.Add(accountName);
                    }
                }
            }

            return list;
        }

        /// <summary>
        /// Computer objects also match objectClass=user, so a found account is rejected when all
        /// bits of SamAccountType.MACHINE_ACCOUNT are set in its samAccountType.
        /// </summary>
        private static bool IsUserAccount(DirectoryEntry de, string userNameOrGroup)
        {
            using (DirectorySearcher searcher = new DirectorySearcher(de))
            {
                searcher.Filter = "(&(objectClass=user)(SAMAccountName=" + EscapeLdapFilter(userNameOrGroup) + "))";
                searcher.PropertiesToLoad.Add(SAM_ACCOUNT_TYPE);
                SearchResult searchResult = searcher.FindOne();
                if (searchResult == null)
                {
                    return false;
                }

                int samAccountType = (int)searchResult.Properties[SAM_ACCOUNT_TYPE][0];
                if (SamAccountType.MACHINE_ACCOUNT == (samAccountType & SamAccountType.MACHINE_ACCOUNT))
                {
                    return false;
                }

                return true;
            }
        }

        /// <summary>
        /// Returns the distinguished name of the first group whose name matches, or null when none
        /// does. Returning inside the loop still disposes the collection and searcher through the
        /// using blocks.
        /// </summary>
        private static string GetDistinguishedName(DirectoryEntry searchRoot, string groupName)
        {
            using (DirectorySearcher searcher = new DirectorySearcher(searchRoot))
            {
                searcher.Filter = "(&(objectClass=group)(name=" + EscapeLdapFilter(groupName) + "))";
                searcher.PropertiesToLoad.Add(DISTINGUISHED_NAME);

                using (SearchResultCollection results = searcher.FindAll())
                foreach (SearchResult searchResult in results)
                {
                    return searchResult.Properties[DISTINGUISHED_NAME][0].ToString();
                }
            }

            return null;
        }

        /// <summary>
        /// The distinguished name is escaped like any other filter value, so a backslash already in
        /// it becomes \5c in the filter. Only non-empty account names are added, in ascending
        /// SAMAccountName order.
        /// </summary>
        public static List<string> GetGroupUsers(DirectoryEntry de, string distinguishedPath)
        {
            List<string> list = new List<string>();
            using (DirectorySearcher searcher = new DirectorySearcher(de))
            {
                searcher.Filter = "(&(objectClass=user)(memberOf:1.2.840.113556.1.4.1941:=" + EscapeLdapFilter(distinguishedPath) + "))";
                searcher.PropertiesToLoad.Add(SAM_ACCOUNT_NAME);

                searcher.Sort = new SortOption(SAM_ACCOUNT_NAME, SortDirection.Ascending);
                searcher.PageSize = 10000;
                searcher.SizeLimit = 0;

                using (SearchResultCollection results = searcher.FindAll())
                foreach (SearchResult searchResult in results)
                {
                    string accountName = searchResult.Properties[SAM_ACCOUNT_NAME][0].ToString();
                    if (!string.IsNullOrEmpty(accountName))
                    {
                        list.Add(accountName);
                    }
                }
            }

            return list;
        }

        /// <summary>
        /// Returns null when no user matches. Otherwise it returns a dictionary with the first
        /// value of each requested property that came back non-empty; properties with no values or
        /// that throw are left out.
        /// </summary>
        public static Dictionary<string, object> GetUserProperties(DirectoryEntry de, string userNameOrGroup, List<string> propertiesToLoad)
        {
            Dictionary<string, object> dictPropertyValues = new Dictionary<string, object>();

            using (DirectorySearcher searcher = new DirectorySearcher(de))
            {
                searcher.Filter = "(&(objectClass=user)(SAMAccountName=" + EscapeLdapFilter(userNameOrGroup) + "))";

                foreach (string ptl in propertiesToLoad)
                {
                    searcher.PropertiesToLoad.Add(ptl);
                }

                SearchResult searchResult = searcher.FindOne();
                if (searchResult == null)
                {
                    return null;
                }

                // In debug mode, the runtime type of every returned value is logged at INFO level,
                // one line per value, with the search root path.
                if (Logger.Instance.LogDebug)
                {
                    foreach (System.Collections.DictionaryEntry dict in searchResult.Properties)
                    {
                        foreach (object o in (dict.Value as ResultPropertyValueCollection))
                        {
                            Logger.Instance.Log(Level.INFO, "".AppendKvps(
                                new Dictionary<string, object>() {
                                        { Resources.PATH, de.Path },
                                        { dict.Key.ToString(), o.GetType() } })
                            );
                        }
                    }
                }

                foreach (string p in propertiesToLoad)
                {
                    try
                    {
                        if (searchResult.Properties[p].Count > 0)
                        {
                            object value = searchResult.Properties[p][0];
                            dictPropertyValues.Add(p, value);
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
            }

            return dictPropertyValues;
        }

        /// <summary>
        /// Escapes the LDAP filter special characters backslash, asterisk, parentheses and NUL as \
        /// followed by two hex digits, e.g. "a*(b)" becomes "a\2a\28b\29". Null or empty input is
        /// returned unchanged.
        /// </summary>
        private static string EscapeLdapFilter(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return value;
            }

            StringBuilder sb = new StringBuilder(value.Length);
            foreach (char ch in value)
            {
                switch (ch)
                {
                    case '\\': sb.Append(@"\5c"); break;
                    case '*': sb.Append(@"\2a"); break;
                    case '(': sb.Append(@"\28"); break;
                    case ')': sb.Append(@"\29"); break;
                    case '\0': sb.Append(@"\00"); break;
                    default: sb.Append(ch); break;
                }
            }

            return sb.ToString();
        }
    }
}
