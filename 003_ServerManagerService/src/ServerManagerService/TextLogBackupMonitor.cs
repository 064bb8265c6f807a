/*
 * Copies text log files matched by a template item to a backup location, then optionally
 * post-processes, prunes and clears them. For each matched file, Execute builds a target path from
 * the host name and the source file. When Clear is set, it first runs the active text log
 * consolidation template for the same item name. It then copies the file line by line, compresses
 * it (with an optional password) or encrypts it, and optionally signs it, each step replacing the
 * previous intermediate file. Afterwards it prunes expired files in the target and source
 * directories and deletes the source when Clear is set. Timer ticks lock the shared state object
 * and call its Refresh.
 */
using ServerManagerLibrary;
using ServerManagerWindowsLibrary;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using XPlatformShared;
using XPlatformShared.Data;
using XPlatformShared.IO;
using Formatting = XPlatformShared.Formatting;

namespace ServerManagerService
{
	public class TextLogBackupMonitor : BaseFileFunctionMonitor<TextLogBackupItemModel, TextLogBackupResultModel, BaseFileResultModel>
	{
		/// <summary>
		/// State object cast once from the base State; OnTimerCallbackAsync locks it before
		/// refreshing it.
		/// </summary>
		private readonly TextLogBackupStateDat typeState;
		public TextLogBackupMonitor(HostModel hostModel, TemplateModel template, DateTime startDateTime, ISenderLogger observer) : base(hostModel, template, startDateTime, observer)
		{
			// The cast assumes the base class created a TextLogBackupStateDat for this monitor;
			// any other state type throws InvalidCastException here.
			typeState = (TextLogBackupStateDat)State;

		}
		protected override void Initialize(bool controlThread)
		{
			base.Initialize(controlThread);

			// typeModel is set only when the template is a log backup whose inner type model is a
			// text log backup.
			if (Template.TypeModel is LogBackupModel backupModel)
			{
				if (backupModel.TypeModel is TextLogBackupModel logBackupModel)
				{
					this.typeModel = logBackupModel;
				}
			}
		}
		public override ResultTypes ResultType => ResultTypes.TEXT_LOG_BACKUP;
		protected override SResultModel CreateResultModel(BaseFileResultModel resultItemModel)
		{
			return new SResultModel(resultItemModel);
		}
		/// <summary>
		/// Without an exception the result carries only the item name; with one, the exception is
		/// recorded on it as well.
		/// </summary>
		protected override BaseFileResultModel CreateItemResultModel(TextLogBackupItemModel itemModel, Exception ex = null)
		{
			if (ex == null)
			{
				return new BaseFileResultModel(itemModel.Name);
			}
			return new BaseFileResultModel(itemModel.Name, ex);
		}
		protected override BaseFileResultModel CreateItemResultModel(string mask, string fileName)
		{
			return new BaseFileResultModel(mask, fileName);
		}
		protected override BaseFileResultModel CreateItemResultModel(string mask, ResultState state, string message)
		{
			return new BaseFileResultModel(mask, state, message);
		}
		protected override TextLogBackupResultModel CreateResultModel()
		{
			return new TextLogBackupResultModel();
		}
		protected override TextLogBackupResultModel CreateResultModel(TextLogBackupResultModel model)
		{
			return new TextLogBackupResultModel(model);
		}
		/// <summary>
		/// Consolidation runs before the copy, and the source delete comes only after the copy and
		/// its post-processing. An exception from any earlier step therefore leaves the source file
		/// in place.
		/// </summary>
		protected override async Task Execute(TextLogItemModelImpls<TextLogBackupItemModel> impls, string fileName, BaseFileResultModel rm)
		{
			var itemModel = impls.ItemModel;
			if (Logger.Instance.LogDebug)
			{
				Log(Level.DEBUG, Resources.TEMPLATE_TEXT_LOG_BACKUP, new Dictionary<string, object>() { { Resources.MASK, itemModel.Name }, { Resources.FILE, fileName } });
			}
			var fileNameInfo = new FileInfo(fileName);
			var targetFileName = BackupLogFileNameReplacementTagEx.ReplaceTags(Host.Name, fileNameInfo, itemModel.DirectoryName);
			if (itemModel.Clear)
			{
				if (Logger.Instance.LogDebug)
				{
					Log(Level.DEBUG, Resources.TEMPLATE_TEXT_LOG_BACKUP_CONSOLIDATING, new Dictionary<string, object>() { { Resources.MASK, itemModel.Name }, { Resources.FILE, fileName } });
				}
				// Looks up an active consolidation template for this host and item name; if none
				// exists, consolidation is skipped without a log entry and the backup goes on.
				var consolidationTemplateModel = HostsObject.Instance.GetActiveTextLogTemplateModel<TextLogConsolidationItemModel>(Host, TemplateTypes.TEXTLOG_CONSOLIDATION, itemModel.Name, out var textLogConsolidationItemModel);
				if (consolidationTemplateModel != null)
				{
					Log(Level.DETAIL, Resources.LOG_BACKUP_MONITOR_DOWNLOAD, itemModel);
					try
					{
						await Consolidate(consolidationTemplateModel, textLogConsolidationItemModel);
					}
					catch (Exception ex)
					{
						// Rethrows as a download error carrying only the inner message, which ends
						// Execute for this file.
						throw ExceptionExtensions.Create(Resources.LOG_BACKUP_MONITOR_DOWNLOAD_ERROR, Resources.ERROR, ex.Message);
					}
				}
			}
			if (itemModel.Backup)
			{
				Log(Level.DEBUG, Resources.DOWNLOADING, new Dictionary<string, object>() { { Resources.MASK, itemModel.Name }, { Resources.FILE, fileName } });
				await DownloadFile(itemModel, fileName, targetFileName);
				if (itemModel.Compress)
				{
					// Compression takes precedence over standalone encryption: when Compress is
					// set, Encrypt only decides whether EncryptKey is passed as the zip password.
					var password = itemModel.Encrypt ? itemModel.EncryptKey : null;
					var compressFileName = ZipUtil.Compress(targetFileName, password);
					// Each post-processing step writes a new file and deletes its input, so only
					// the last produced file remains and targetFileName names it.
					XFile.Delete(targetFileName);
					targetFileName = compressFileName;
				}
				else if (itemModel.Encrypt && !string.IsNullOrEmpty(itemModel.EncryptKey))
				{
					// Encryption without compression is skipped when the key is empty, which
					// leaves the plain copy.
					var encryptFileName = CryptographyHelper.Encrypt(targetFileName, itemModel.EncryptKey);
					XFile.Delete(targetFileName);
					targetFileName = encryptFileName;
				}
				if (itemModel.Sign && !string.IsNullOrEmpty(itemModel.SignCertificate))
				{
					try
					{
						// Signs whatever the previous step produced (plain, zipped or encrypted);
						// if Sign throws, the delete below is not reached and the unsigned file
						// stays.
						var signFileName = SignFileUtil.Sign(itemModel.SignCertificate, itemModel.SignCertificatePassword, targetFileName);
						XFile.Delete(targetFileName);
						targetFileName = signFileName;
					}
					catch (Exception ex)
					{
						throw ExceptionExtensions.Create(Resources.LOG_BACKUP_MONITOR_SIQN_ERROR, Resources.ERROR, ex.Message);
					}
				}
				// The message names the final file path, and that message is logged at the end of
				// Execute.
				rm.Message = Resources.LOG_BACKUP_MONITOR_SUCCESS.AppendKvp(Resources.FILE, targetFileName);
			}
			// Target pruning uses the directory of the computed target path, so it also runs when
			// Backup is off.
			if (targetFileName != null && itemModel.TargetDeleteFiles)
			{
				var di = new FileInfo(targetFileName);
				DeleteFiles(di.Directory, itemModel, itemModel.TargetMaxDays);
			}
			if (itemModel.Clear)
			{
				await DeleteFile(itemModel, fileName);
			}
			if (itemModel.SourceDeleteFiles)
			{
				DeleteFiles(fileNameInfo.Directory, itemModel, itemModel.SourceMaxDays);
			}
			// When Backup is off, rm.Message is not set in this method and keeps whatever value it
			// already had.
			Log(Level.DETAIL, rm.Message, itemModel);
		}
		/// <summary>
		/// Copies the source text through fsService line by line into dest, creating the target
		/// directory first. Progress is logged every 1000 lines; for example, a 2500-line file logs
		/// at 1000 and 2000, then the completion entry. On any failure the streams are closed and
		/// the partial destination is deleted before the exception is rethrown.
		/// </summary>
		private async Task DownloadFile(TextLogBackupItemModel itemModel, string src, string dest)
		{
			Log(Level.DEBUG, Resources.DOWNLOADING, src);

			FileStream fs = null;
			StreamWriter sw = null;
			StreamReader sr = null;
			try
			{
				var fi = new FileInfo(dest);
				if (!fi.Directory.Exists)
				{
					fi.Directory.Create();
				}
				// FileMode.Create overwrites an existing file of the same name, and FileShare.None
				// blocks other access during the copy.
				fs = XFile.Open(dest, FileMode.Create, FileAccess.Write, FileShare.None);
				sw = new StreamWriter(fs);
				sr = await fsService.OpenAsync(src, false);

				int i = 0;
				int lines = 0;
				while (!sr.EndOfStream)
				{
					var line = sr.ReadLine();
					sw.WriteLine(line);
					i++;
					lines++;
					if (i == 1000)
					{
						Log(Level.DETAIL, Resources.DOWNLOADING, new Dictionary<string, object>() { { Resources.FILE, src }, { Resources.LINES, lines } });
						i = 0;
					}
				}
				// The reported size is the reader's base stream position after reading to the end.
				Log(Level.DETAIL, Resources.DOWNLOAD_COMPLETE, new Dictionary<string, object>() { { Resources.FILE, src }, { Resources.SIZE, Formatting.BinarySize.Format((ulong)sr.BaseStream.Position) }, { Resources.LINES, lines }, { Resources.DESTINATION, dest } });
			}
			catch (Exception)
			{
				if (sr != null)
				{
					sr.Close();
				}
				if (sw != null)
				{
					sw.Close();
				}
				if (fs != null)
				{
					fs.Close();
				}
				XFile.Delete(dest);
				throw;
			}
			finally
			{
				if (sr != null)
				{
					sr.Close();
				}
				if (sw != null)
				{
					sw.Close();
				}
				if (fs != null)
				{
					fs.Close();
				}
			}
		}
		/// <summary>
		/// Deletes the source through fsService, then records a history entry for the deletion.
		/// </summary>
		private async Task DeleteFile(TextLogBackupItemModel itemModel, string src)
		{
			Log(Level.DEBUG, "Deleting remote file ...", src);

			await fsService.DeleteAsync(src);
			var rm = new BaseFileResultModel(itemModel.Name, src) { Message = Resources.TEXTL_LOG_MONITOR_DELETED_REMOTE_FILE };
			LogToHistory(new SResultModel(rm));
		}
		/// <summary>
		/// Runs a consolidation monitor for the item, registered with the manager as a dependent
		/// monitor, and awaits it. Returns false when its last result is COMPLETE and true
		/// otherwise.
		/// </summary>
		private async Task<bool> Consolidate(TemplateModel consolidationTemplateModel, TextLogConsolidationItemModel itemModel)
		{
			var monitor = new TextLogConsolidationMonitor(Host, consolidationTemplateModel, DateTime.Now, logger);
			ManagerObject.Instance.AddDependentMonitor(monitor);
			await monitor.ExecuteAsync(itemModel);

			if (monitor.GetLastResultModel().State == ResultState.COMPLETE)
			{
				return false;
			}
			return true;
		}

		/// <summary>
		/// Deletes every file directly in the directory whose last write time is older than the
		/// cutoff derived from maxDays, whatever the item's mask. Only deletions that XFile.Delete
		/// reports as successful are written to history.
		/// </summary>
		private void DeleteFiles(DirectoryInfo di, TextLogBackupItemModel itemModel, ushort maxDays)
		{
			var delete = maxDays.GetMinimumTicks();
			foreach (var fileInfo in di.GetFiles())
			{
				//Delete logs past max days
				if (fileInfo.LastWriteTime < delete)
				{
					if (XFile.Delete(fileInfo.FullName))
					{
						var rm = new BaseFileResultModel(itemModel.Name, fileInfo.FullName) { Message = Resources.TEXTL_LOG_MONITOR_DELETED_EXPIRED_FILE };
						LogToHistory(new SResultModel(rm));
					}
				}
			}
		}
		public void OnTimerCallback(DateTime dt)
		{
			// Not awaited, so the timer caller is not blocked; errors from Refresh are logged
			// inside OnTimerCallbackAsync.
			OnTimerCallbackAsync(dt).FireAndForget();
		}
		private async Task OnTimerCallbackAsync(DateTime dt)
		{
			// Waits up to 15000 ms for the state lock; if it is not acquired, this tick is
			// skipped, and UnLock runs only after a successful lock.
			if (!await typeState.LockAsync(15000))
			{
				if (Logger.Instance.LogDebug)
				{
					Log(Level.DEBUG, Resources.TEMPLATE_LESS_THAN_ERROR_LOCKED);
				}
				return;
			}
			try
			{
				typeState.Refresh(this);
			}
			catch (Exception ex)
			{
				Log(Level.ERROR, ex.Message);
			}
			finally
			{
				typeState.UnLock();
			}
		}
	}
}
