/*
 * Links GroupModel lefts to TemplateModel rights in HostGroupTemplateLinks.dat, with all link
 * handling inherited from BasePkIdModelLinksDat.
 */
using ServerManagerLibrary;
using ServerManagerWindowsLibrary;

namespace ServerManagerService
{
	public class HostGroupTemplateLinksDat : BasePkIdModelLinksDat<GroupModel, TemplateModel>
	{
		protected override DatFileTypes FileType { get { return DatFileTypes.SHostGroupTemplateLinks; } } // 0x0E

		public HostGroupTemplateLinksDat() : base("HostGroupTemplateLinks.dat") { }
	}
}
