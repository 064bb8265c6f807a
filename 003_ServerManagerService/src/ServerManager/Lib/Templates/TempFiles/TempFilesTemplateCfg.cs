/*
 * Reads temporary-file cleanup settings after the base template data, accepting only version 1:
 * flags for system and user-profile temp files, then an age-limit flag and its day count.
 */
using System.IO;

namespace ServerManager.Lib.Templates.TempFiles
{
	public class TempFilesTemplateCfg : BaseTemplateTypeCfg
	{
		public TempFilesTemplateCfg(BinaryReader br)
			: base(br)
		{
			byte version = br.ReadByte();
			if (version > VERSION_1 || version == 0)
				throw new ServerManagerLibrary.VersionException(this, version);

			DeleteSystemTempFiles = br.ReadBoolean();
			DeleteUserProfileTempFiles = br.ReadBoolean();
			MaxDaysEnabled = br.ReadBoolean();
			MaxDays = br.ReadUInt16();
		}

		private const byte VERSION_1 = 1;

		public bool DeleteSystemTempFiles;
		public bool DeleteUserProfileTempFiles;
		public bool MaxDaysEnabled;
		public ushort MaxDays;
	}
}
