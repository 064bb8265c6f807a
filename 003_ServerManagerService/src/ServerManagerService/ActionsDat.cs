/*
 * Binds ActionModel records to Actions.dat and the Actions file type; BasePkNameModelDat does all
 * storage.
 */
using ServerManagerLibrary;
using XPlatformShared.IO;

namespace ServerManagerService
{
    public class ActionsDat : BasePkNameModelDat<ActionModel>
    {
        protected override DatFileTypes FileType { get { return DatFileTypes.Actions; } }
        public ActionsDat() : base("Actions.dat") { }
    }
}
