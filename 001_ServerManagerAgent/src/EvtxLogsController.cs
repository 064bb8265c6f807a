/*
 * Runs one backup pass over the model's event logs, one log at a time in list order, all against
 * the local machine. For each log it makes a temporary backup, compresses it, sends it, optionally
 * clears the log and deletes both temporary files. The controller also serves as the ISenderLogger
 * that RemoteEventLogManager reports through, so messages raised during backup and clear reach the
 * same logger with the controller and template as prefix. Dispose drops the held references, so
 * ExecuteAsync must run before Dispose.
 */
using ServerManagerLibrary;
using ServerManagerWindowsLibrary;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using XPlatformShared;
using XPlatformShared.IO;

namespace ServerManagerAgent
{
    /// <summary>
    /// Backs up event logs: each log of the model is exported to a temporary file, compressed and
    /// sent to the service (SendFileAsync, with the template id), then cleared when the model says
    /// so. A failure is logged and the next log is backed up.
    /// </summary>
    public class EvtxLogsController : IExecuteAsync, IDisposable, ISenderLogger
    {
        private Logger logger;
        private CancellationTokenSource cts;
        private ConnectionData cd;
        private TemplateModel templateModel;
        private EventLogBackupModel typeModel;
        private HelloResponseModel m;

        public EvtxLogsController(ConnectionData cd, HelloResponseModel m, TemplateModel templateModel, EventLogBackupModel typeModel, Logger logger, CancellationTokenSource cts)
        {
            this.cd = cd;
            this.m = m;
            this.templateModel = templateModel;
            this.typeModel = typeModel;
            this.logger = logger;
            this.cts = cts;
        }

        public void Dispose()
        {
            logger = null;
            cts = null;
            cd = null;
            templateModel = null;
            typeModel = null;
        }

        public async Task ExecuteAsync()
        {
            // The local host model names the backup file and tells RemoteEventLogManager which
            // machine to back up and clear.
            var hm = new HostModel(NetworkUtil.LocalHostName);
            foreach (var itemModel in typeModel.ItemModels)
            {
                // This check sits outside the try, so a cancellation ends the whole run instead of
                // being logged as one failed log.
                cts.Token.ThrowIfCancellationRequested();
                // Both names start null so the finally block can run even when a step fails before
                // a file has been made.
                string backUpFileName = null;
                string compressedFileName = null;
                try
                {
                    Log(itemModel, Level.Info, Resources.READING);
                    // The backup adds the log file's own extension (.evtx or .evt).
                    var baseName = Path.Combine(XFile.GetTempPath(), $"{hm.Name}_{XFile.ReplaceReservedCharacters(itemModel.Name)}_{DateTime.Now:yyyyMMddHHmmss}");
                    // For host SRV1 and log Application, the base name is SRV1_Application_
                    // followed by the 14-digit timestamp, in the temp folder.
                    backUpFileName = RemoteEventLogManager.BackUp(null, hm, itemModel, baseName, this);
                    compressedFileName = XFile.Compress(backUpFileName);
                    // The clear below runs only after the send returns, so a failed backup or send
                    // skips to the catch and leaves the log uncleared.
                    await cd.roap.SendFileAsync(cd.oid, new FileInfo(compressedFileName), templateModel.Id, null);

                    if (typeModel.Clear)
                    {
                        RemoteEventLogManager.Clear(null, hm, itemModel, null, this);
                    }
                    Log(itemModel, Level.Info, Resources.FILE.AppendKvp(Resources.NAME, Path.GetFileName(compressedFileName)));
                }
                catch (Exception e)
                {
                    // The error is logged with the item prefix, and the loop goes on to the next
                    // log.
                    Log(itemModel, Level.Error, e.Message);
                }
                finally
                {
                    // Both temporary files are deleted on every path, so each run leaves only what
                    // was sent.
                    XFile.Delete(backUpFileName);
                    XFile.Delete(compressedFileName);
                }
            }
        }

        private void Log(EventLogBaseItemModel itemModel, Level level, string message)
        {
            // Gives lines such as EvtxLogsController/template/item: message, using each model's
            // string form.
            logger.Log(level, $"{nameof(EvtxLogsController)}/{templateModel}/{itemModel}: {message}");
        }

        #region ISenderLogger implementation
        /// <summary>
        /// The sender is ignored; messages from RemoteEventLogManager use the template-level prefix
        /// without an item.
        /// </summary>
        public void Log(object sender, Level level, string message)
        {
            Log(level, message);
        }
        public void Log(object sender, Level level, string message, Dictionary<string, object> kvps)
        {
            Log(level, message, kvps);
        }
        public void Log(Level level, string message)
        {
            logger.Log(level, $"{nameof(EvtxLogsController)}/{templateModel}: {message}");
        }
        public void Log(Level level, string message, Dictionary<string, object> kvps)
        {
            // The key-value pairs go onto the same line, two spaces after the message.
            Log(level, $"{message}  {kvps.ToLine()}");
        }
        public void Log(Exception ex)
        {
            logger.Log(ex);
        }
        #endregion
    }
}
