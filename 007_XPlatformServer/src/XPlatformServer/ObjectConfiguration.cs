/*
 * Describes one hosted object: its id, where its class is loaded from, and who may use it and its
 * members. Permissions come either from an XML node (at object level, plus optional methods,
 * events and variables sections) or from the Add methods. They are kept in separate user and role
 * tables, at object level and per member. Role and user lists read from a shared JSON security
 * file are merged into the object-level tables while the XML is loaded. CreateInstance builds the
 * object from a given Type or from a named assembly beside the entry assembly. The Authenticate
 * methods check a caller against the tables and throw an "Access denied." exception when the
 * caller is refused.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Xml;
using XPlatformShared;
using XPlatformShared.IO;
using XPlatformShared.Protocols;
using XPlatformWindowsShared.IO;

namespace XPlatformServer
{
    public class ObjectConfiguration
    {
        #region Constants

        private const string ACCESS_DENIED = "Access denied.";
        private const string PERMISSIONS = "permissions";
        private const string ROLES = "roles";
        private const string USERS = "users";
        private const string NAME = "name";
        private const string VARIABLES = "variables";
        private const string METHODS = "methods";
        private const string EVENTS = "events";

        #endregion

        #region Members

        public string Id { get; private set; }

        public string Assembly { get; private set; }

        public string ClassPath { get; private set; }

        public Type ObjectType { get; protected set; }

        /// <summary>
        /// Object-level tables keyed by user or role name. Both stay null until permissions are
        /// loaded or added, and null means nothing is configured.
        /// </summary>
        private Dictionary<string, ObjectPermissions> objectUserPermissions;
        private Dictionary<string, ObjectPermissions> objectRolePermissions;
        /// <summary>
        /// Member-level tables. The outer key is a method, event or variable name, and the inner
        /// key is a user or role name.
        /// </summary>
        private Dictionary<string, Dictionary<string, ObjectPermissions>> methodUserPermissions;
        private Dictionary<string, Dictionary<string, ObjectPermissions>> methodRolePermissions;
        private Dictionary<string, Dictionary<string, ObjectPermissions>> eventUserPermissions;
        private Dictionary<string, Dictionary<string, ObjectPermissions>> eventRolePermissions;
        private Dictionary<string, Dictionary<string, ObjectPermissions>> variableUserPermissions;
        private Dictionary<string, Dictionary<string, ObjectPermissions>> variableRolePermissions;

        #endregion

        #region Constructor

        /// <summary>
        /// An object built this way has no permission tables, so every Authenticate check lets
        /// callers in until one of the Add methods is used.
        /// </summary>
        public ObjectConfiguration(string id, Type objectType)
        {
            Id = id;
            ObjectType = objectType;
        }

        #endregion

        #region Configuration Methods

        /// <summary>
        /// A missing id, assembly or classPath attribute makes the indexer return null and the
        /// constructor throw. The object-level call binds to the overload that takes single-level
        /// tables. The member sections are optional, because the nested overload returns when given
        /// a null node.
        /// </summary>
        internal ObjectConfiguration(XmlNode node)
        {
            Id = node.Attributes["id"].Value;
            Assembly = node.Attributes["assembly"].Value;
            ClassPath = node.Attributes["classPath"].Value;

            //  Load authentication
            LoadPermissions(node, ref objectRolePermissions, ref objectUserPermissions);

            // Load methods
            XmlNode methodsNode = node.SelectSingleNode(METHODS);
            LoadPermissions(methodsNode, ref methodRolePermissions, ref methodUserPermissions);

            // Load events
            XmlNode eventsNode = node.SelectSingleNode(EVENTS);
            LoadPermissions(eventsNode, ref eventRolePermissions, ref eventUserPermissions);

            // Load variables
            XmlNode variablesNode = node.SelectSingleNode(VARIABLES);
            LoadPermissions(variablesNode, ref variableRolePermissions, ref variableUserPermissions);
        }

        #endregion

        #region Methods

        /// <summary>
        /// A directly given Type needs a public parameterless constructor. Otherwise the assembly
        /// is loaded from the entry assembly's folder: with the folder C:\srv and assembly
        /// Hello.dll, the path is C:\srv\Hello.dll. A class that cannot be found returns null from
        /// asm.CreateInstance and raises an exception naming the id, class path and file. A type
        /// that does not derive from ObjectImplementationBase fails the cast.
        /// </summary>
        internal ObjectImplementationBase CreateInstance()
        {
            if (ObjectType != null)
            {
                return (ObjectImplementationBase)Activator.CreateInstance(ObjectType);
            }

            FileInfo fi = new FileInfo(System.Reflection.Assembly.GetEntryAssembly().Location);
            string path = string.Format("{0}\\{1}", fi.Directory.FullName, Assembly);
            System.Reflection.Assembly asm;

            try
            {
                asm = System.Reflection.Assembly.LoadFrom(path);
            }
            catch (Exception err)
            {
                throw new Exception(string.Format("Unable to load assenbly. ID: {0}  Classpath: {1}  Error: {2}", Id, ClassPath, err.Message));
            }

            ObjectImplementationBase result = (ObjectImplementationBase)asm.CreateInstance(ClassPath);
            if (result == null)
            {
                throw new Exception(string.Format("Unable to create object.  ID: {0}  Classpath: {1}  Path: {2}", Id, ClassPath, path));
            }

            return result;
        }

        /// <summary>
        /// Shared by every instance. It stays null while the JSON file is missing or cannot be
        /// read, so LoadProperties tries again on each later load.
        /// </summary>
        private static SecurityProperties SecurityProperties;

        /// <summary>
        /// Once the settings are loaded, later calls return at once. A non-empty TempPath also
        /// replaces XFile.TempPath for the whole process.
        /// </summary>
        private void LoadProperties()
        {
            if (SecurityProperties != null)
            {
                return;
            }

            try
            {
                if (File.Exists(XPath.ServerJsonFile))
                {
                    SecurityProperties = JsonConvert.DeserializeObject<SecurityProperties>(System.IO.File.ReadAllText(XPath.ServerJsonFile));
                    if (!string.IsNullOrEmpty(SecurityProperties.TempPath))
                    {
                        XFile.TempPath = SecurityProperties.TempPath;
                    }
                }
            }
            catch (Exception)
            {
                // This is an intentional empty catch
            }
        }

        /// <summary>
        /// Add a role based permission 
        /// </summary>
        /// <param name="objectPermissions"></param>
        public void AddRolePermission(ObjectPermissions objectPermissions)
        {
            // A name that has already been added makes Dictionary.Add throw ArgumentException. The
            // same applies to AddUserPermission.
            if (objectRolePermissions == null)
            {
                objectRolePermissions = new Dictionary<string, ObjectPermissions>();
            }

            objectRolePermissions.Add(objectPermissions.Name, objectPermissions);
        }

        /// <summary>
        /// Add a user based permission 
        /// </summary>
        /// <param name="objectPermissions"></param>
        public void AddUserPermission(ObjectPermissions objectPermissions)
        {
            if (objectUserPermissions == null)
            {
                objectUserPermissions = new Dictionary<string, ObjectPermissions>();
            }

            objectUserPermissions.Add(objectPermissions.Name, objectPermissions);
        }

        public void AddMethodRolePermission(string name, ObjectPermissions objectPermissions)
        {
            AddPermission(name, objectPermissions, ref methodRolePermissions);
        }

        public void AddMethodUserPermission(string name, ObjectPermissions objectPermissions)
        {
            AddPermission(name, objectPermissions, ref methodUserPermissions);
        }

        public void AddVariableRolePermission(string name, ObjectPermissions objectPermissions)
        {
            AddPermission(name, objectPermissions, ref variableRolePermissions);
        }

        public void AddVariableUserPermission(string name, ObjectPermissions objectPermissions)
        {
            AddPermission(name, objectPermissions, ref variableUserPermissions);
        }

        public void AddEventRolePermission(string name, ObjectPermissions objectPermissions)
        {
            AddPermission(name, objectPermissions, ref eventRolePermissions);
        }

        public void AddEventUserPermission(string name, ObjectPermissions objectPermissions)
        {
            AddPermission(name, objectPermissions, ref eventUserPermissions);
        }

        /// <summary>
        /// Creates the outer table and the member's inner table on first use. Adding a second entry
        /// with the same name to one member throws ArgumentException.
        /// </summary>
        private void AddPermission(string name, ObjectPermissions objectPermissions, ref Dictionary<string, Dictionary<string, ObjectPermissions>> permissionContainer)
        {
            if (permissionContainer == null)
            {
                permissionContainer = new Dictionary<string, Dictionary<string, ObjectPermissions>>();
            }

            Dictionary<string, ObjectPermissions> perms;
            if (permissionContainer.ContainsKey(name))
            {
                perms = permissionContainer[name];
            }
            else
            {
                perms = new Dictionary<string, ObjectPermissions>();
                permissionContainer.Add(name, perms);
            }

            perms.Add(objectPermissions.Name, objectPermissions);
        }

        /// <summary>
        /// The admin and read lists from the JSON file are merged only when a permissions node
        /// exists. An object without one keeps null tables and so admits every caller.
        /// </summary>
        private void LoadPermissions(XmlNode itemNode, ref Dictionary<string, ObjectPermissions> groupPermissions, ref Dictionary<string, ObjectPermissions> userPermissions)
        {
            LoadProperties();
            XmlNode permissionsNode = itemNode.SelectSingleNode(PERMISSIONS);
            if (permissionsNode != null)
            {
                XmlNode groupsNode = permissionsNode.SelectSingleNode(ROLES);
                groupPermissions = GetPermissions(groupsNode);
                LoadOverriddenPermissions(SecurityProperties?.AdminRoles, PermissionTypes.All, ref groupPermissions);
                LoadOverriddenPermissions(SecurityProperties?.ReadRoles, PermissionTypes.Read, ref groupPermissions);

                groupsNode = permissionsNode.SelectSingleNode(USERS);
                userPermissions = GetPermissions(groupsNode);
                LoadOverriddenPermissions(SecurityProperties?.AdminUsers, PermissionTypes.All, ref userPermissions);
                LoadOverriddenPermissions(SecurityProperties?.ReadUsers, PermissionTypes.Read, ref userPermissions);
            }
        }

        /// <summary>
        /// Names are lower-cased before use. For example, an admin user "Admin1" becomes key
        /// "admin1" with All. If XML already gave "admin1" Read, All is added to that same entry
        /// instead of replacing it.
        /// </summary>
        private void LoadOverriddenPermissions(string[] entities, PermissionTypes permissionType, ref Dictionary<string, ObjectPermissions> permissions)
        {
            if (entities != null)
            {
                if (permissions == null)
                {
                    permissions = new Dictionary<string, ObjectPermissions>();
                }

                foreach (string entity in entities)
                {
                    string xEntity = entity.ToLower();

                    if (!permissions.ContainsKey(xEntity))
                    {
                        permissions.Add(xEntity, new ObjectPermissions(xEntity, permissionType));
                    }
                    else
                    {
                        permissions[xEntity].Permissions.AddPermission(permissionType);
                    }
                }
            }
        }

        /// <summary>
        /// Only child elements that have a name attribute are processed. The attribute's value
        /// becomes the member key, and other children are skipped.
        /// </summary>
        private void LoadPermissions(XmlNode xmlNode, ref Dictionary<string, Dictionary<string, ObjectPermissions>> groupPermissions, ref Dictionary<string, Dictionary<string, ObjectPermissions>> userPermissions)
        {
            if (xmlNode == null)
            {
                return;
            }

            foreach (XmlNode itemNode in xmlNode.ChildNodes)
            {
                if (itemNode.Attributes != null)
                {
                    XmlNode nameNode = itemNode.Attributes.GetNamedItem(NAME);
                    if (nameNode != null)
                    {
                        string key = nameNode.Value;
                        LoadPermissions(key, itemNode, ref groupPermissions, ref userPermissions);
                    }
                }
            }
        }

        private void LoadPermissions(string key, XmlNode itemNode, ref Dictionary<string, Dictionary<string, ObjectPermissions>> groupPermissions, ref Dictionary<string, Dictionary<string, ObjectPermissions>> userPermissions)
        {
            XmlNode permissionsNode = itemNode.SelectSingleNode(PERMISSIONS);
            if (permissionsNode != null)
            {
                XmlNode groupsNode = permissionsNode.SelectSingleNode(ROLES);
                LoadPermissions(key, groupsNode, ref groupPermissions);

                groupsNode = permissionsNode.SelectSingleNode(USERS);
                LoadPermissions(key, groupsNode, ref userPermissions);
            }
        }

        /// <summary>
        /// When the XML lists the same member twice, the later table replaces the earlier one. A
        /// null result from GetPermissions leaves the container unchanged.
        /// </summary>
        private void LoadPermissions(string key, XmlNode itemsNode, ref Dictionary<string, Dictionary<string, ObjectPermissions>> permissionContainer)
        {
            Dictionary<string, ObjectPermissions> perms = GetPermissions(itemsNode);
            if (perms != null)
            {
                if (permissionContainer == null)
                {
                    permissionContainer = new Dictionary<string, Dictionary<string, ObjectPermissions>>();
                }

                if (!permissionContainer.ContainsKey(key))
                {
                    permissionContainer.Add(key, perms);
                }
                else
                {
                    permissionContainer[key] = perms;
                }
            }
        }

        /// <summary>
        /// An element with no children returns null, which makes an empty roles or users element
        /// the same as a missing one. Within one element, a later entry with a duplicate name
        /// replaces the earlier one.
        /// </summary>
        private Dictionary<string, ObjectPermissions> GetPermissions(XmlNode xmlNode)
        {
            if (xmlNode == null)
            {
                return null;
            }

            Dictionary<string, ObjectPermissions> container = xmlNode.HasChildNodes ? new Dictionary<string, ObjectPermissions>() : null;
            foreach (XmlNode node in xmlNode.ChildNodes)
            {
                ObjectPermissions perms = new ObjectPermissions(node);
                if (!container.ContainsKey(perms.Name))
                {
                    container.Add(perms.Name, perms);
                }
                else
                {
                    container[perms.Name] = perms;
                }
            }

            return container;
        }

        #endregion

        #region Authentcation

        /// <summary>
        /// Requires the Execute bit. User bits are checked first, and role bits are then added to
        /// them. For example, a user entry with Read and a role with Execute together pass at the
        /// role check.
        /// </summary>
        internal bool Authenticate(string objectId, AuthenticationProtocolBase apb)
        {
            //  Check for the existence of any permissions, if there are no permissions, we simply return 'true' as we
            //  are allowing anyone access.
            if (objectUserPermissions == null && objectRolePermissions == null)
            {
                return true;
            }

            // Check user
            Permissions permissions = new Permissions();
            permissions.Types |= GetUserPermissions(apb, objectUserPermissions);
            if (PermissionTypes.Execute == (PermissionTypes.Execute & permissions.Types))
            {
                return true;
            }

            // Check group
            permissions.Types |= GetRolePermissions(apb, objectRolePermissions);
            if (PermissionTypes.Execute == (PermissionTypes.Execute & permissions.Types))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Methods need Execute, variable reads need Read, variable writes need Write, and event
        /// subscriptions need Read.
        /// </summary>
        internal void Authenticate(Method f, AuthenticationProtocolBase apb)
        {
            Authenticate(f.Name, apb, methodUserPermissions, methodRolePermissions, PermissionTypes.Execute);
        }

        internal void AuthenticateRead(Variable v, AuthenticationProtocolBase apb)
        {
            Authenticate(v.Name, apb, variableUserPermissions, variableRolePermissions, PermissionTypes.Read);
        }

        internal void AuthenticateWrite(Variable v, AuthenticationProtocolBase apb)
        {
            Authenticate(v.Name, apb, variableUserPermissions, variableRolePermissions, PermissionTypes.Write);
        }

        internal void Authenticate(Event e, AuthenticationProtocolBase apb)
        {
            Authenticate(e.Name, apb, eventUserPermissions, eventRolePermissions, PermissionTypes.Read);
        }

        /// <summary>
        /// Checks run in a fixed order. If the member's user table holds an entry for this caller,
        /// that entry alone decides. Otherwise, if the member has a role table, the roles alone
        /// decide. Only when neither applies are the object's user and role bits combined. For
        /// example, for method "GetItems" needing Execute with only object-level Read, the prefix
        /// rule below allows the call, while "SetItems" throws.
        /// </summary>
        private void Authenticate(string name, AuthenticationProtocolBase apb, Dictionary<string, Dictionary<string, ObjectPermissions>> userPermissions, Dictionary<string, Dictionary<string, ObjectPermissions>> rolePermissions, PermissionTypes type)
        {
            //  Check for the existence of any permissions, if there are no permissions, we simply return because we
            //  are allowing anyone access.
            if (objectUserPermissions == null &&
                objectRolePermissions == null &&
                userPermissions == null &&
                rolePermissions == null)
            {
                return;
            }

            // Check user
            Permissions permissions = new Permissions();
            // A member user table that has no entry for this caller falls through to the role
            // checks instead of refusing the call.
            if (userPermissions != null && userPermissions.ContainsKey(name))
            {
                Dictionary<string, ObjectPermissions> perm = userPermissions[name];
                if (perm.ContainsKey(apb.UserName.ToLower()))
                {
                    permissions.Types |= GetUserPermissions(apb, perm);
                    if (type == (type & permissions.Types))
                    {
                        return;
                    }

                    throw new Exception(ACCESS_DENIED);
                }
            }

            // Check group
            if (rolePermissions != null && rolePermissions.ContainsKey(name))
            {
                permissions.Types |= GetRolePermissions(apb, rolePermissions[name]);
                if (type == (type & permissions.Types))
                {
                    return;
                }

                throw new Exception(ACCESS_DENIED);
            }

            // Check object user
            permissions.Types |= GetUserPermissions(apb, objectUserPermissions);
            if (type == (type & permissions.Types))
            {
                return;
            }

            // Check object group
            permissions.Types |= GetRolePermissions(apb, objectRolePermissions);
            if (type == (type & permissions.Types))
            {
                return;
            }

            // Let read permissions allow for Get methods.
            if (permissions.Types.HasFlag(PermissionTypes.Read) &&
                IsReadMethod(name))
            {
                return;
            }

            throw new Exception(ACCESS_DENIED);
        }

        /// <summary>
        /// StartsWith uses the current culture and is case-sensitive, so "getItems" does not count
        /// as a read method.
        /// </summary>
        private bool IsReadMethod(string name)
        {
            foreach (string methodPrefix in ReadMethodPrefixes)
            {
                if (name.StartsWith(methodPrefix))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Subscribe and UnSubscribe are listed so that event subscription calls pass for callers
        /// who hold only Read.
        /// </summary>
        private static readonly string[] ReadMethodPrefixes = new string[] { "Read", "Get", "View", "Search", "Browse",   "Subscribe", "UnSubscribe" };

        /// <summary>
        /// Get permission types for a users permissions. 
        /// </summary>
        /// <param name="apb"></param>
        /// <param name="permissionCollection"></param>
        /// <returns></returns>
        private PermissionTypes GetUserPermissions(AuthenticationProtocolBase apb, Dictionary<string, ObjectPermissions> permissionCollection)
        {
            PermissionTypes ptemp = PermissionTypes.None;

            if (permissionCollection != null)
            {
                string userid = apb.UserName.ToLower();
                if (permissionCollection.ContainsKey(userid))
                {
                    ptemp |= permissionCollection[userid].Permissions.Types;
                }
            }

            return ptemp;
        }

        /// <summary>
        /// Get permission types for a roles permissions.
        /// </summary>
        /// <param name="apb"></param>
        /// <param name="permissionCollection"></param>
        /// <returns></returns>
        private PermissionTypes GetRolePermissions(AuthenticationProtocolBase apb, Dictionary<string, ObjectPermissions> permissionCollection)
        {
            PermissionTypes result = PermissionTypes.None;

            if (permissionCollection != null)
            {
                foreach (KeyValuePair<string, ObjectPermissions> kvp in permissionCollection)
                {
                    if (apb.IsInRole(kvp.Key))
                    {
                        result |= kvp.Value.Permissions.Types;
                    }
                }
            }

            return result;
        }

        #endregion
    }
}
