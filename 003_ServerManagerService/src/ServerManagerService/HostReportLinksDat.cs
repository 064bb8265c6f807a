/*
 * Stores links between hosts and reports in HostReportLinks.dat; the base class does all the work.
 */
using ServerManagerLibrary;
using XPlatformShared.IO;

namespace ServerManagerService
{
	public class HostReportLinksDat : BasePkNameModelLinksDat<HostModel, ReportModel>
	{
		protected override DatFileTypes FileType { get { return DatFileTypes.HostReportLinks; } }
		public HostReportLinksDat() : base("HostReportLinks.dat") { }
	}
}
