/*
 * Reads a schedule id and an optional failure schedule id from a binary stream, rejecting unknown
 * version bytes.
 */
using ServerManager.Lib.Cfgs;
using System.IO;
using ServerManagerLibrary;
using ServerManager.Lib.Groups;

namespace ServerManager.Lib.Templates
{
	public class SchedulesCfg : BaseCfg
	{
		private const byte VERSION_1 = 1;

		public uint ScheduleId;
		public bool FailureFrequencyEnabled;
		public uint FailureScheduleId;

		public SchedulesCfg(BinaryReader br)
		{
			byte version = br.ReadByte();
			if (version == 0 || version > VERSION_1)
				throw new VersionException(this, version);
			// The version 1 layout takes 10 bytes: 1 for the version, 4 for ScheduleId, 1 for the
			// flag and 4 for FailureScheduleId.
			ScheduleId = br.ReadUInt32();
			FailureFrequencyEnabled = br.ReadBoolean();
			FailureScheduleId = br.ReadUInt32();
		}
	}
}
