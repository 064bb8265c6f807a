/*
 * Persists two email option sets, a main one and a backup one, plus a flag that turns the backup
 * on. The file holds the base header, then the main model, the flag and the backup model. Both
 * update methods copy into the existing models and save at once. The flag setter only marks the
 * state dirty.
 */
using ServerManagerLibrary;
using ServerManagerWindowsLibrary;
using System.IO;

namespace ServerManagerService
{
	public class EmailOptionsDat : BaseDat
	{
		const byte VERSION_1 = 1;

		protected override DatFileTypes FileType { get { return DatFileTypes.EmailOptions; } }
		protected override byte Version { get { return VERSION_1; } }

		bool backupEnabled;

		public EmailOptionsModel Model { get; set; } = new EmailOptionsModel();

		public EmailOptionsDat() : base("EmailOptions.dat", true) { }

		public void Update(EmailOptionsModel model)
		{
			lock (synchObject)
			{
				Model.Copy(model);
				isDirty = true;
				Save();
			}
		}

        public EmailOptionsModel BackupModel { get; set; } = new EmailOptionsModel();

        public void UpdateBackup(EmailOptionsModel model)
        {
            lock (synchObject)
            {
                BackupModel.Copy(model);
                isDirty = true;
                Save();
            }
        }        

        public bool BackupEnabled
        {
            get
            {
                return backupEnabled;
            }

            set
            {
                if (backupEnabled != value)
                {
                    backupEnabled = value;
                    // No save here. The change is written by a later Save. Since SerializeIn also
                    // uses this setter, loading true into a new instance marks it dirty.
                    isDirty = true;
                }
            }
        }

        protected override void SerializeIn(BinaryReader br)
		{
			lock (synchObject)
			{
				base.SerializeIn(br);
				Model = new EmailOptionsModel(br);
                BackupEnabled = br.ReadBoolean();
                BackupModel = new EmailOptionsModel(br);                
            }
		}

		protected override void SerializeOut(BinaryWriter bw)
		{
			lock (synchObject)
			{
				base.SerializeOut(bw);
				Model.SerializeOut(bw);
                bw.Write(BackupEnabled);
                BackupModel.SerializeOut(bw);
            }
		}

		/// <summary>
		/// Also reports dirty when either model tracks its own unsaved changes.
		/// </summary>
		public override bool IsDirty
		{
			get
			{
				lock (synchObject)
				{
					if (isDirty)
					{
						return true;
					}
                    if (Model.IsDirty || BackupModel.IsDirty)
                    {
                        return true;
                    }
                    return false;
				}
			}
		}
	}
}
