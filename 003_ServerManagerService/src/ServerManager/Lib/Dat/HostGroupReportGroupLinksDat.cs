/*
 * Ties the file name hostgroupreportgrouplinks.dat and its file type to the link storage of
 * BaseLinksDat; the class adds no other members.
 */
namespace ServerManager.Lib.Dat
{
    public class HostGroupReportGroupLinksDat : BaseLinksDat
    {
        public HostGroupReportGroupLinksDat()
            : this(null)
        {
        }

        public HostGroupReportGroupLinksDat(string path)
        : base("hostgroupreportgrouplinks.dat", path)
        {
        }

        public override DatFileTypes FileType
        {
            get
            {
                return DatFileTypes.HostGroupReportGroupLinksDat;
            }
        }
    }
}
