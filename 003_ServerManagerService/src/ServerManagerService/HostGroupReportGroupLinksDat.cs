/*
 * Links GroupModel lefts to GroupModel rights in HostGroupReportGroupLinks.dat, with all link
 * handling inherited from BasePkIdModelLinksDat.
 */
using ServerManagerLibrary;
using ServerManagerWindowsLibrary;

namespace ServerManagerService
{
	public class HostGroupReportGroupLinksDat : BasePkIdModelLinksDat<GroupModel, GroupModel>
	{
		protected override DatFileTypes FileType { get { return DatFileTypes.SHostGroupReportGroupLinks; } } // 0x0A

		public HostGroupReportGroupLinksDat() : base("HostGroupReportGroupLinks.dat") { }
	}
}
