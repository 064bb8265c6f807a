/*
 * Ties the file name hosttemplateexclusionlinks.dat and its file type to the link storage of
 * BaseLinksDat; the class declares only its constructors and FileType.
 */
namespace ServerManager.Lib.Dat
{
    public class HostTemplateExclusionLinksDat : BaseLinksDat
    {
        public HostTemplateExclusionLinksDat()
            : this(null)
        {
        }

        public HostTemplateExclusionLinksDat(string path)
        : base(
            "hosttemplateexclusionlinks.dat",
            path
        )
        {
        }

        public override DatFileTypes FileType
        {
            get
            {
                return DatFileTypes.HostTemplateExclusionLinksDat;
            }
        }
    }
}
