/*
 * Binds ScheduleModel records to Schedules.dat and the Schedules file type.
 */
using XPlatformShared.IO;
using ServerManagerLibrary;

namespace ServerManagerService
{
	public class SchedulesDat : BasePkNameModelDat<ScheduleModel>
	{
        protected override DatFileTypes FileType { get { return DatFileTypes.Schedules; } }
        public SchedulesDat() : base("Schedules.dat") { }
    }
}
