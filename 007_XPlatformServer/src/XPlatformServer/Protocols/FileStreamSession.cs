/*
 * Buffers one upload in a temporary file. Begin creates the file and records the caller's command
 * value, and Write appends data to it. The upload then ends with either Complete, which closes the
 * file and returns its FileInfo, or Cancel, which closes the file and deletes it. Write needs a
 * prior Begin, because fs is null until then.
 */
using System;
using System.IO;
using XPlatformShared;
using XPlatformShared.IO;

namespace XPlatformServer.Protocols
{
    public class FileStreamSession
    {
        private SessionBase session;

        private FileInfo   fi;
        private FileStream fs;

        public uint UserCommand;

        public FileStreamSession(SessionBase session)
        {
            this.session = session;
        }

        public FileStream Begin(uint userCommand)
        {
            UserCommand = userCommand;

            fi = new FileInfo(XFile.GetTempFileName());

            // The temporary folder is created when it is missing, so fi.Create does not fail on a
            // fresh machine.
            if (!fi.Directory.Exists)
            {
                fi.Directory.Create();
            }

            fs = fi.Create();

            return fs;
        }

        public void Write(byte[] array, int offset, int length)
        {
            fs.Write(array, offset, length);
        }

        /// <summary>
        /// Setting fs to null makes a second call do nothing, so Complete and Cancel can both run
        /// without closing the stream twice.
        /// </summary>
        private void Close()
        {
            if (fs != null)
            {
                fs.Close();
                fs = null;
            }
        }

        public FileInfo Complete()
        {
            Close();
            // The file stays on disk; removing it is left to whoever receives it, or to Delete.
            return fi;
        }

        public void Cancel()
        {
            Close();
            Delete();
        }

        public void Delete()
        {
            if (fi != null)
            {
                if (fi.Exists)
                {
                    try
                    {
                        fi.Delete();
                    }
                    catch(Exception ex)
                    {
                        session.Log(Level.ERROR, $"[FileStreamSession] Unable to delete partially uploaded file.  Filename: {fi.FullName}  Error: {ex.StackTrace}");
                    }
                    // The reference is dropped even when the delete failed, so a later Delete does
                    // not try again. It stays set when the file no longer exists.
                    fi = null;
                }
            }
        }
    }
}
