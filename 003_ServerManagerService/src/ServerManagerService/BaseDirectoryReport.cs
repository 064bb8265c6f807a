/*
 * Runs a directory-scanning report against each host returned for the report model. For each host
 * it opens a file system service and expands each item's directory pattern into matching
 * directories. In every directory it lists the files, recursing into subdirectories when the item
 * asks for it, and filters them by the include and exclude masks. Each remaining file goes to the
 * derived class's Process, and the derived FinalizeProcess is then called once for that directory.
 * Per-item state (ItemModel and the two regexes) is kept in fields, so it must be set before a
 * directory is walked. There is one result per host, and a failure on one host is recorded without
 * stopping the others.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Renci.SshNet.Common;
using ServerManagerLibrary;
using ServerManagerWindowsLibrary;
using XPlatformShared;
using XPlatformShared.Data;
using XPlatformWindowsShared.IO;

namespace ServerManagerService {
	/// <summary>
	/// M is the report's type model holding the directory items, and IM is the item type. Derived
	/// classes supply per-file processing and per-directory finalisation, and must assign ad before
	/// a run, because FinalizeProcess and CreateCompleteActionData both read it.
	/// </summary>
	public abstract class BaseDirectoryReport<M, IM> : BaseReport where M : BaseDirectorySystemReportModel<IM> where IM : DirectoryItemModel {
		public M ReportModel { get; private set; }
		protected Regex RegExMasks;
		protected Regex RegExExclusionMasks;
		protected FileSystemService fsService;
		protected IM ItemModel;
		protected SResultModel SResultModel;
		protected BaseCollectionResultModel ResultModel;
		protected TableReportActionData ad;
		
		public BaseDirectoryReport(ReportModel reportModel, DateTime startDateTime, ISenderLogger logger) : base(reportModel, startDateTime, logger) {
			// The cast throws InvalidCastException if the report's type model is not an M.
			ReportModel = (M)Model.TypeModel;
		}

		public override async Task<SResultModel> ExecuteWithResult(object sender) {
			SResultModel = new SResultModel(ResultTypes.OK);
			// A collection of one result per host, starting from the plain OK result.
			ResultModel = new BaseCollectionResultModel(SResultModel.ResultModel);
			SResultModel.ResultModel = ResultModel;

			// A host's exception, including a cancellation raised inside its work, is stored on
			// that host's result. The check at the top of the next iteration is what ends the
			// whole run after a cancellation.
			foreach (HostModel hostModel in HostsObject.Instance.GetAssignedHostTree(Model)) {
				cts.Token.ThrowIfCancellationRequested();

				BaseKeyResultModel resultModel = new BaseKeyResultModel(hostModel.Name);

				try {
					fsService = new FileSystemService(hostModel, cts);
					try {
						foreach (IM itemModel in ReportModel.ItemModels) {
							cts.Token.ThrowIfCancellationRequested();
							ItemModel = itemModel;

							// A null or empty match list is treated like a missing directory.
							// Depending on IgnoreFileSystemNotFoundErrors, it is either logged or
							// fails the current host.
							List<string> directories = fsService.GetMatchingDirectories(itemModel.Name, itemModel.MonitorSubDirectories, false);
							if (directories == null || directories.Count == 0) {
								ProcessDirectoryNotFound(hostModel, itemModel, new DirectoryNotFoundException());

								continue;
							}
							// The masks are built per item before any of its directories are
							// walked, because IsTargetFile reads these fields during the walk.
							RegExMasks = XPath.CreateRegEx(itemModel.IncludeFiles.Items);
							RegExExclusionMasks = XPath.CreateRegEx(itemModel.ExcludeFiles.Items);

							foreach (string directory in directories) {
								ThrowIfCancellationRequested();

								if (itemModel.MonitorSubDirectories || itemModel.Recurse) {
									DirectoryInfo di = new DirectoryInfo(directory);
									// Exclusion is checked against the last path segment only. For
									// example, "/data/tmp" is skipped when "tmp" is in
									// ExcludeSubDirectories.
									if (itemModel.ExcludeSubDirectories.Contains(di.Name)) {
										continue;
									}
								}

								// The not-found exceptions are passed to ProcessDirectoryNotFound,
								// which either logs them and continues or rethrows them, so they
								// end this host's work.
								try {
									await Process(hostModel, directory);
								}
								catch (DirectoryNotFoundException ex) {
									ProcessDirectoryNotFound(hostModel, directory, ex);
								}
								catch (FileNotFoundException ex) {
									ProcessDirectoryNotFound(hostModel, directory, ex);
								}
								catch (SftpPathNotFoundException ex) {
									ProcessDirectoryNotFound(hostModel, directory, ex);
								}
							}
						}
					}
					finally {
						fsService.Dispose();
					}

					// The host is marked OK only when every item finished without an exception
					// escaping.
					resultModel.Message = Resources.OK;
				}
				catch (Exception ex) {
					resultModel.Exception = ex;
				}

				ResultModel.Set(resultModel);
			  } // for

			// The per-item fields are cleared so that no state from the last item outlives the
			// run.
			ItemModel = null;
			RegExMasks = null;
			RegExExclusionMasks = null;

			// This runs once after all hosts, so the no-content flag reflects the combined action
			// data.
			FinalizeProcess();

			ResultModel.SetState();

			return SResultModel;
		}

		private void ProcessDirectoryNotFound(HostModel hostModel, IM itemModel, Exception ex) {
			bool usePreviousDay = false;
			if (itemModel is IUsePreviousDayModel p) {
				usePreviousDay = p.UsePreviousDay;
			}
			// The item name is turned into a concrete UNC path for the host, so the log names the
			// directory the host would see.
			var directory = CBPath.EscapePath(itemModel.Name, usePreviousDay);
			directory = hostModel.GetUncPathFromGenericPath(directory);
			ProcessDirectoryNotFound(hostModel, directory, ex);
		}

		private void ProcessDirectoryNotFound(HostModel hostModel, string directory, Exception ex) {
			// When not-found errors are ignored, the path is logged at INFO and processing
			// continues with the next directory or item.
			if (ReportModel.IgnoreFileSystemNotFoundErrors) {
				Log(Level.INFO, Resources.ERROR_DIRECTORY_NOT_FOUND.AppendKvps(
					new Dictionary<string, object> {
						{ Resources.HOST, hostModel },
						{ Resources.PATH, directory }
					}
				));

			  return;
			}
		   
			throw ex;
		}

		protected bool IsTargetFile(string fileName) {
			// A file passes when the include list is null or empty or matches, and also the
			// exclude list is null or empty or does not match. An empty include list therefore
			// means all files are included.
			if (ItemModel.IncludeFiles == null || ItemModel.IncludeFiles.Count == 0 || RegExMasks.IsMatch(fileName)) {
				if (ItemModel.ExcludeFiles == null || ItemModel.ExcludeFiles.Count == 0 || !RegExExclusionMasks.IsMatch(fileName)) {
					return true;
				}
			}

			return false;
		   }

		/// <summary>
		/// Each top-level directory gets exactly one FinalizeProcess call, made after its whole
		/// recursive walk, even when Recurse has added many subdirectories.
		/// </summary>
		private async Task Process(HostModel hostModel, string directory) {
			await ProcessFiles(hostModel, directory);

			FinalizeProcess(hostModel, directory);
		}

		protected abstract Task Process(HostModel hostModel, FileSystemItemModel fi, string directory);
		protected abstract void FinalizeProcess(HostModel hostModel, string directory);

		/// <summary>
		/// The walk is depth first: all subdirectories are processed before the files of the
		/// current directory. An error in a subdirectory is logged and does not stop its siblings
		/// or its parent.
		/// </summary>
		protected virtual async Task ProcessFiles(HostModel hostModel, string directory) {
			if (Sender != null) {
				Log(Level.INFO, Resources.STATUS_PROCESSING_FILE, Resources.DIRECTORY, directory);
			}

			if (ItemModel.Recurse) {
				foreach (FileSystemItemModel fi in fsService.GetDirectoryList(directory)) {
					if (fi.Name == "." || fi.Name == "..")
						continue;

					ThrowIfCancellationRequested();

					// This avoids a doubled separator. "/var/log/" plus "app" gives
					// "/var/log/app", and "/var/log" gives the same result by inserting the
					// separator.
					string nextDirectory = directory.EndsWith(hostModel.Separator) ? directory + fi.Name : directory + hostModel.Separator + fi.Name;
					if (ItemModel.ExcludeSubDirectories.Contains(fi.Name)) {
						Log(Level.INFO, Resources.TEMPLATE_DIRECTORY_MONITOR_EXCLUDING_SUB_DIRECTORY.AppendKvp(Resources.DIRECTORY, nextDirectory));

						continue;
					}

					try {
						await ProcessFiles(hostModel, nextDirectory);
					}
					catch (Exception ex) {
						Log(Level.ERROR, ex.Message.AppendKvps(new Dictionary<string, object> {
							{ Resources.DIRECTORY, nextDirectory },
							{ Resources.TYPE, ex.GetType().Name }
						}));
					}
				} // foreach subfolder
			} // if recurse

			foreach (FileSystemItemModel fi in fsService.GetFileList(directory)) {
				ThrowIfCancellationRequested();

				if (!IsTargetFile(fi.Name)) {
					continue;
				}

				try {
					// Only DirectoryNotFoundException is absorbed per file. Any other exception
					// leaves ProcessFiles.
					await Process(hostModel, fi, directory);
				} catch (DirectoryNotFoundException ex) {
					Log(Level.ERROR, ex.Message);
				}
			} // foreach file

		} // ProcessFiles

		/// <summary>
		/// The table is named after the directory and takes its columns from the report's column
		/// model.
		/// </summary>
		protected DataTableEx CreateDataTable(string directory) {
			DataTableEx dt = new DataTableEx(directory);
			ReportModel.ColumnsModel.CopyDataTableDefinition(dt);

			return dt;
		}

		private void FinalizeProcess() {
			// The result is flagged as no content only when the report drops empty reports and
			// nothing was added to ad.
			if (Model.DropEmptyReports && ad.IsEmpty) {
				SResultModel.IsNoContent = true;
			}
		}

		public override ActionData CreateCompleteActionData(SResultModel result) {
			return ad;
		}
	}
}
