using ServerManagerLibrary;
using System.IO;

namespace ServerManagerService
{
    /// <summary>
    /// DAT file representation of the SyslogServerModel.
    /// </summary>
    public class SyslogServerDat : ServerManagerWindowsLibrary.BaseDat
    {
        /// <summary>
        /// Identifies the file version.
        /// </summary>
        private const byte VERSION_1 = 1;

        /// <summary>
        /// Identifies the file version.
        /// </summary>
        protected override byte Version
        {
            get
            {
                return VERSION_1;
            }
        }

        /// <summary>
        /// Identifies the file type. 
        /// </summary>
        protected override DatFileTypes FileType
        {
            get
            {
                return DatFileTypes.SyslogServer;
            }
        }
        /// <summary>
        /// Returns the Model stored in the file.
        /// </summary>
        public SyslogServerModel Model { get; set; } = new SyslogServerModel();

        /// <summary>
        /// Creates a new instance.
        /// </summary>
        public SyslogServerDat() : base("SyslogServer.dat", true)
        {
        }

        /// <summary>
        /// Copies the given model's values into the existing Model under the lock, so readers of
        /// Model keep the same instance.
        /// </summary>
        public void Update(SyslogServerModel model)
        {
            lock (synchObject)
            {
                Model.Copy(model);
            }
        }

        protected override void SerializeIn(BinaryReader br)
        {
            lock (synchObject)
            {
                base.SerializeIn(br);
                // Must run after base.SerializeIn so the model is read from the stream position
                // just past the base header.
                Model = new SyslogServerModel(br);
            }
        }

        protected override void SerializeOut(BinaryWriter bw)
        {
            lock (synchObject)
            {
                // The base header is written first; SerializeIn reads it back in the same order.
                base.SerializeOut(bw);
                Model.SerializeOut(bw);
            }
        }

        public override bool IsDirty
        {
            get
            {
                lock (synchObject)
                {
                    // Dirty when either the file-level flag or the model's own flag is set, so
                    // model edits alone still trigger a save.
                    if (isDirty)
                    {
                        return true;
                    }
                    return Model.IsDirty;
                }
            }
        }
    }
}
