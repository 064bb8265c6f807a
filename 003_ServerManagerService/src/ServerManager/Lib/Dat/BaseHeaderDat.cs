/*
 * Base for every dat reader. Each file starts with a format version byte and a file type byte,
 * which ReadHeader checks against the subclass's Version and FileType; the subclass's SerializeIn
 * then reads the body. Open and Load read from a path, while Load(byte, BinaryReader) reads a body
 * whose header was handled elsewhere. All three catch and drop exceptions, so a missing or
 * unreadable file leaves whatever had been read so far.
 */
using System;
using System.Text;
using System.IO;
using System.Data.Odbc;

using XPlatformShared.IO;

namespace ServerManager.Lib.Dat
{
    public abstract class BaseHeaderDat
    {
        protected string fileName;

        protected byte version;

        public abstract DatFileTypes FileType { get; }
        protected abstract byte Version { get; }

        #region Deserialization

        protected abstract void SerializeIn(BinaryReader br);

        protected virtual void Initialize() { }

        public void Load(byte version, BinaryReader br)
        {
            try
            {
                // The caller supplies the version here, since no header is read; subclasses that
                // branch on the version field see this value.
                this.version = version;
                SerializeIn(br);
            }
            catch (Exception) 
            {
            }
            finally
            {
                // The reader is closed on success and on failure, and closing a BinaryReader also
                // closes its underlying stream.
                br.Close();
            }
        }

        #endregion

        #region Settings
        #region Init Methods

        protected void Open(string fileName)
        {
            this.fileName = fileName;

            if (string.IsNullOrEmpty(fileName)) return;

            if (File.Exists(fileName) == true)
            {
                using (FileStream fs = XFile.Open(fileName, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    try
                    {
                        BinaryReader br = ReadHeader(fs);

                        SerializeIn(br);
                    }
                    catch (Exception)
                    {
                    }
                }
            }
        }

        protected void Load()
        {
            if (File.Exists(fileName) == false) return;
            
            using (FileStream fs = XFile.Open(fileName, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                try
                {
                    BinaryReader br = ReadHeader(fs);
                    SerializeIn(br);
                }
                catch (Exception)
                {
                }
            }
        }

        #endregion

        protected BinaryReader ReadHeader(Stream s)
        {
            BinaryReader br = new BinaryReader(s, Encoding.UTF8);
            ReadHeader(br);
            return br;
        }

        protected void ReadHeader(BinaryReader br)
        {
            this.version = br.ReadByte();
            // Accepts versions 1 through the subclass's Version; for a reader with Version 2, a
            // stored 3 or 0 throws.
            if ((this.version > this.Version) || (this.version == 0)) throw new Exception(String.Format("{0}: Unsupported version", GetType().Name));

            if (br.ReadByte() != (byte)FileType) throw new Exception(String.Format("{0}: Invalid file type", GetType().Name));
        }

        #endregion

        #region Property Methods

        protected bool isDirty;
        public virtual bool IsDirty
        {
            get { return isDirty; }
        }
    
        #endregion

    }

}
