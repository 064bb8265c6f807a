using System.IO;

namespace XPlatformShared.Protocols.WinAuth
{
	/// <summary>
	/// Command ids of the Windows sign-in protocol (protocol 2).
	/// </summary>
	public static class WinAuthProtocolCommands
	{
		/// <summary>User, bool has-password, password, domain; answer: bool signed in, user name, roles.</summary>
		public const ushort AUTHENTICATE = 1;
	}

	/// <summary>
	/// Client end of the Windows sign-in protocol.
	/// </summary>
	public class WinAuthProtocolClient : AuthenticationProtocolBase
	{
		/// <summary>Signs in with the user name only, for accounts the server lets in without a password.</summary>
		public bool Authenticate(string user)
		{
			return Authenticate(user, null, null);
		}

		public bool Authenticate(string user, string pswd, string domain)
		{
			BinaryReader br = Request(WinAuthProtocolCommands.AUTHENTICATE, bw =>
			{
				bw.WriteString(user);
				bw.Write(pswd != null);
				bw.WriteString(pswd);
				bw.WriteString(domain);
			});
			bool authenticated = br.ReadBoolean();
			SetAuthenticated(authenticated, br.ReadString(), br.ReadStrings());
			return authenticated;
		}
	}
}
