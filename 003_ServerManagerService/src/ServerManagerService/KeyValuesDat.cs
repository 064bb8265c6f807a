/*
 * Stores KeyValueModel items in KeyValues.dat, keeping names unique regardless of case through
 * BasePkNameModelDat.
 */
using ServerManagerLibrary;
using ServerManagerWindowsLibrary;

namespace ServerManagerService
{
	public class KeyValuesDat : BasePkNameModelDat<KeyValueModel>
	{
		protected override DatFileTypes FileType { get { return DatFileTypes.SKeyValues; } }

		public KeyValuesDat() : base("KeyValues.dat") {}
	}
}
