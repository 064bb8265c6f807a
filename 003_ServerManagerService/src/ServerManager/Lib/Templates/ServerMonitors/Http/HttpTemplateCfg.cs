/*
 * Reads an HTTP monitor template after base(br), accepting versions 1 to 3 and filling defaults
 * for fields added in later versions. The user name and password pass through
 * CryptographyHelper.LegacyDecrypt; the document, content checks, timeout and response-code flag
 * are kept as stored.
 */
using System.IO;
using ServerManagerLibrary;
using ServerManagerWindowsLibrary;

namespace ServerManager.Lib.Templates.ServerMonitors.Http
{
    public class HttpTemplateCfg : BaseServerMonitorTemplateCfg
    {
        private const byte VERSION_1 = 1;
        private const byte VERSION_2 = 2;
        private const byte VERSION_3 = 3;

        /// <summary>
        /// These fallback ports are used only for records before version 3, and Protocol decides
        /// which one applies.
        /// </summary>
        private const ushort DEFAULT_PORT = 80;
        private const ushort DEFAULT_HTTPS_PORT = 443;

        #region Properties

        public HttpProtocols Protocol;
        public string Document;
        public string UserName;
        public string Pswd;
        public bool MatchCase;
        public bool UseRegEx;
        public string Contains;
        public string DoesNotContain;
        public int Timeout;
        public bool IgnoreHttpResponseCode;
        public bool ValidateSslCertificate;
        public ushort Port;

        #endregion

        public HttpTemplateCfg(BinaryReader br)
            : base(br)
        {
            byte version = br.ReadByte();

            if (version > VERSION_3 || version == 0)
            {
                throw new VersionException(this, version);
            }

            Protocol = (HttpProtocols)br.ReadByte();
            Document = br.ReadString();
            UserName = CryptographyHelper.LegacyDecrypt(br.ReadString());
            Pswd = CryptographyHelper.LegacyDecrypt(br.ReadString());
            MatchCase = br.ReadBoolean();
            UseRegEx = br.ReadBoolean();
            Contains = br.ReadString();
            DoesNotContain = br.ReadString();
            // Timeout is read as a signed four-byte value with no range check here.
            Timeout = br.ReadInt32();
            IgnoreHttpResponseCode = br.ReadBoolean();

            // Version 1 records lack this flag and default to validating SSL certificates.
            if (version > VERSION_1)
            {
                ValidateSslCertificate = br.ReadBoolean();
            }
            else
            {
                ValidateSslCertificate = true;
            }

            // Protocol must already be read at this point, because the fallback port depends on
            // it.
            if (version > VERSION_2)
            {
                Port = br.ReadUInt16();
            }
            else
            {
                // Records older than version 3 carry no port, so they take the protocol's: 80, or 443 for https.
                Port = Protocol == HttpProtocols.https ? DEFAULT_HTTPS_PORT : DEFAULT_PORT;
            }
            
        }
    }
}
