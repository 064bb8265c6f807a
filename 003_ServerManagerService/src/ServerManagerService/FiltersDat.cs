/*
 * Binds FilterModel records to Filters.dat and the MessageFilters file type.
 */
using XPlatformShared.IO;
using ServerManagerLibrary;

namespace ServerManagerService
{
	public class FiltersDat : BasePkNameModelDat<FilterModel>
	{
        protected override DatFileTypes FileType { get { return DatFileTypes.MessageFilters; } }
        public FiltersDat() : base("Filters.dat") { }
    }
}
