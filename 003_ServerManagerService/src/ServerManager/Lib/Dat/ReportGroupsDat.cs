/*
 * Ties reportgroups.dat and its file type to the group storage of BaseGroupsDat; the class adds no
 * other members of its own.
 */
namespace ServerManager.Lib.Dat
{
    public class ReportGroupsDat : BaseGroupsDat
    {
        public ReportGroupsDat()
            : this(null)
        {
        }

        public ReportGroupsDat(string path)
        : base(
            "reportgroups.dat",
            path
        )
        {
        }

        public override DatFileTypes FileType
        {
            get
            {
                return DatFileTypes.ReportGroupsDat;
            }
        }
    }
}
