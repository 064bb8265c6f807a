/*
 * Keeps one application-wide log file: each message raised through the base logger's event becomes
 * a timestamped line appended to the file and flushed immediately. The constructor makes sure the
 * folder exists and shrinks an oversized existing file before opening it for appending. Once a
 * file reaches the configured size, truncation keeps only its newest tail, cut at a line boundary.
 * Access to the shared writer is serialized by locking on the instance, and the writer is closed
 * and reopened around whole-file reads and rewrites.
 */
using System;
using System.IO;
using System.Linq;

namespace XPlatformShared
{
    public class FileLogger : Logger
    {
        public string fileName;
        /// <summary>
        /// Share of the maximum size kept after a truncation; the oldest bytes beyond it are
        /// dropped.
        /// </summary>
        private const double TRUNCATE_PERCENT = 0.7;
        private const int BYTES_PER_MEGABYTE = 1048576;
        private StreamWriter w = null;
        private int maxSizeInMBs;
        /// <summary>
        /// Only the first call creates the logger; later calls return the stored instance and
        /// ignore their arguments, so the first caller fixes the file name and size limit.
        /// </summary>
        public static Logger CreateInstance(string name, string fileName, int maxSizeInMBs = 10)
        {
            if (Logger.instance == null)
            {
                Logger.instance = new FileLogger(name, fileName, maxSizeInMBs);
            }
            return Logger.instance;
        }

        /// <summary>
        /// Locale 1033 is US English, so timestamps keep the same layout whatever the machine's
        /// regional settings are.
        /// </summary>
        readonly System.Globalization.CultureInfo usCulture = new System.Globalization.CultureInfo(1033);
        private FileLogger(string name, string fileName, int maxSizeInMBs)
        {
            this.fileName = fileName;
            this.maxSizeInMBs = maxSizeInMBs;

            FileInfo fi = new FileInfo(fileName);
            if (!fi.Directory.Exists)
            {
                fi.Directory.Create();
            }

            // An existing file is trimmed before the writer opens, because Truncate replaces the
            // file on disk.
            if (fi.Exists)
            {
                this.Truncate();
            }
            //
            // Create/Open file
            //
            try
            {
                // If the file cannot be opened, the writer stays null and the message handler
                // drops every line without raising an error.
                if (w == null)
                {
                    w = IO.XFile.Append(fileName, FileShare.ReadWrite);
                }
            }
            catch (Exception)
            {
            }
            // The handler is attached only after Truncate has run, so messages Truncate logs
            // during construction are not written by this handler.
            this.OnLogMessage += new OnLogMessageDelegate(FileLogger_OnLogMessage);
            this.Log(Level.Information, string.Format("{0} started", name));
            this.Log(Level.Information, string.Format("Running as {0}", Environment.UserName));
        }

        void FileLogger_OnLogMessage(Level level, string message)
        {
            DateTime d = DateTime.Now;
            // Produces lines such as "<Information> 03/07/2020 14:05:09 Service started", with a
            // 24-hour clock.
            string s = string.Format("<{0}> {1} {2}", level, d.ToString("MM/dd/yyyy HH:mm:ss", this.usCulture), message);
            lock (this)
            {
                if (w != null)
                {
                    w.WriteLine(s);
                    // Flushing after every line lets another process opened with shared access
                    // read the latest output at once.
                    w.Flush();
                }
            }
        }



        /// <summary>
        /// Returns the whole file as text, or null when reading fails. The writer is closed first
        /// so the read sees every flushed line, and it is reopened afterwards so logging can
        /// continue.
        /// </summary>
        public string GetContents()
        {
            string s = null;
            lock (this)
            {
                try
                {
                    if (w != null)
                    {
                        w.Close();
                        w = null;
                    }
                    s = File.ReadAllText(fileName);
                    try { w = IO.XFile.Append(fileName, FileShare.ReadWrite); }
                    catch (Exception) { }
                }
                catch (Exception) { }
            }
            return s;
        }

        protected override void Truncate()
        {
            this.Log(Level.Debug, "Attempting to truncate log file...");
            base.Truncate();
            lock (this)
            {
                int offset = 0;
                Exception ex = null;
                FileStream r = null;
                FileStream fs = null;
                try
                {
                    if (w != null)
                    {
                        w.Close();
                        w = null;
                    }
                    r = File.Open(this.fileName, FileMode.Open, FileAccess.Read, FileShare.Read);
                    // The byte limit is an int, so the configured size must stay under 2048 MB;
                    // larger values overflow the multiplication.
                    int maxFileSize = this.maxSizeInMBs * BYTES_PER_MEGABYTE;
                    if (r.Length >= maxFileSize)
                    {
                        // With the default 10 MB: the limit is 10,485,760 bytes, 7,340,032 bytes
                        // are kept, and an 11,000,000-byte file gives an offset of 3,659,968.
                        int toMove = (int)(maxFileSize * TRUNCATE_PERCENT);
                        offset = (int)(r.Length - toMove);
                        r.Close();
                        // Reopening with FileShare.None throws while any other process has the
                        // file open, which aborts truncation through the catch below.
                        r = File.Open(this.fileName, FileMode.Open, FileAccess.Read, FileShare.None);
                        byte[] ba = new byte[toMove];
                        r.Seek(offset, SeekOrigin.Begin);
                        int actuallyRead = r.Read(ba, 0, ba.Length);
                        r.Close();
                        r = null;
                        if (actuallyRead == toMove)
                        {
                            int crlf = 0;
                            // Moves the start of the kept bytes just past the first line feed, so
                            // the new file begins on a whole line. If there is no line feed, crlf
                            // ends at the buffer length and nothing is written.
                            for (; crlf < ba.Length; crlf++)
                            {
                                if (ba[crlf] == (byte)10)
                                {
                                    ++crlf;
                                    // The offset is only the figure shown in the warning below; it
                                    // grows by one here, not by the number of bytes skipped.
                                    offset++;
                                    break;
                                }
                            }
                            // The tail is written to a temporary file, then the log is deleted and
                            // replaced by it.
                            string s = System.IO.Path.GetTempFileName();
                            fs = File.Create(s, toMove);
                            fs.Write(ba, crlf, ba.Length - crlf);
                            fs.Close();
                            fs = null;
                            File.Delete(fileName);
                            File.Move(s, fileName);
                        }
                    }
                }
                catch (Exception e)
                {
                    // The failure is kept so it can be logged once the writer has been reopened.
                    ex = e;
                }
                finally
                {
                    if (r != null)
                    {
                        r.Close();
                    }
                    if (fs != null)
                    {
                        fs.Close();
                    }
                }
                try
                {
                    // Messages are logged only after the writer is reopened, so they land in the
                    // file. They report either why truncation failed or how much was removed.
                    if (w == null)
                    {
                        w = IO.XFile.Append(fileName, FileShare.ReadWrite);
                        if (ex != null)
                        {
                            //
                            // The file is open for writing by another process. This is fine.
                            //
                            this.Log(Level.Information, "Unable to truncate log file.\r\n" + ex.Message + "\r\nThis message is normal when the user interface is open.");
                        }
                        else if (offset > 0)
                        {
                            string size = Formatting.BinarySize.Format(Convert.ToUInt64(offset));
                            this.Log(Level.Warning, "Truncated log file. " + size + "(s) removed.");
                        }
                    }
                }
                catch (Exception) { }
            }
        }
    }
}
