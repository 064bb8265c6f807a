/*
 * Keeps monitor groups in monitorgroups.dat through BaseGroupsDat; its CreateGroupCfg override
 * builds each group record from the reader as a MonitorGroupCfg, returned under the BaseGroupCfg
 * type.
 */
using ServerManager.Lib.Groups;
using System.IO;

namespace ServerManager.Lib.Dat
{
    public class MonitorGroupsDat : BaseGroupsDat
    {
        public MonitorGroupsDat()
            : this(null)
        {
        }

        public MonitorGroupsDat(string path)
        : base(
            "monitorgroups.dat",
            path
        )
        {
        }

        public override DatFileTypes FileType
        {
            get
            {
                return DatFileTypes.MonitorGroupsDat;
            }
        }

        protected override BaseGroupCfg CreateGroupCfg(BinaryReader br)
        {
            return new MonitorGroupCfg(br);
        }
    }
}
