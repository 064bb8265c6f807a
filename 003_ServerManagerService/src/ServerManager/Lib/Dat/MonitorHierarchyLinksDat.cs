/*
 * Binds monitorhierarchylinks.dat and its file type to BaseLinks64Dat, which supplies the loading
 * and link lookups; the class declares nothing beyond its constructors and FileType.
 */
namespace ServerManager.Lib.Dat
{
    public class MonitorHierarchyLinksDat : BaseLinks64Dat
    {
        public MonitorHierarchyLinksDat()
            : this(null)
        {
        }

        public MonitorHierarchyLinksDat(string path)
        : base(
            "monitorhierarchylinks.dat",
            path
        )
        {
        }

        public override DatFileTypes FileType
        {
            get
            {
                return DatFileTypes.MonitorHierarchyLinksDat;
            }
        }
    }
}
