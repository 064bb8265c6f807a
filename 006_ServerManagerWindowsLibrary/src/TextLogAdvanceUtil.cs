using ServerManagerLibrary;
using System.IO;
using System.Text;
using XPlatformShared;

namespace ServerManagerWindowsLibrary
{
    public static class TextLogAdvanceUtil
    {
        /// <summary>
        /// Finds the last place the entry text stands in the file and returns a reader of the file
        /// that starts right after it (at the start when the text is not found); the reader passed
        /// in is closed. Positions are counted in bytes of the file's encoding.
        /// </summary>
        public static StreamReader AdvanceToLastPosition(EntryPatternModel entryPatternModel, string fileName, StreamReader sr, string lastMessage, IBaseLogger logger)
        {
            sr.BaseStream.Seek(0, SeekOrigin.Begin);
            sr.DiscardBufferedData();
            var encoding = entryPatternModel.Unicode ? Encoding.Unicode : Encoding.UTF8;
            var text = sr.ReadToEnd();
            sr.Close();

            long position = 0;
            var i = string.IsNullOrEmpty(lastMessage) ? -1 : text.LastIndexOf(lastMessage);
            if (i > -1)
            {
                position = encoding.GetByteCount(text.Substring(0, i + lastMessage.Length));
            }
            logger?.Log(Level.Debug, $"{fileName}: {Resources.FROM} {position}");

            var fs = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            fs.Seek(position, SeekOrigin.Begin);
            return new StreamReader(fs, encoding, false);
        }
    }
}
