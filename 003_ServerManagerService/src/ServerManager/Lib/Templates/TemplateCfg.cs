/*
 * Reads a template's settings from a binary stream after the base constructor has read from it. It
 * then hands the rest of the stream to TemplateFactory, which builds the type-specific config
 * picked by a stored type code.
 */
using ServerManager.Lib.Cfgs;
using ServerManagerLibrary;
using System.IO;
using ServerManager.Lib.Groups;
using ServerManager.Lib.Actions;
using ServerManager.Lib.Schedules;

namespace ServerManager.Lib.Templates {
	public class TemplateCfg : BaseGroupAssignmentCfg {
		private const byte VERSION_1 = 1;
		private const byte VERSION_2 = 2;

		public EnableDisableCfg EnableDisableCfg;
		public bool AutoOpen;
		public TemplateTypes TemplateType;
		public BaseTemplateTypeCfg BaseCfg;

		public TemplateCfg(BinaryReader br):base(br) {
			byte version = br.ReadByte();
			if (version == 0 || version > VERSION_2)
				throw new VersionException(this, version);
			EnableDisableCfg = new EnableDisableCfg(br);
			// AutoOpen is present only in version 2 data, so version 1 streams leave it false.
			if (version > VERSION_1)
				AutoOpen = br.ReadBoolean();
			TemplateTypes templateType = (TemplateTypes)br.ReadUInt16();
			TemplateType = templateType;
			BaseCfg = TemplateFactory.CreateBaseCfg(templateType, br);
		}
	}
}
