/*
 * Links HostModel lefts to GroupModel rights in HostReportGroupLinks.dat, with all link handling
 * inherited from BasePkIdModelLinksDat.
 */
using ServerManagerLibrary;
using ServerManagerWindowsLibrary;

namespace ServerManagerService
{
	public class HostReportGroupLinksDat : BasePkIdModelLinksDat<HostModel, GroupModel>
	{
		protected override DatFileTypes FileType { get { return DatFileTypes.SHostReportGroupLinks; } } // 0x0F

		public HostReportGroupLinksDat() : base("HostReportGroupLinks.dat") { }
	}
}
