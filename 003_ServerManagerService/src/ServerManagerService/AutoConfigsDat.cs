/*
 * Stores AutoConfigModel items in AutoConfig.dat, inheriting name-unique id storage and schedule
 * grouping from BaseExecutableDat.
 */
using ServerManagerLibrary;
using ServerManagerWindowsLibrary;

namespace ServerManagerService
{
	public class AutoConfigsDat : BaseExecutableDat<AutoConfigModel>
	{
		protected override DatFileTypes FileType { get { return DatFileTypes.SAutoConfig; } }

		public AutoConfigsDat() : base("AutoConfig.dat") {}
	}
}
