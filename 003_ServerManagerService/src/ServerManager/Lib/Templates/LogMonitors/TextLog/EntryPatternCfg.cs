/*
 * Reads how a text log is split into entries: delimiter settings, a regular-expression flag and,
 * from version 2, a Unicode flag. No reader is passed to the base class, so the version byte is
 * the first byte read.
 */
using System.IO;
using ServerManager.Lib.Cfgs;
using ServerManagerLibrary;

namespace ServerManager.Lib.Templates.LogMonitors.TextLog
{
    public class EntryPatternCfg : BaseCfg
    {
        private const byte VERSION_1 = 1;
        private const byte VERSION_2 = 2;

        #region Properties

        public bool DelimitLines;
        public DelimiterTypes DelimiterType;
        public string Delimiter;
        public string EndDelimiter;
        public bool UseRegEx;
        public bool Unicode;

        #endregion

        public EntryPatternCfg(BinaryReader br)
        {
            byte version = br.ReadByte();

            if (version > VERSION_2 || version == 0)
            {
                throw new VersionException(this, version);
            }

            DelimitLines = br.ReadBoolean();
            DelimiterType = (DelimiterTypes)br.ReadByte();
            Delimiter = br.ReadString();
            EndDelimiter = br.ReadString();
  
            UseRegEx = br.ReadBoolean();

            // Version 1 records have no Unicode byte, which leaves Unicode false.
            if (version > VERSION_1)
            {
                Unicode = br.ReadBoolean();
            }
        }
    }
}
