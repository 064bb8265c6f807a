/*
 * Binds templategroups.dat and its file type to the group storage of BaseGroupsDat; the class adds
 * nothing beyond its constructors.
 */
namespace ServerManager.Lib.Dat
{
    public class TemplateGroupsDat : BaseGroupsDat
    {
        public TemplateGroupsDat()
            : this(null)
        {
        }

        public TemplateGroupsDat(string path)
        : base(
            "templategroups.dat",
            path
        )
        {
        }

        public override DatFileTypes FileType
        {
            get
            {
                return DatFileTypes.TemplateGroupsDat;
            }
        }
    }
}
