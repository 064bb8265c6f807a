/*
 * Holds the email settings loaded from email.dat: a primary client config, an optional backup
 * config and an admin address. SerializeIn reads them in a fixed order, and the stored format
 * version decides which trailing fields are present, so older files load with fewer values.
 */
using ServerManager.Lib.Email;
using System;
using System.IO;

namespace ServerManager.Lib.Dat
{
    public class EmailDat : BaseDat
    {
        private EmailClientCfg cfg;
        private EmailClientCfg backupCfg;
        private string adminEmail;

        public EmailDat()
            : this(null)
        {
            if (cfg == null)
            {
                cfg = new EmailClientCfg();
            }
        }

        /// <summary>
        /// Cfg is given an empty EmailClientCfg when nothing has set it, so the Cfg property is not
        /// null before a file is loaded.
        /// </summary>
        public EmailDat(string path)
        : base("email.dat", path)
        {
            if (cfg == null)
            {
                cfg = new EmailClientCfg();
            }
        }

        #region Versions

        public const byte VERSION_1 = 1;
        public const byte VERSION_2 = 2;
        public const byte VERSION_3 = 3;
        public const byte VERSION_4 = 4;

        #endregion

        protected override byte Version
        {
            get
            {
                return VERSION_4;
            }
        }

        public override DatFileTypes FileType
        {
            get
            {
                return DatFileTypes.EmailDat;
            }
        }

        public EmailClientCfg Cfg
        {
            get
            {
                return cfg;
            }
        }

        public EmailClientCfg BackupCfg
        {
            get
            {
                return backupCfg;
            }
        }

        public string AdminEmail
        {
            get
            {
                return adminEmail;
            }
        }

        protected override void SerializeIn(BinaryReader br)
        {
            cfg = new EmailClientCfg(version, br);

            // A boolean flag precedes the backup config; when it is false no backup bytes follow
            // and BackupCfg becomes null.
            if (br.ReadBoolean())
            {
                backupCfg = new EmailClientCfg(version, br);
            }
            else
            {
                backupCfg = null;
            }

            // Files of version 2 or lower have no admin email; the field then keeps its current
            // value, which is null on a fresh instance.
            if (version > VERSION_2)
            {
                adminEmail = br.ReadString();
            }

            if (version > VERSION_3)
            {
                int count = br.ReadInt32();
                for (int i = 0; i < count; i++)
                {
                    string recipient = br.ReadString();
                    DateTime lastSent = br.ReadDateTime();
                }
            }
        }
    }
}
