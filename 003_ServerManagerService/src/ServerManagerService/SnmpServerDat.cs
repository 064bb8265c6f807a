/*
 * Persists one SnmpTrapServerModel in SnmpServer.dat. It always writes version 2 and can still
 * read version 1 files. SerializeIn reads the BaseDat header, checks the version field, and for
 * older files extends the data so that the model constructor reads the current layout. Update only
 * copies values and marks the model dirty; saving is left to the caller.
 */
using ServerManagerLibrary;
using ServerManagerWindowsLibrary;
using System;
using System.IO;

namespace ServerManagerService
{
	public class SnmpServerDat : BaseDat
	{
		private const byte VERSION_1 = 1;
		private const byte VERSION_2 = 2;

		protected override byte Version { get { return VERSION_2; } }
		protected override DatFileTypes FileType { get { return DatFileTypes.SSnmpTrapServer; } }

		public SnmpTrapServerModel Model { get; set; } = new SnmpTrapServerModel();

		public SnmpServerDat() : base("SnmpServer.dat", true) {}

		public void Update(SnmpTrapServerModel model)
		{
			lock (synchObject)
			{
				Model.Copy(model);
				Model.IsDirty = true;
			}
		}

		protected override void SerializeIn(BinaryReader br)
		{
			lock (synchObject)
			{
				base.SerializeIn(br);
				// A version 1 file ends before the OID aliases: it is read as one with none.
				if (version < VERSION_2)
				{
					// Copies the remaining bytes into memory, appends a four-byte int 0, and
					// rewinds, so the model reads the old data followed by a zero count.
					var ms = new MemoryStream();
					br.BaseStream.CopyTo(ms);
					new BinaryWriter(ms).Write(0);
					ms.Position = 0;
					br = new BinaryReader(ms, System.Text.Encoding.UTF8);
				}
				Model = new SnmpTrapServerModel(br);
			}
		}

		protected override void SerializeOut(BinaryWriter bw)
		{
			lock (synchObject)
			{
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
					if (isDirty) { return true; }
					return Model.IsDirty;
				}
			}
		}
	}
}
