/*
 * Binds hosttemplategrouplinks.dat and its file type to BaseLinksDat, which supplies the loading
 * and link lookups; the class adds no other members.
 */
namespace ServerManager.Lib.Dat
{
    public class HostTemplateGroupLinksDat : BaseLinksDat
    {
        public HostTemplateGroupLinksDat()
            : this(null)
        {
        }

        public HostTemplateGroupLinksDat(string path)
        : base(
            "hosttemplategrouplinks.dat",
            path
        )
        {
        }

        public override DatFileTypes FileType
        {
            get
            {
                return DatFileTypes.HostTemplateGroupLinksDat;
            }
        }
    }
}
