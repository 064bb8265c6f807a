using System;
using System.Xml;

namespace XPlatformServer
{
    /// <summary>
    /// What a user or role may do with an object, or with one of its methods, events or variables.
    /// </summary>
    [Flags]
    public enum PermissionTypes
    {
        None = 0,
        Read = 1,
        Write = 2,
        Execute = 4,
        All = Read | Write | Execute,
    }

    public class Permissions
    {
        public PermissionTypes Types { get; set; }

        public Permissions()
        {
        }

        public Permissions(PermissionTypes types)
        {
            Types = types;
        }

        public void AddPermission(PermissionTypes type)
        {
            Types |= type;
        }
    }

    /// <summary>
    /// The permissions of one user or role; the name is kept in lower case. In the configuration it is an
    /// element such as &lt;role name="Administrators" permissions="All"/&gt; or
    /// &lt;user name="alice" permissions="Read, Execute"/&gt;.
    /// </summary>
    public class ObjectPermissions
    {
        public string Name { get; private set; }

        public Permissions Permissions { get; private set; }

        public ObjectPermissions(string name, PermissionTypes types)
        {
            Name = name.ToLower();
            Permissions = new Permissions(types);
        }

        public ObjectPermissions(XmlNode node)
            : this(node.Attributes["name"].Value, (PermissionTypes)Enum.Parse(typeof(PermissionTypes), node.Attributes["permissions"].Value, true))
        {
        }
    }
}
