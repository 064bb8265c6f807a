using ServerManagerLibrary;
using ServerManagerWindowsLibrary;

namespace ServerManagerService
{
	/// <summary>
	/// Directory services are named items whose names must be unique regardless of case.
	/// </summary>
	public class DirectoryServicesDat : BasePkNameModelDat<DirectoryServiceModel>
	{
		protected override DatFileTypes FileType { get { return DatFileTypes.SDirectoryServices; } }

		public DirectoryServicesDat() : base("DirectoryServices.dat") {}
	}
}
