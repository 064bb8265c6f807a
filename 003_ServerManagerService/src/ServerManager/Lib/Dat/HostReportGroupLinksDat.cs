/*
 * Ties hostreportgrouplinks.dat and its file type to the link storage of BaseLinksDat; the class
 * adds no other members of its own.
 */
namespace ServerManager.Lib.Dat
{
    public class HostReportGroupLinksDat : BaseLinksDat
    {
        public HostReportGroupLinksDat()
            : this(null)
        {
        }

        public HostReportGroupLinksDat(string path)
        : base("hostreportgrouplinks.dat", path)
        {
        }

        public override DatFileTypes FileType
        {
            get
            {
                return DatFileTypes.HostReportGroupLinksDat;
            }
        }
    }
}
