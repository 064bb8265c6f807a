/*
 * Points the shared group-file reader at filtergroups.dat and its file type tag; all parsing and
 * parent repair come from the base class.
 */
namespace ServerManager.Lib.Dat
{
    public class FilterGroupsDat : BaseGroupsDat
    {
        #region Constructors

        public FilterGroupsDat() : this(null) { }
        
        public FilterGroupsDat(string path) : base("filtergroups.dat", path) { }

        #endregion

        #region Property Methods

        public override DatFileTypes FileType
        {
            get { return DatFileTypes.FilterGroupsDat; }
        }

        #endregion

    }
}
