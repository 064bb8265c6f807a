using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using ServerManagerLibrary;
using XPlatformServer;
using XPlatformShared;

namespace ServerManagerService
{
    /// <summary>
    /// The totals of a directory size calculation so far.
    /// </summary>
    public class DirectorySizeResults
    {
        public ulong size;
        public ulong fileCount;
        public ulong directoryCount;
    }

    /// <summary>
    /// Adds up the size, files and sub folders of a folder of a host, walking the whole tree on a
    /// task of its own. It reports the totals about once a second while it walks, and once more
    /// when it is done (isComplete); folders it cannot read are skipped. Start begins a new
    /// calculation, cancelling one still running; SignalClose cancels.
    /// </summary>
    public class DirectorySizeCalculator
    {
        /// <summary>How often the totals are reported while the walk goes on.</summary>
        private static readonly TimeSpan PROGRESS_INTERVAL = TimeSpan.FromSeconds(1);

        public delegate void DirectorySizeEventHandler(object session, uint subscriptionId, FileSystemItemModel model, bool isComplete, DirectorySizeResults results);

        public event DirectorySizeEventHandler DirectorySizeEvent;

        private readonly object session;
        private readonly uint subscriptionId;
        private readonly HostModel hostModel;
        private readonly string path;
        private readonly ObjectImplementationBase owner;
        private CancellationTokenSource cts;

        public DirectorySizeCalculator(object session, uint subscriptionId, HostModel hostModel, string path, ObjectImplementationBase owner)
        {
            this.session = session;
            this.subscriptionId = subscriptionId;
            this.hostModel = hostModel;
            this.path = path;
            this.owner = owner;
        }

        public void Start()
        {
            SignalClose();
            var tokenSource = new CancellationTokenSource();
            cts = tokenSource;
            Task.Run(() => Calculate(tokenSource));
        }

        public void SignalClose()
        {
            cts?.Cancel();
        }

        private void Calculate(CancellationTokenSource tokenSource)
        {
            var results = new DirectorySizeResults();
            FileSystemItemModel model = null;
            try
            {
                using (var fsService = new FileSystemService(hostModel, tokenSource))
                {
                    model = fsService.GetFile(path);
                    var next = DateTime.Now + PROGRESS_INTERVAL;
                    var directories = new Stack<string>();
                    directories.Push(path);
                    while (directories.Count > 0)
                    {
                        tokenSource.Token.ThrowIfCancellationRequested();
                        var directory = directories.Pop();
                        try
                        {
                            foreach (var file in fsService.GetFileList(directory))
                            {
                                results.size += file.Size;
                                results.fileCount++;
                            }
                            foreach (var sub in fsService.GetDirectoryList(directory))
                            {
                                results.directoryCount++;
                                directories.Push(sub.FullName);
                            }
                        }
                        catch (Exception ex) when (!(ex is OperationCanceledException))
                        {
                            owner?.Logger?.Log(Level.Debug, ex.Message.AppendKvp(Resources.PATH, directory));
                        }
                        if (DateTime.Now >= next)
                        {
                            DirectorySizeEvent?.Invoke(session, subscriptionId, model, false, results);
                            next = DateTime.Now + PROGRESS_INTERVAL;
                        }
                    }
                }
                DirectorySizeEvent?.Invoke(session, subscriptionId, model, true, results);
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                owner?.Logger?.Log(Level.Error, ex.Message.AppendKvp(Resources.PATH, path));
                DirectorySizeEvent?.Invoke(session, subscriptionId, model, true, results);
            }
        }
    }
}
