/*
 * Binds the shared group-file reader to actiongroups.dat and its file type tag, which the header
 * check compares with the stored type byte.
 */
namespace ServerManager.Lib.Dat
{
    public class ActionGroupsDat : BaseGroupsDat
    {
        #region Constructors

        public ActionGroupsDat() : this(null) { }
        
        public ActionGroupsDat(string path) : base("actiongroups.dat", path) { }

        #endregion

        #region Property Methods

        public override DatFileTypes FileType
        {
            get { return DatFileTypes.ActionGroupsDat; }
        }

        #endregion

    }
}
