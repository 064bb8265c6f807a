using System.IO;
using System.Net.Security;
using System.Security.Authentication;

using ServerManagerLibrary;

namespace ServerManager.Lib.Templates.ServerMonitors.SslCertExpiration
{
	public class SslCertExpirationTemplateCfg : BaseServerMonitorTemplateCfg
	{
		public SslCertExpirationTemplateCfg(BinaryReader br)
			: base(br)
		{
			// This sets the default before the version check, and the version 1 branch sets it
			// again.
			Port = DEFAULT_PORT;
			byte version = br.ReadByte();
			// Writing `< VERSION_1` has the same effect as the zero check used in the other
			// readers.
			if (version > VERSION_3 || version < VERSION_1)
				throw new VersionException(this, version);
			Days = br.ReadUInt16();
			// Versions prior to 2 had no port or protocol.
			// Used the HTTPS port, 443, and default protocol then.
			if (version > VERSION_1)
			{
				Port = br.ReadUInt16();
				// The protocol is stored as a UInt16 and cast to SslProtocols, so only flag values
				// that fit in 16 bits survive a round trip.
				Protocol = (SslProtocols) br.ReadUInt16();
			}
			else
			{
				Port = DEFAULT_PORT;
			}

			// Versions prior to 3 had no chain validation.
			// Used to do so by default.
			if (version > VERSION_2)
			{
				ValidateChain = br.ReadBoolean();
			}
			else
			{
				// Records older than version 3 keep the earlier behavior and validate the chain.
				ValidateChain = true;
			}
		}

		private const byte VERSION_1 = 1;
		private const byte VERSION_2 = 2;
		private const byte VERSION_3 = 3;
		public const ushort DEFAULT_PORT = 443;
		public const SslProtocols DEFAULT_PROTOCOL = SslProtocols.None;



		public ushort Days;
		public ushort Port;
		public SslProtocols Protocol;
		public bool ValidateChain;
	}
}
