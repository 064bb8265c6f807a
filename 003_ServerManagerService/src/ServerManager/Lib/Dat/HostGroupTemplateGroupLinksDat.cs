/*
 * Ties the file name hostgrouptemplategrouplinks.dat and its file type to the link storage of
 * BaseLinksDat; the class adds no other members.
 */
namespace ServerManager.Lib.Dat
{
    public class HostGroupTemplateGroupLinksDat : BaseLinksDat
    {
        public HostGroupTemplateGroupLinksDat()
            : this(null)
        {
        }

        public HostGroupTemplateGroupLinksDat(string path)
        : base("hostgrouptemplategrouplinks.dat", path)
        {
        }

        public override DatFileTypes FileType
        {
            get
            {
                return DatFileTypes.HostGroupTemplateGroupLinksDat;
            }
        }
    }
}
