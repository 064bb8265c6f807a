/*
 * Persists one object per binary file. Load reads the file, if it exists, through a UTF-8
 * BinaryReader passed down the virtual SerializeIn chain. Save runs the SerializeOut chain and
 * writes the result only when IsDirty reports a change. Every file starts with a version byte and
 * a file-type byte. Subclasses override both serialize methods, call the base first, then read or
 * write their own fields in the same order, sharing synchObject for locking and isDirty for change
 * tracking.
 */
using ServerManagerLibrary;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using XPlatformShared;
using VersionException = XPlatformShared.VersionException;
using XPlatformShared.IO;

namespace ServerManagerWindowsLibrary
{
    public abstract class BaseDat
    {
        public string FileName { get; private set; }
        protected bool isDirty = false;
        public bool IsNew { get; private set; }
        protected byte version;
        protected object synchObject = new object();

        protected abstract DatFileTypes FileType { get; }
        protected abstract byte Version { get; }

        /// <summary>
        /// The path is joined with a backslash under the shared or the per-user data folder.
        /// Loading happens here, so a subclass constructor body runs after the file has been read.
        /// </summary>
        protected BaseDat(string fileName, bool isCommon = true)
        {
            string path = isCommon ? CBPath.CommonApplicationDataPath : CBPath.UserApplicationDataPath;
            this.FileName = path + "\\" + fileName;
            Load();
        }

        /// <summary>
        /// With create set, any existing file is deleted and nothing is loaded, so the object
        /// starts empty; otherwise the file is read if present.
        /// </summary>
        protected BaseDat(string fileName, string path, bool create)
        {
            this.FileName = Path.Combine(path, fileName);
            if (create == true)
            {
                XFile.Delete(FileName);
            }
            else
            {
                Load();
            }
        }

        protected BaseDat(FileInfo fi)
        {
            this.FileName = fi.FullName;
            Load();
        }

        protected void Load()
        {
            // A missing file is not an error; it only marks the object as new, and the first Save
            // creates it.
            if (File.Exists(FileName) == true)
            {
                using (FileStream fs = XFile.Open(FileName, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    try
                    {
                        var br = new BinaryReader(fs, Encoding.UTF8);
                        SerializeIn(br);
                    }
                    catch (Exception e)
                    {
                        // Read failures are logged rather than thrown. The object keeps whatever
                        // SerializeIn had set before the error, and IsNew stays false.
                        fs.Close();
                        XPlatformShared.Logger.Instance.Log(XPlatformShared.Level.ERROR, Resources.DAT_READ_ERROR, new Dictionary<string, object> {
                                { Resources.FILE, FileName },
                                { Resources.TYPE, FileType },
                                { Resources.ERROR, e.Message }
                                });
                    }
                }
            }
            else
            {
                IsNew = true;
            }
        }

        public void Delete()
        {
            XFile.Delete(FileName);
        }

        protected virtual void SerializeIn(BinaryReader br)
        {
            version = br.ReadByte();
            // Rejects files written with a newer format number than this class's Version; equal or
            // older versions are kept in the version field.
            if (version < 0 || version > this.Version)
            {
                throw new VersionException(this, version);
            }

            // Consumes the file-type byte so that subclass readers start at their own fields.
            byte type = br.ReadByte();
        }

        protected virtual void SerializeOut(BinaryWriter bw)
        {
            bw.Write(Version);
            bw.Write((byte)FileType);
        }

        public virtual bool IsDirty
        {
            get
            {
                return isDirty;
            }
        }

        public virtual bool Save()
        {
            // The whole payload is built in memory first, so an exception from SerializeOut leaves
            // the existing file untouched; FileMode.Create then truncates and rewrites the file.
            if (this.IsDirty == true)
            {
                using (MemoryStream ms = new MemoryStream())
                {
                    using (BinaryWriter bw = new BinaryWriter(ms, Encoding.UTF8))
                    {
                        SerializeOut(bw);
                        ms.Seek(0, SeekOrigin.Begin);

                        using (FileStream fs = XFile.Open(FileName, FileMode.Create, FileAccess.Write, FileShare.None))
                        {
                            ms.WriteTo(fs);
                        }

                        // The flags are cleared only after the file write succeeds; if writing
                        // throws, the object stays dirty for a later Save.
                        this.isDirty = false;
                        this.IsNew = false;

                        return true;
                    }
                }
            }

            return false;
        }
    }
}
