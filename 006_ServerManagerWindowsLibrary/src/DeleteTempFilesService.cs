/*
 * Deletes temporary files last written before a cutoff of MaxDays from each temp path reported by
 * TemporaryFilesService, running under Impersonation for the host. It counts deleted files and
 * bytes separately for user and system directories. Recurse walks subdirectories before files and
 * then removes any emptied subdirectory. The shared currentDepth field keeps each starting
 * directory itself from being removed. Failures on single files or directories are logged only
 * when debug logging is on, and are then skipped.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using ServerManagerLibrary;
using XPlatformShared;

namespace ServerManagerWindowsLibrary
{
	public class DeleteTempFilesService : BaseMonitorService<DeleteTempFilesModel>
	{
		#region Fields

		/// <summary>
		/// Computed once at construction, so MaxDays 7 removes files last written more than seven
		/// days before the instance was created, however long it lives.
		/// </summary>
		private DateTime maximumLastAccessTime;
		private int currentDepth;

		#endregion
		#region Constructor
		public DeleteTempFilesService(object sender, HostModel h, DeleteTempFilesModel m, ISenderLogger l)
			: base(sender, h, m, l)
		{
			maximumLastAccessTime = DateTime.Now.AddDays(-typeModel.MaxDays);
		}
		#endregion

		#region Methods
		public override async Task<SResultModel> ExecuteAsync()
		{
			SResultModel srm = new SResultModel(typeModel.ResultType);
			DeleteTempFilesResultModel rm = (DeleteTempFilesResultModel)srm.ResultModel;

			Log(Level.Info, Resources.EXECUTING, new Dictionary<string, object>() { { Resources.DAYS, typeModel.MaxDays } });

			using (new Impersonation(Host, Logger))
			{
				var tws = new TemporaryFilesService(Host);
				var tfsis = tws.GetTempAccessPaths(ManagementScope);
				// Only zeroes the counters for the enabled categories. The directories to scan
				// come from GetTempAccessPaths.
				if (typeModel.DeleteSystemFiles)
				{
					rm.NumberOfSystemFilesDeleted = 0;
					rm.SizeOfSystemFilesDeleted = 0;
				}
				if (typeModel.DeleteUserFiles)
				{
					rm.NumberOfUserFilesDeleted = 0;
					rm.SizeOfUserFilesDeleted = 0;
				}
				foreach (var d in tfsis)
				{
					if (XPlatformShared.Logger.Instance.LogDebug)
					{
						Log(Level.Info, Resources.SCANNING.AppendKvp(Resources.DIRECTORY, d));
					}
					var di = new DirectoryInfo(d.Name);
					// Each root starts at depth 0, so the root itself is never deleted.
					currentDepth = 0;
					Recurse(di, d.TempType, rm);
					currentDepth = 0;
				}
			}

			rm.State = ResultState.Success;
			await Task.CompletedTask;
			return srm;
		}

		/// <summary>
		/// Children are handled first, so a subdirectory emptied by its own recursion can be
		/// deleted on the way back up. A missing or inaccessible directory skips the rest of that
		/// directory.
		/// </summary>
		private void Recurse(System.IO.DirectoryInfo di, TempDirectoryTypes tempType, DeleteTempFilesResultModel rm)
		{
			try
			{
				foreach (var subDir in di.GetDirectories())
				{
					currentDepth++;
					try
					{
						Recurse(subDir, tempType, rm);
					}
					finally
					{
						// The finally block keeps the depth balanced even if the recursion throws.
						currentDepth--;
					}
				}
				foreach (var file in di.GetFiles())
				{
					try
					{
						if (file.LastWriteTime < maximumLastAccessTime)
						{
							// The length is read before deleting, because it cannot be read once
							// the file is gone.
							var length = file.GetLength();
							file.Delete();
							// Any temp type other than User is counted as system.
							if (tempType == TempDirectoryTypes.User)
							{
								rm.NumberOfUserFilesDeleted += 1;
								rm.SizeOfUserFilesDeleted += length;
							}
							else
							{
								rm.NumberOfSystemFilesDeleted += 1;
								rm.SizeOfSystemFilesDeleted += length;
							}
						}
					}
					catch (Exception ex)
					{
						if (XPlatformShared.Logger.Instance.LogDebug)
						{
							Log(Level.Info, Resources.DELETE_ERROR.AppendKvps(new Dictionary<string, object>() { { Resources.FILE, file.FullName }, { Resources.ERROR, ex.Message } }));
						}
					}
				}

				/// Remove empty subfolders if we can. We shouldn't attempt to remove the 
				/// root folder, since it may be in use by the running application, and we
				/// can't know for sure that a empty source folder should have it's 
				/// subfolders cleaned up either.
				if (currentDepth > 0 && IsDirectoryEmpty(di.FullName))
				{
					try
					{
						Directory.Delete(di.FullName);
					}
					catch (Exception ex)
					{
						if (XPlatformShared.Logger.Instance.LogDebug)
						{
							Log(Level.Info, Resources.DELETE_ERROR.AppendKvps(new Dictionary<string, object>() { { Resources.DIRECTORY, di.FullName }, { Resources.ERROR, ex.Message } }));
						}
					}
				}
			}
			catch (DirectoryNotFoundException)
			{
			}
			catch (UnauthorizedAccessException)
			{
			}
		}

		/// <summary>
		/// Reads at most one entry rather than listing the whole directory.
		/// </summary>
		public bool IsDirectoryEmpty(string path)
		{
			IEnumerable<string> items = Directory.EnumerateFileSystemEntries(path);
			using (IEnumerator<string> en = items.GetEnumerator())
			{
				return !en.MoveNext();
			}
		}
		#endregion
	}
}
