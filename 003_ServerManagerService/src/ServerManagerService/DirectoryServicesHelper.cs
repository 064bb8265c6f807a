/*
 * Wraps System.DirectoryServices to open DirectoryEntry objects with or without supplied
 * credentials, list child containers and computers, and resolve a user or group name to a list of
 * account names. It also checks whether a name is a non-machine user account and reads lockout
 * settings and single attributes. Caller text placed in LDAP filters goes through
 * EscapeLdapFilterValue first. A COMException equal to SERVER_NOT_OPERATIONAL is rethrown as a
 * report error, while other lookup failures fall back to false or to a list holding the input
 * name. Callers own and dispose the entries and searchers returned.
 */
using ServerManagerLibrary;
using ServerManagerWindowsLibrary;
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Runtime.InteropServices;
using System.Text;
using XPlatformShared;

namespace ServerManagerService
{
  public static class DirectoryServicesHelper
  {
    #region Constants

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
    #endregion

    /// <summary>
    /// Compared with COMException.ErrorCode; unchecked lets this HRESULT, which is larger than
    /// int.MaxValue, be stored as a negative int.
    /// </summary>
    private const int SERVER_NOT_OPERATIONAL = unchecked((int)0x8007203A);

    /// <summary>
    /// Opens the entry at the model's ConnectionString. With Authenticate set, the model's
    /// credentials are passed, and AuthenticationTypes.Encryption is added only when Encrypt is
    /// also set. Otherwise the entry binds with the process's own security context. The caller owns
    /// and must dispose the result.
    /// </summary>
    public static DirectoryEntry GetDirectoryEntry(DirectoryServiceModel model, IBaseLogger logger)
    {
      string path = model.ConnectionString;
      logger?.Log(Level.DEBUG, Resources.DIRECTORY_SERVICES_OPENING + "  " + Resources.PATH + ": " + path + "  " + Resources.USER + ": " + model.FQUserName);

      if (model.Authenticate) {
        if (model.Encrypt) {
          return new DirectoryEntry(path, model.FQUserName, model.Pswd, AuthenticationTypes.Encryption);
        }
        return new DirectoryEntry(path, model.FQUserName, model.Pswd);
      }
      return new DirectoryEntry(path);
    }

    /// <summary>
    /// Same binding rules as GetDirectoryEntry, but for an explicit path such as a child entry's
    /// Path, with credentials still taken from the model.
    /// </summary>
    public static DirectoryEntry GetDirectoryEntryFromPath(string path, DirectoryServiceModel model, IBaseLogger logger)
    {
      logger?.Log(Level.DEBUG, Resources.DIRECTORY_SERVICES_OPENING + "  " + Resources.PATH + ": " + path + "  " + Resources.USER + ": " + model.FQUserName);

      if (model.Authenticate) {
        if (model.Encrypt) {
          return new DirectoryEntry(path, model.FQUserName, model.Pswd, AuthenticationTypes.Encryption);
        }
        return new DirectoryEntry(path, model.FQUserName, model.Pswd);
      }
      return new DirectoryEntry(path);
    }

    /// <summary>
    /// Lists the immediate children of deModel.Path, binding with the directory service found by
    /// deModel.DirectoryServiceId; an unknown id yields an empty list. Organizational units and
    /// computers keep their type, user objects are left out, and every other class is returned as
    /// NONE. Each child is disposed once its path and name are copied.
    /// </summary>
    public static List<DirectoryEntryModel> DiscoverResources(DirectoryEntryModel deModel, IBaseLogger logger)
    {
      List<DirectoryEntryModel> list = new List<DirectoryEntryModel>();
      DirectoryServiceModel dsModel = DirectoryServicesObject.Instance.dat.GetItem(deModel.DirectoryServiceId);
      if (dsModel != null) {
        using (DirectoryEntry resourceDE = DirectoryServicesHelper.GetDirectoryEntryFromPath(deModel.Path, dsModel, logger)) {
          foreach (DirectoryEntry child in resourceDE.Children) using (child) {
            switch (child.SchemaClassName) {
            case ORGANIZATIONALUNIT:
              list.Add(new DirectoryEntryModel(deModel.DirectoryServiceId, child.Path, child.Name, ObjectTypes.ORGANIZATIONAL_UNIT));
              break;
            case COMPUTER:
              list.Add(new DirectoryEntryModel(deModel.DirectoryServiceId, child.Path, child.Name, ObjectTypes.COMPUTER));
              break;
            case USER:
              break;
            default:
              list.Add(new DirectoryEntryModel(deModel.DirectoryServiceId, child.Path, child.Name, ObjectTypes.NONE));
              break;
            }
          }
        }
      }
      return list;
    }

    /// <summary>
    /// Maps one entry with the same class rules as DiscoverResources, except that a user entry is
    /// not skipped but returned as NONE.
    /// </summary>
    public static DirectoryEntryModel GetModel(DirectoryServiceModel dsModel, DirectoryEntry de)
    {
      switch (de.SchemaClassName) {
      case ORGANIZATIONALUNIT:
        return new DirectoryEntryModel(dsModel.Id, de.Path, de.Name, ObjectTypes.ORGANIZATIONAL_UNIT);
      case COMPUTER:
        return new DirectoryEntryModel(dsModel.Id, de.Path, de.Name, ObjectTypes.COMPUTER);
      }
      return new DirectoryEntryModel(dsModel.Id, de.Path, de.Name, ObjectTypes.NONE);
    }

    /// <summary>
    /// Caches one answer per normalized name in userHash, so repeated checks of the same account
    /// query the directory once; "DOMAIN\alice" and "alice" share a key when DOMAIN is the current
    /// domain. If IsUserAccount throws, nothing is cached, because Add runs only after the lookup
    /// returns.
    /// </summary>
    public static bool IsADUserValid(DirectoryEntry de, Dictionary<string, bool> userHash, string userName)
    {
      userName = GetUserName(userName);
      if (userHash.ContainsKey(userName)) {
        return userHash[userName];
      }
      bool val = IsUserAccount(de, userName);
      userHash.Add(userName, val);
      return val;
    }

    /// <summary>
    /// Strips a leading current-domain or BUILTIN prefix and one following backslash, e.g.
    /// "BUILTIN\Administrators" becomes "Administrators"; a name with neither prefix comes back
    /// unchanged.
    /// </summary>
    public static string GetUserName(string val)
    {
      if (val.StartsWith(Environment.UserDomainName)) {
        val = val.Remove(0, Environment.UserDomainName.Length);
        if (val.StartsWith("\\")) {
          val = val.Remove(0, 1);
        }
      } else if (val.StartsWith(BUILTIN)) {
        val = val.Remove(0, BUILTIN.Length);
        if (val.StartsWith("\\")) {
          val = val.Remove(0, 1);
        }
      }
      return val;
    }

    /// <summary>
    /// Checks against the default directory entry. Any COMException other than
    /// server-not-operational makes the name count as invalid, and that false is not cached.
    /// </summary>
    public static bool IsADUserValid(Dictionary<string, bool> userHash, string userName)
    {
      using (DirectoryEntry de = DirectoryServicesObject.Instance.GetDefaultDirectoryEntry(null)) {
        try {
          return IsADUserValid(de, userHash, userName);
        } catch (COMException ce) {
          if (ce.ErrorCode == SERVER_NOT_OPERATIONAL) {
            throw ExceptionExtensions.Create(Resources.REPORT_ERROR_AD, new Dictionary<string, object>() {
              { Resources.PATH, de.Path },
              { Resources.ERROR, ce.Message},
            }, ce);
          } else {
            return false;
          }
        }
      }
    }

    /// <summary>
    /// Reads lockoutDuration from de itself with a base-scope search, so de must be the domain
    /// object; an entry that fails the domainDNS filter leads to the exception below.
    /// </summary>
    public static TimeSpan GetDefaultLockoutDuration(DirectoryEntry de)
    {
      string[] attrs = { LOCKOUTDURATION };
      SearchResult sr = (new DirectorySearcher(de, "(objectClass=domainDNS)", attrs, SearchScope.Base)).FindOne();
      if (sr == null) {
        throw new Exception(Resources.DIRECTORY_SERVICES_ACCOUNT_LOCKOUT_POLICY_NOT_FOUND);
      }

      try {
        Int64 ft = (Int64)sr.Properties[LOCKOUTDURATION][0];
        if (ft == -1)  // If set to -1, convert to zero. 0 = never expires
          ft = 0;
        // Math.Abs turns a negative stored interval into a positive span of 100-nanosecond ticks,
        // e.g. -18000000000 becomes 30 minutes.
        return new TimeSpan(Math.Abs(ft));
      } catch (OverflowException) {
        return new TimeSpan(0);
      }
    }

    /// <summary>
    /// Returns an unexecuted searcher that the caller runs and disposes. The presence filter on
    /// LockoutTime also matches users whose lockout time is 0, which IsAccountLocked reports as
    /// unlocked.
    /// </summary>
    public static DirectorySearcher GetUserAccountsWithLockoutHistory(DirectoryEntry de)
    {
      DirectorySearcher ds = new DirectorySearcher(de);
      ds.PropertiesToLoad.Add(LOCKOUTDURATION);
      ds.PropertiesToLoad.Add(LOCKOUTTIME);
      ds.PropertiesToLoad.Add(MSDSRESULTANTPSO);
      ds.PropertiesToLoad.Add(NAME);
      ds.PropertiesToLoad.Add(SAM_ACCOUNT_NAME);
      ds.PropertiesToLoad.Add(USERPRINCIPALNAME);
      ds.Filter = "(&(objectclass=user)(objectcategory=person)(LockoutTime=*))";

      return ds;
    }

    /// <summary>
    /// lockoutTime stays default(DateTime) when the stored file time is 0. A zero duration means
    /// the lock never expires, so any nonzero lockout time counts as locked. Otherwise, for a
    /// lockout at 10:00 with a 30-minute duration, the account is locked at 10:20 (10:00 &gt; 9:50)
    /// and free at 10:40 (10:00 &lt; 10:10). Both sides are local time, since FromFileTime and Now
    /// return local values.
    /// </summary>
    public static bool IsAccountLocked(SearchResult user, TimeSpan lockoutDuration, out DateTime lockoutTime)
    {
      lockoutTime = new DateTime();
      Int64 fileTime = (Int64)user.Properties[LOCKOUTTIME][0];
      if (fileTime == 0) {
        return false;
      }
      lockoutTime = DateTime.FromFileTime(fileTime);
      if (lockoutDuration.Ticks == 0) {
        return true;
      }
      return lockoutTime > DateTime.Now - lockoutDuration;
    }

    /// <summary>
    /// Reads one 64-bit attribute from entry itself, returning -1 when it is absent. Any failure, a
    /// cast error included, is rethrown as a new exception built from its message with the path and
    /// attribute attached.
    /// </summary>
    public static Int64 GetInt64(DirectoryEntry entry, string attr)
    {
      try {
        DirectorySearcher searcher = new DirectorySearcher(entry, String.Format("({0}=*)", attr), new[] { attr }, SearchScope.Base);
        SearchResult sr = searcher.FindOne();
        if (sr != null && sr.Properties.Contains(attr)) {
          return (Int64)sr.Properties[attr][0];
        }
        return -1;
      } catch (Exception e) {
        string s = e.Message;
        throw ExceptionExtensions.Create(s, new Dictionary<string, object>() {
          { Resources.PATH, entry.Path },
          { Resources.ATTRIBUTE, attr },
        });
      }
    }

    /// <summary>
    /// Searches the subtree under de for a computer whose cn equals hostName. It returns the first
    /// hit's entry, or null when none matches, and the caller disposes it.
    /// </summary>
    public static DirectoryEntry GetHostEntry(string hostName, ISenderLogger logger, DirectoryEntry de)
    {
      using (DirectorySearcher ds = new DirectorySearcher(de)) {
        ds.Filter = "(&(objectClass=computer)(cn=" + EscapeLdapFilterValue(hostName) + "))";
        return ds.FindOne()?.GetDirectoryEntry();
      }
    }

    /// <summary>
    /// Prefers sAMAccountName, then userPrincipalName, then name, so the result depends on which of
    /// these the search loaded.
    /// </summary>
    public static string GetUserName(SearchResult user)
    {
      if (user.Properties.Contains(SAM_ACCOUNT_NAME)) {
        return (string)user.Properties[SAM_ACCOUNT_NAME][0];
      }
      if (user.Properties.Contains(USERPRINCIPALNAME)) {
        return (string)user.Properties[USERPRINCIPALNAME][0];
      }
      return (string)user.Properties[NAME][0];
    }

    /// <summary>
    /// Resolves a name in this order: a non-machine user account gives a one-item list, "users" or
    /// "domain users" in any letter case gives every user, and anything else is looked up as a
    /// group name and expanded to its members. When no group matches, the method returns null
    /// rather than an empty list. A null de is replaced by the default entry.
    /// </summary>
    public static List<string> GetUserList(DirectoryEntry de, string userNameOrGroup, Action<Level, string> logger)
    {
      List<string> users = null;
      try {
        if (de == null)
          de = DirectoryServicesObject.Instance.GetDefaultDirectoryEntry(logger);
        if (DirectoryServicesHelper.IsUserAccount(de, userNameOrGroup)) {
          users = new List<string>();
          if (!users.Contains(userNameOrGroup)) {
            users.Add(userNameOrGroup);
            logger.Invoke(Level.DEBUG, string.Format("Verified user.  User: {0}", userNameOrGroup));
          }
        } else if (String.Compare("users", userNameOrGroup, true) == 0 || String.Compare("domain users", userNameOrGroup, true) == 0) {
          users = DirectoryServicesHelper.GetAllUsers(de);
          logger.Invoke(Level.DEBUG, string.Format("Retreived user list.  Count: {0}", users.Count));
        } else {
          string distinguishedPath = DirectoryServicesHelper.GetDistinguishedName(de, userNameOrGroup);
          if (!string.IsNullOrEmpty(distinguishedPath)) {
            users = DirectoryServicesHelper.GetGroupUsers(de, distinguishedPath);
            if (users != null && users.Count > 0) {
              logger.Invoke(Level.DEBUG, string.Format("Retreived user list for group.  Path: {0}  Group: {1}  Count: {2}", distinguishedPath, userNameOrGroup, users.Count));
            } else {
              logger.Invoke(Level.DEBUG, "Retreived empty user list for group.  Path: " + distinguishedPath + "  Group: " + userNameOrGroup);
            }
          } else
            logger.Invoke(Level.DEBUG, "Group not found.  Username or Group: " + userNameOrGroup);
        }
      } catch (COMException ce) {
        // Server-not-operational is the only COM error that escapes, rethrown with the entry path.
        if (ce.ErrorCode == SERVER_NOT_OPERATIONAL) {
          throw ExceptionExtensions.Create(Resources.REPORT_ERROR_AD, new Dictionary<string, object>() {
            { Resources.PATH, de.Path },
            { Resources.ERROR, ce.Message},
          }, ce);
        } else {
          // Other failures return a list holding only the input name, discarding any partial
          // result.
          users?.Clear();
          if (users == null)
            users = new List<string>();
          users.Add(userNameOrGroup);
          logger.Invoke(Level.DEBUG, "COM error while quering AD.  " + ce.Message + ".");
        }
      } catch (Exception e) {
        users?.Clear();
        if (users == null)
          users = new List<string>();
        users.Add(userNameOrGroup);
        logger.Invoke(Level.DEBUG, "Errored while quering AD.  " + e.Message + ".");
      }
      return users;
    }

    /// <summary>
    /// Lists all users under the default entry. Errors other than server-not-operational give an
    /// empty list instead of null.
    /// </summary>
    public static List<string> GetAllUsers(Action<Level, string> logger)
    {
      List<string> users = null;
      try {
        users = DirectoryServicesHelper.GetAllUsers(DirectoryServicesObject.Instance.GetDefaultDirectoryEntry(logger));
        logger.Invoke(Level.DEBUG, string.Format("Retreived user list.  Count: {0}", users.Count));
      } catch (COMException ce) {
        if (ce.ErrorCode == SERVER_NOT_OPERATIONAL) {
          throw ExceptionExtensions.Create(Resources.REPORT_ERROR_AD, new Dictionary<string, object>() {
            { Resources.ERROR, ce.Message},
          }, ce);
        } else {
          users?.Clear();
          if (users == null)
            users = new List<string>();
          logger.Invoke(Level.DEBUG, "COM error while quering AD.  " + ce.Message + ".");
        }
      } catch (Exception e) {
        users?.Clear();
        if (users == null)
          users = new List<string>();
        logger.Invoke(Level.DEBUG, "Errored while quering AD.  " + e.Message + ".");
      }
      return users;
    }

    #region Private Members
    /// <summary>
    /// Pages through every user object under searchRoot, sorted by account name. Setting PageSize
    /// makes the search paged, so results are not cut off at one server page, and SizeLimit 0 sets
    /// no client limit. Names ending in "$" and the exact names Guest and DefaultAccount are
    /// dropped.
    /// </summary>
    private static List<string> GetAllUsers(DirectoryEntry searchRoot) {
      List<string> users = new List<string>();
      using (DirectorySearcher ds = new DirectorySearcher(searchRoot)) {
        ds.Filter = "(&(objectClass=user))";
        ds.PropertiesToLoad.Add(SAM_ACCOUNT_NAME);
        ds.Sort = new SortOption(SAM_ACCOUNT_NAME, SortDirection.Ascending);
        ds.PageSize = 10000;
        ds.SizeLimit = 0;
        using (SearchResultCollection results = ds.FindAll())
        foreach (SearchResult searchResult in results) {
          string user = (string)searchResult.Properties[SAM_ACCOUNT_NAME][0];
          if (!user.EndsWith("$") && user != "Guest" && user != "DefaultAccount") {
            users.Add(user);
          }
        }
      }
      return users;
    }

    /// <summary>
    /// True only when a user object with this exact sAMAccountName exists and its samaccounttype
    /// does not contain every MACHINE_ACCOUNT bit. For example, NORMAL_USER_ACCOUNT &amp;
    /// MACHINE_ACCOUNT is 0x30000000, which differs from MACHINE_ACCOUNT, so a normal user passes.
    /// </summary>
    private static bool IsUserAccount(DirectoryEntry de, string userNameOrGroup) {
      using (DirectorySearcher ds = new DirectorySearcher(de)) {
        ds.Filter = "(&(objectClass=user)(SAMAccountName=" + EscapeLdapFilterValue(userNameOrGroup) + "))";
        ds.PropertiesToLoad.Add(SAM_ACCOUNT_TYPE);
        var result = ds.FindOne();
        if (result == null) {
          return false;
        }
        int flags = (int)result.Properties[SAM_ACCOUNT_TYPE][0];
        if ((SamAccountType.MACHINE_ACCOUNT & flags) == SamAccountType.MACHINE_ACCOUNT) {
          return false;
        }
        return true;
      }
    }

    /// <summary>
    /// Returns the distinguished name of the first group whose name matches, or null. The using
    /// block still disposes the results when the loop returns early.
    /// </summary>
    private static string GetDistinguishedName(DirectoryEntry searchRoot, string groupName) {
      using (DirectorySearcher ds = new DirectorySearcher(searchRoot)) {
        ds.Filter = "(&(objectClass=group)(name=" + EscapeLdapFilterValue(groupName) + "))";
        ds.PropertiesToLoad.Add(DISTINGUISHED_NAME);
        using (SearchResultCollection results = ds.FindAll())
        foreach (SearchResult searchResult in results) {
          return searchResult.Properties[DISTINGUISHED_NAME][0].ToString();
        }
      }
      return null;
    }

    /// <summary>
    /// Escapes backslash, asterisk, parentheses and NUL as a backslash plus two hex digits, so
    /// caller text is matched literally inside a filter; e.g. "a*(b)" becomes "a\2a\28b\29". Null
    /// and empty strings are returned as they are.
    /// </summary>
    internal static string EscapeLdapFilterValue(string value) {
      if (string.IsNullOrEmpty(value)) {
        return value;
      }
      StringBuilder sb = new StringBuilder(value.Length);
      foreach (char c in value) {
        switch (c) {
        case '\\':
          sb.Append("\\5c");
          break;
        case '*':
          sb.Append("\\2a");
          break;
        case '(':
          sb.Append("\\28");
          break;
        case ')':
          sb.Append("\\29");
          break;
        case '\0':
          sb.Append("\\00");
          break;
        default:
          sb.Append(c);
          break;
        }
      }
      return sb.ToString();
    }

    /// <summary>
    /// Finds user objects whose memberOf matches distinguishedPath under the matching rule named in
    /// the filter, sorted and paged like GetAllUsers. Only empty account names are skipped; unlike
    /// GetAllUsers, no names are filtered out.
    /// </summary>
    public static List<string> GetGroupUsers(DirectoryEntry de, string distinguishedPath)
    {
      List<string> users = new List<string>();
      using (DirectorySearcher ds = new DirectorySearcher(de)) {
        ds.Filter = "(&(objectClass=user)(memberOf:1.2.840.113556.1.4.1941:=" 
          + EscapeLdapFilterValue(distinguishedPath) +"))";
        ds.PropertiesToLoad.Add(SAM_ACCOUNT_NAME);
        ds.Sort = new SortOption(SAM_ACCOUNT_NAME, SortDirection.Ascending);
        ds.PageSize = 10000;
        ds.SizeLimit = 0;
        using (SearchResultCollection results = ds.FindAll())
        foreach (SearchResult searchResult in results) {
          string user = searchResult.Properties[SAM_ACCOUNT_NAME][0].ToString();
          if (!string.IsNullOrEmpty(user)) {
            users.Add(user);
          }
        }
      }
      return users;
    }

    /// <summary>
    /// Returns null when no user has this sAMAccountName, otherwise a map from each requested
    /// property to its first value; properties with no values are left out.
    /// </summary>
    public static Dictionary<string, object> GetUserProperties(DirectoryEntry de, string userNameOrGroup, List<string> propertiesToLoad)
    {
      Dictionary<string, object> properties = new Dictionary<string, object>();
      using (DirectorySearcher ds = new DirectorySearcher(de)) {
        ds.Filter = "(&(objectClass=user)(SAMAccountName=" + EscapeLdapFilterValue(userNameOrGroup) + "))";
        foreach (string property in propertiesToLoad) {
          ds.PropertiesToLoad.Add(property);
        }
        var result = ds.FindOne();
        if (result == null) {
          return null;
        }
        // With debug logging on, each returned value's runtime type is logged under its attribute
        // name.
        if (Logger.Instance.LogDebug) {
          foreach (System.Collections.DictionaryEntry entry in result.Properties) {
            if (entry.Value is ResultPropertyValueCollection value) {
              foreach (var val in value) {
                Logger.Instance.Log(Level.DEBUG,
                  "".AppendKvps(new Dictionary<string, object>() {
                    { Resources.PATH, de.Path },
                    { entry.Key.ToString(), val.GetType() },
                  })
                );
              }
            }
          }
        }

        foreach (string property in propertiesToLoad) {
          // A failing lookup, or a duplicate name in propertiesToLoad that makes Add throw, is
          // ignored, so for duplicates the first occurrence wins.
          try {
            if (result.Properties[property].Count > 0) {
              object val = result.Properties[property][0];
              properties.Add(property, val);
            }
          } catch(Exception){ }
        }
      }
      return properties;
    }
    #endregion
	}
}
