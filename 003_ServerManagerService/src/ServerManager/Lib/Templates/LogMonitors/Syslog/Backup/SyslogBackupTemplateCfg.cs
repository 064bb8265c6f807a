/*
 * Reads a syslog backup template after base(br) runs on the same reader, and accepts only version
 * 1. Some strings are present in the stream only when the flag before them is set, so each flag
 * decides which bytes follow.
 */
using System.IO;
using ServerManagerLibrary;
using ServerManagerWindowsLibrary;

namespace ServerManager.Lib.Templates.LogMonitors.Syslog.Backup
{
    public class SyslogBackupTemplateCfg : BaseTemplateTypeCfg
    {
        private const byte VERSION_1 = 1;

        #region Properties

        public bool Clear;

        public string FileName;
        public bool Compress;
        public bool Encrypt;
        public string EncryptKey;
        public bool Sign;
        public string SignCertificate;
        public string SignCertificatePassword;

        public bool TargetDeleteFiles;
        public ushort TargetMaxDays;

        #endregion

        public SyslogBackupTemplateCfg(BinaryReader br)
            : base(br)
        {
            byte version = br.ReadByte();

            if (version > VERSION_1 || version == 0)
            {
                throw new VersionException(this, version);
            }

            Clear = br.ReadBoolean();
            
            FileName = br.ReadString();
            Compress = br.ReadBoolean();
            Encrypt = br.ReadBoolean();

            // When Encrypt is false no key string is stored, and EncryptKey is set to empty rather
            // than left null.
            if (Encrypt)
            {
                EncryptKey = br.ReadString();
            }
            else
            {
                EncryptKey = string.Empty;
            }

            Sign = br.ReadBoolean();

            // When Sign is true two strings follow, the certificate and then its password;
            // otherwise neither is stored and both fields become empty.
            if (Sign)
            {
                SignCertificate = br.ReadString();
                SignCertificatePassword = br.ReadString();
            }
            else
            {
                SignCertificate = string.Empty;
                SignCertificatePassword = string.Empty;
            }

            // These two values are always read, whatever the flags above were.
            TargetDeleteFiles = br.ReadBoolean();
            TargetMaxDays = br.ReadUInt16();
        }
    }
}
