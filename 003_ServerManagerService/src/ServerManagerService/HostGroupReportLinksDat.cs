/*
 * Links GroupModel lefts to ReportModel rights in HostGroupReportLinks.dat, with all link handling
 * inherited from BasePkIdModelLinksDat.
 */
using ServerManagerLibrary;
using ServerManagerWindowsLibrary;

namespace ServerManagerService
{
	public class HostGroupReportLinksDat : BasePkIdModelLinksDat<GroupModel, ReportModel>
	{
		protected override DatFileTypes FileType { get { return DatFileTypes.SHostGroupReportLinks; } } // 0x0B

		public HostGroupReportLinksDat() : base ("HostGroupReportLinks.dat") { }
	}
}
