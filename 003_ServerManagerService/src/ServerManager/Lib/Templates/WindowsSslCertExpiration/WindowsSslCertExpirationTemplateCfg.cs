using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography.X509Certificates;

using ServerManager.Lib.Actions;

namespace ServerManager.Lib.Templates.WindowsSslCertExpiration
{
	/// <summary>
	/// Reads the stored warning window, the optional chain check and the excluded certificates,
	/// then the warning and critical actions, in that order.
	/// </summary>
	public class WindowsSslCertExpirationTemplateCfg : BaseTemplateTypeCfg
	{
		public WindowsSslCertExpirationTemplateCfg(BinaryReader br)
			: base(br)
		{
			byte version = br.ReadByte();
			// Versions 1 to 3 are accepted; 0 and anything newer are rejected before any field is
			// read.
			if (version > VERSION_3 || version == 0)
				throw new ServerManagerLibrary.VersionException(this, version);
			Days = br.ReadUInt16();
			// Version 3 added the chain flag; older records leave it false.
			if (version > VERSION_2)
				ValidateChain = br.ReadBoolean();

			Exclusions = new List<X509Certificate2>();
			// Version 1 has no exclusion list, so the list stays empty.
			if (version > VERSION_1)
			{
				var count = br.ReadUInt16();
				for (ushort i = 0; i < count; i++)
				{
					// Each exclusion is stored as a 32-bit length, then that many raw certificate
					// bytes, then its friendly name.
					var length = br.ReadInt32();
					byte[] rawdata = br.ReadBytes(length);
					var cert = new X509Certificate2(rawdata);
					// Load the friendly name explicitly since binding to CurrentUser
					// keystore will fail to load values from the key previously stored
					// for the LocalMachine store.
				// Otherwise, the monitors/viewer will fail to properly validate requested
				// excluded certificates.
					cert.FriendlyName = br.ReadString();
					Exclusions.Add(cert);
				}
			}



			// Both action sets come after the exclusions, so this order must match the writer
			// exactly.
			WarningActionsCfg = new ActionsCfg(br);
			CriticalActionsCfg = new ActionsCfg(br);
		}

		private const byte VERSION_1 = 1;
		private const byte VERSION_2 = 2;
		private const byte VERSION_3 = 3;
		public UInt16 Days;
		public bool ValidateChain;
		public List<X509Certificate2> Exclusions;
		public ActionsCfg WarningActionsCfg;
		public ActionsCfg CriticalActionsCfg;
	}
}
