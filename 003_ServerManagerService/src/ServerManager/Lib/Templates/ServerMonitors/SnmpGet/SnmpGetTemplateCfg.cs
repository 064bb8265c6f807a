/*
 * Reads SNMP GET monitor settings after the shared server-monitor block, accepting versions 1
 * through 3. Every typed comparison value (Int32, UInt32, UInt64, string) is read whatever
 * DataType says. Later versions add the trigger flag and a TimeSpan at fixed positions.
 */
using System;
using System.IO;

using ServerManagerLibrary;

namespace ServerManager.Lib.Templates.ServerMonitors.SnmpGet
{
	public class SnmpGetTemplateCfg : BaseServerMonitorTemplateCfg
	{
		private const byte VERSION_1 = 1;
		private const byte VERSION_2 = 2;
		private const byte VERSION_3 = 3;

		public string Oid;
		public string Name;
		public DataTypes DataType;
		public bool Trigger;
		public string Operand;
		public int Int32Value;
		public uint Uint32Value;
		public ulong Uint64Value;
		public string StrValue;
		public TimeSpan TimeSpanValue;
		public bool MatchCase;
		public bool UseRegEx;

		public SnmpGetTemplateCfg(BinaryReader br)
			: base(br)
		{
			var version = br.ReadByte();
			if (version > VERSION_3 || version == 0) throw new ServerManagerLibrary.VersionException(this, version);
			Oid = br.ReadString();
			Name = br.ReadString();
			DataType = (DataTypes) br.ReadByte();
			// Version 1 streams have no trigger byte, so those templates get Trigger set to true.
			if (version > VERSION_1)
				Trigger = br.ReadBoolean();
			else
				Trigger = true;

			Operand = br.ReadString();
			Int32Value = br.ReadInt32();
			Uint32Value = br.ReadUInt32();
			Uint64Value = br.ReadUInt64();
			StrValue = br.ReadString();

			// Added in version 3.
			if (version > VERSION_2)
				TimeSpanValue = new TimeSpan(br.ReadInt64());
			else
				TimeSpanValue = new TimeSpan();

			// The two matching flags are the last values on the stream in every version.
			MatchCase = br.ReadBoolean();
			UseRegEx = br.ReadBoolean();
		}
	}
}
