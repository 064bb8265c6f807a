/*
 * Links HostModel lefts to GroupModel rights in HostTemplateGroupLinks.dat, with all link handling
 * inherited from BasePkIdModelLinksDat.
 */
using ServerManagerLibrary;
using ServerManagerWindowsLibrary;

namespace ServerManagerService
{
	public class HostTemplateGroupLinksDat : BasePkIdModelLinksDat<HostModel, GroupModel>
	{
		protected override DatFileTypes FileType { get { return DatFileTypes.SHostTemplateGroupLinks; } } // 0x12

		public HostTemplateGroupLinksDat() : base("HostTemplateGroupLinks.dat") { }
	}
}
