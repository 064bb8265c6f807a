using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace XPlatformShared.IO
{
    public static partial class XFile
    {
        /// <summary>
        /// Opens the file for reading, leaving it open to its writer when shared; a file locked by
        /// another process is tried again every second until timeoutMilliseconds have passed, then
        /// the IOException is thrown. unicode reads UTF-16, otherwise UTF-8.
        /// </summary>
        public static async Task<StreamReader> OpenStreamReaderAsync(string fileName, bool shared, bool unicode, int timeoutMilliseconds, CancellationTokenSource cts)
        {
            var share = shared ? FileShare.ReadWrite | FileShare.Delete : FileShare.Read;
            var until = DateTime.Now.AddMilliseconds(timeoutMilliseconds);
            while (true)
            {
                try
                {
                    var fs = new FileStream(fileName, FileMode.Open, FileAccess.Read, share);
                    return new StreamReader(fs, unicode ? Encoding.Unicode : Encoding.UTF8, false);
                }
                catch (IOException) when (File.Exists(fileName) && DateTime.Now < until)
                {
                    await Task.Delay(1000, cts.Token);
                }
            }
        }
    }
}
