/*
 * Wraps a single ChartModel in a dat file after the BaseDat header. One constructor writes the
 * given model to a fresh temporary file at once; the other reads a model back from a named file.
 */
using ServerManagerLibrary;
using System.IO;
using XPlatformShared.IO;

namespace ServerManagerWindowsLibrary
{
    public class ChartModelDat : BaseDat
    {
        const byte VERSION_1 = 1;
   
        public ChartModel Model;

        protected override byte Version
        {
            get { return VERSION_1; }
        }

        protected override DatFileTypes FileType
        {
            get { return DatFileTypes.CHART; }
        }

        public ChartModelDat(ChartModel model)
            : base(XFile.GetTempFileName(".dat"), XFile.GetTempPath(), false)
        {
            // The model is assigned after the base constructor's Load, so it replaces anything
            // that load read. Setting isDirty makes the immediate Save write it.
            Model = model;
            this.isDirty = true;

            Save();
        }

        public ChartModelDat(string fileName)
            : base(new FileInfo(fileName))
        {
        }

        protected override void SerializeIn(BinaryReader br)
        {
            lock (synchObject)
            {
                base.SerializeIn(br);

                this.Model = new ChartModel(br);
            }
        }

        protected override void SerializeOut(BinaryWriter bw)
        {
            lock (synchObject)
            {
                base.SerializeOut(bw);

                this.Model.SerializeOut(bw);
            }
        }
    }
}
