/*
 * Binds hostreportlinks.dat and its file type to BaseLinksDat, which supplies loading and lookups;
 * nothing else is declared here.
 */
namespace ServerManager.Lib.Dat
{
    public class HostReportLinksDat : BaseLinksDat
    {
        public HostReportLinksDat()
            : this(null)
        {
        }

        public HostReportLinksDat(string path)
        : base("hostreportlinks.dat", path)
        {
        }

        public override DatFileTypes FileType
        {
            get
            {
                return DatFileTypes.HostReportLinksDat;
            }
        }
    }
}
