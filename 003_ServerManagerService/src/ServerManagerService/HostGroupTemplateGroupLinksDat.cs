/*
 * Links GroupModel lefts to GroupModel rights in HostGroupTemplateGroupLinks.dat, with all link
 * handling inherited from BasePkIdModelLinksDat.
 */
using ServerManagerLibrary;
using ServerManagerWindowsLibrary;

namespace ServerManagerService
{
	public class HostGroupTemplateGroupLinksDat : BasePkIdModelLinksDat<GroupModel, GroupModel>
	{
		protected override DatFileTypes FileType { get { return DatFileTypes.SHostGroupTemplateGroupLinks; } } // 0x0D

		public HostGroupTemplateGroupLinksDat() : base("HostGroupTemplateGroupLinks.dat") { }
	}
}
