/*
 * Binds hostgroupreportlinks.dat and its file type to BaseLinksDat, which supplies loading and
 * lookups; nothing else is declared here.
 */
namespace ServerManager.Lib.Dat
{
    public class HostGroupReportLinksDat : BaseLinksDat
    {
        public HostGroupReportLinksDat()
            : this(null)
        {
        }

        public HostGroupReportLinksDat(string path)
        : base("hostgroupreportlinks.dat", path)
        {
        }

        public override DatFileTypes FileType
        {
            get
            {
                return DatFileTypes.HostGroupReportLinksDat;
            }
        }
    }
}
