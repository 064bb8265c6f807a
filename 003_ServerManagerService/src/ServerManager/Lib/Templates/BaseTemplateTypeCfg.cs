/*
 * Reads the settings shared by template types from a binary stream. After the base class consumes
 * its version byte, this class reads its own version byte and then each field in a fixed order,
 * and each nested config reads its own section.
 */
using ServerManager.Lib.Cfgs;
using System.IO;
using ServerManagerLibrary;
using ServerManager.Lib.Schedules;
using ServerManager.Lib.Actions;

namespace ServerManager.Lib.Templates
{
	public abstract class BaseTemplateTypeCfg : BaseTemplateCfg
	{
		private const byte VERSION_1 = 1;

		public bool Scan;
		public SchedulesCfg SchedulesCfg;
		public DayTimeXCfg DayTimeXCfg;
		public bool RetainHistory;
		public ushort RetainHistoryDays;
		public ActionsCfg ErrorActionsCfg;
		public bool OnlyFireWhenSiblingsAreOK;
		public FkIdsCfg RecoveryActionIdsCfg;
		public FkIdsCfg CompleteActionIdsCfg;

		protected BaseTemplateTypeCfg(BinaryReader br) : base(br)
		{
			byte version = br.ReadByte();
			if (version == 0 || version > VERSION_1)
				throw new VersionException(this, version);
			// The read order must match the written layout, because moving any line shifts every
			// field read after it.
			this.Scan = br.ReadBoolean();
			SchedulesCfg = new SchedulesCfg(br);
			DayTimeXCfg = new DayTimeXCfg(br);
			RetainHistory = br.ReadBoolean();
			RetainHistoryDays = br.ReadUInt16();
			ErrorActionsCfg = new ActionsCfg(br);
			OnlyFireWhenSiblingsAreOK = br.ReadBoolean();
			RecoveryActionIdsCfg = new FkIdsCfg(br);
			CompleteActionIdsCfg = new FkIdsCfg(br);
		}
	}
}
