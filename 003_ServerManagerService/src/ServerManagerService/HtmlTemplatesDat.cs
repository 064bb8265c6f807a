/*
 * Persists one HtmlTemplatesModel in HtmlTemplates.dat at version 1, reading and writing it after
 * the BaseDat header in the same order. Update copies the new values and calls Save right away
 * while it holds synchObject.
 */
using ServerManagerLibrary;
using ServerManagerWindowsLibrary;
using System.IO;

namespace ServerManagerService
{
	public class HtmlTemplatesDat : BaseDat
	{
		private const byte VERSION_1 = 1;

		protected override byte Version { get { return VERSION_1; } }
		protected override DatFileTypes FileType { get { return DatFileTypes.SHtmlTemplates; } }

		public HtmlTemplatesModel Model { get; private set; } = new HtmlTemplatesModel();

		public HtmlTemplatesDat() : base("HtmlTemplates.dat", true) { }

		public void Update(HtmlTemplatesModel model)
		{
			lock (synchObject)
			{
				Model.Copy(model);
				Save();
			}
		}

		protected override void SerializeIn(BinaryReader br)
		{
			lock (synchObject)
			{
				base.SerializeIn(br);
				Model = new HtmlTemplatesModel(br);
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

		/// <summary>
		/// The file counts as dirty if the wrapper flag or the model's own flag is set.
		/// </summary>
		public override bool IsDirty
		{
			get
			{
				lock (synchObject)
				{
					if (isDirty) { return true; }
					if (Model.IsDirty) { return true; }
					return false;
				}
			}
		}
	}
}
