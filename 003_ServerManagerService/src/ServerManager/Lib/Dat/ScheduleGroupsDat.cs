/*
 * Binds schedulegroups.dat and its file type to the group storage of BaseGroupsDat; nothing else
 * is declared beyond the constructors.
 */
namespace ServerManager.Lib.Dat
{
    public class ScheduleGroupsDat : BaseGroupsDat
    {
        public ScheduleGroupsDat()
            : this(null)
        {
        }

        public ScheduleGroupsDat(string path)
        : base(
            "schedulegroups.dat",
            path
        )
        {
        }

        public override DatFileTypes FileType
        {
            get
            {
                return DatFileTypes.ScheduleGroupsDat;
            }
        }
    }
}
