/*
 * Holds the target path and logger shared by every file exporter, and opens the writer that
 * subclasses use for their output. Subclasses implement Export. GetStreamWriter creates a missing
 * directory, picks an encoding from the exporter type and the unicode flag, and applies the save
 * option before returning an open writer that the caller must dispose. GetOutputFiles reports the
 * files a finished export produced.
 */
using ServerManagerLibrary;
using System.Collections.Generic;
using System.IO;
using System.Text;
using XPlatformShared;
using XPlatformShared.IO;

namespace ServerManagerService
{
    public abstract class BaseExport
    {
        protected ISenderLogger logger;
        protected string fileName;

        abstract public void Export(SaveOptions saveOptions, bool isMetaDataEnabled, ActionData ad);

        protected BaseExport(string fileName, ISenderLogger observer)
        {
            logger = observer;
            this.fileName = fileName;
        }

        public string FileName { get { return fileName; } }
        /// <summary>
        /// Recomputed from fileName on every read. Html uses it as the folder where rendered tables
        /// place their referenced files.
        /// </summary>
        public DirectoryInfo DirectoryInfo { get { return new FileInfo(fileName).Directory; } }

        protected StreamWriter GetStreamWriter(SaveOptions saveOptions)
        {
            return GetStreamWriter(false, saveOptions);
        }

        public StreamWriter GetStreamWriter(bool unicode, SaveOptions saveOptions)
        {
            FileInfo fileInfo = new FileInfo(fileName);
            DirectoryInfo directory = fileInfo.Directory;
            if (!directory.Exists)
            {
                directory.Create();
            }
            // Csv writers get ASCII, or UTF-8 when unicode is requested. Every other exporter gets
            // UTF-8, or UTF-16 (Encoding.Unicode) when unicode is requested.
            Encoding encoding = Encoding.UTF8;
            if (this is Csv)
            {
                if (!unicode)
                {
                    encoding = Encoding.ASCII;
                }
            }
            else if (unicode)
            {
                encoding = Encoding.Unicode;
            }
            StreamWriter sw = null;
            // A SaveOptions value outside these three cases leaves sw null, and the caller
            // receives null.
            switch (saveOptions)
            {
                case SaveOptions.Create:
                    sw = new StreamWriter(fileName, false, encoding);
                    break;
                case SaveOptions.BackupAndCreate:
                    BackupPreviousFile();
                    sw = new StreamWriter(fileName, false, encoding);
                    break;
                case SaveOptions.Append:
                    sw = new StreamWriter(fileName, true, encoding);
                    break;
            }
            return sw;
        }

        protected void BackupPreviousFile()
        {
            XFile.BackupPreviousFile(fileName);
        }

        public virtual List<FileInfo> GetOutputFiles()
        {
            List<FileInfo> lst = new List<FileInfo>();
            lst.Add(new FileInfo(FileName));
            return lst;
        }
    }
}
