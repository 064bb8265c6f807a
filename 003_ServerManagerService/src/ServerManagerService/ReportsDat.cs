using ServerManagerLibrary;
using XPlatformShared.IO;

namespace ServerManagerService
{
	/// <summary>
	/// Report definitions, stored in Reports.dat.
	/// </summary>
	public class ReportsDat : BaseExecutableDat<ReportModel>
	{
        protected override DatFileTypes FileType { get { return DatFileTypes.Reports; } }
        public ReportsDat() : base("Reports.dat") { }
    }
}
