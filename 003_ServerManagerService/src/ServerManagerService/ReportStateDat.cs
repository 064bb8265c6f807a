/*
 * A run state whose file name comes from the report through ReportsObject.GetStateFileName.
 */
using ServerManagerLibrary;
using XPlatformShared.IO;

namespace ServerManagerService
{
	public class ReportStateDat : BaseStateDat
	{
        public ReportStateDat(ReportModel model) : base(ReportsObject.GetStateFileName(model))
		{
        }
    }
}
