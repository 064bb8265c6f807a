using System;
using System.IO;
using System.Xml;
using XPlatformShared;
using XPlatformShared.Protocols;
using XPlatformShared.Protocols.WinAuth;
using XPlatformWindowsShared.IO;

namespace XPlatformWindowsShared.Protocols
{
    /// <summary>
    /// Server end of the Windows sign-in protocol (protocol 2). Windows checked the account (LogonUser);
    /// Mono has no Windows sign-in, so the account, its password and its roles are checked against this
    /// machine's users file (see WinAuthUserStore). A refused sign-in leaves the session signed out.
    /// </summary>
    public class WinAuthProtocolServer : AuthenticationProtocolBase
    {
        protected override void OnRequest(ushort commandId, BinaryReader br, BinaryWriter bw)
        {
            if (commandId != WinAuthProtocolCommands.AUTHENTICATE)
            {
                base.OnRequest(commandId, br, bw);
                return;
            }

            string user = br.ReadString();
            bool hasPassword = br.ReadBoolean();
            string password = br.ReadString();
            string domain = br.ReadString();

            string usersFile = (Configuration as WinAuthProtocolConfiguration)?.UsersFile;
            if (string.IsNullOrEmpty(usersFile))
            {
                usersFile = WinAuthProtocolConfiguration.DefaultUsersFile;
            }

            bool authenticated = WinAuthUserStore.Verify(usersFile, user, domain, hasPassword ? password : null, out string userName, out string[] roles);
            SetAuthenticated(authenticated, userName, roles);
            if (authenticated)
            {
                Session.Log(Level.Debug, $"Authenticated.  User: {userName}");
            }
            else
            {
                Session.Log(Level.Warning, $"Access denied.  User: {(string.IsNullOrEmpty(domain) ? user : domain + "\\" + user)}");
            }

            bw.Write(authenticated);
            bw.WriteString(UserName);
            bw.Write(Roles);
        }
    }

    /// <summary>
    /// Settings of the sign-in protocol: the users file (attribute usersFile; empty means
    /// DefaultUsersFile).
    /// </summary>
    public class WinAuthProtocolConfiguration : ProtocolConfigurationEx
    {
        public string UsersFile { get; set; }

        public static string DefaultUsersFile
        {
            get { return Path.Combine(XPath.CommonApplicationDataPath, "Users.xml"); }
        }

        public WinAuthProtocolConfiguration() : base()
        {
        }

        public WinAuthProtocolConfiguration(ushort id, Type protocolType) : base(id, protocolType)
        {
        }

        public override void Initialize(ushort id, string assembly, string classPath, XmlNode xmlNode)
        {
            base.Initialize(id, assembly, classPath, xmlNode);
            UsersFile = xmlNode.Attributes?["usersFile"]?.Value;
        }
    }
}
