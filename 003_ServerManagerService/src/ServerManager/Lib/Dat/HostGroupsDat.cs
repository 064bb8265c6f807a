/*
 * Binds hostgroups.dat and its file type to the group storage of BaseGroupsDat; the class declares
 * nothing beyond its constructors and FileType.
 */
namespace ServerManager.Lib.Dat
{
    public class HostGroupsDat : BaseGroupsDat
    {
        public HostGroupsDat()
            : this(null)
        {
        }

        public HostGroupsDat(string path)
        : base(
            "hostgroups.dat",
            path
        )
        {
        }

        public override DatFileTypes FileType
        {
            get
            {
                return DatFileTypes.HostGroupsDat;
            }
        }
    }
}
