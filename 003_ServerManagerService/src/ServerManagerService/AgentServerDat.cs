/*
 * Persists one AgentServerModel in PushServer.dat: SerializeOut writes the BaseDat header and then
 * the model, and SerializeIn reads them back in the same order. Update copies new values into the
 * existing Model under synchObject and sets the dirty flag, but does not save.
 */
using ServerManagerLibrary;
using ServerManagerWindowsLibrary;
using System;
using System.IO;

namespace ServerManagerService
{
	public class AgentServerDat : BaseDat
	{
		private const byte VERSION_1 = 1;

		protected override byte Version { get { return VERSION_1; } }
		protected override DatFileTypes FileType { get { return DatFileTypes.SPushServer; } }

		public AgentServerModel Model { get; set; } = new AgentServerModel();

		public AgentServerDat() : base("PushServer.dat", true) {}

		public void Update(AgentServerModel model)
		{
			lock (synchObject)
			{
				Model.Copy(model);
				isDirty = true;
			}
		}

		protected override void SerializeIn(BinaryReader br)
		{
			lock (synchObject)
			{
				base.SerializeIn(br);
				Model = new AgentServerModel(br);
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
					// The file counts as dirty if Update set the wrapper flag or if the model
					// reports its own changes.
					if (isDirty) { return true; }
					return Model.IsDirty;
				}
			}
		}
	}
}
