using System;
using System.Linq;

namespace XPlatformShared.Protocols
{
	/// <summary>
	/// A sign-in protocol. Once it succeeds the session's AuthenticationProtocol is this protocol, and object
	/// permissions are checked against its user name and roles.
	/// </summary>
	public abstract class AuthenticationProtocolBase : ProtocolBase
	{
		public bool IsAuthenticated { get; private set; }

		/// <summary>The signed-in user, "domain\user" where the account has a domain.</summary>
		public string UserName { get; private set; }

		public string UserId
		{
			get { return UserName; }
		}

		public string[] Roles { get; private set; } = new string[0];

		public bool IsInRole(string role)
		{
			return Roles.Any(r => string.Equals(r, role, StringComparison.OrdinalIgnoreCase));
		}

		protected void SetAuthenticated(bool authenticated, string userName, string[] roles)
		{
			IsAuthenticated = authenticated;
			UserName = authenticated ? userName : null;
			Roles = authenticated && roles != null ? roles : new string[0];
			Session.AuthenticationProtocol = authenticated ? this : null;
		}
	}
}
