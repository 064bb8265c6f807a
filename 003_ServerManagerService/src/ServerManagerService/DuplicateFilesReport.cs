/*
 * Finds duplicate files. Each target file becomes a MasterFileInfo key whose equality and hash
 * depend on the report's match flags: name, size, modified time and contents hash. The first file
 * seen for a key becomes the master, and later equal files are collected under it as
 * DuplicateFileInfo entries. After each top-level directory walk, every group with at least one
 * duplicate is written to a table with its master row first, and the dictionary is then cleared.
 * Matching therefore only happens among the files of one directory walk, including its recursed
 * subdirectories.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using ServerManagerLibrary;
using XPlatformShared;
using XPlatformShared.Data;

namespace ServerManagerService {
	/// <summary>
	/// Holds one duplicate file found after its master. The hash field is the master key's hash
	/// code, so the master and its duplicates share the same HASH value in the table.
	/// </summary>
	public class DuplicateFileInfo {
		private int hash;
		public HostModel HostModel;
		public FileSystemItemModel FileInfo;
		public string Directory;
		public Byte[] ContentsHash;

		public DuplicateFileInfo(int hash, HostModel hostModel, FileSystemItemModel fi, string directory, Byte[] contentsHash) {
			this.hash = hash;
			HostModel = hostModel;
			FileInfo = fi;
			Directory = directory;
			ContentsHash = contentsHash;
		}

		/// <summary>
		/// Returns the values in a fixed order, independent of any table's columns.
		/// </summary>
		public object[] ToRow() {
			return new object[]{
				HostModel.ToString(),
				FileInfo.Name,
				Directory,
				FileInfo.Size,
				FileInfo.CreatedTime,
				FileInfo.ModifiedTime,
				FileInfo.LastAccessTime,
				ContentsHash?.ToHexString(false),
				hash
			};
		}

		/// <summary>
		/// Builds a row in the table's own column order by matching column keys.
		/// </summary>
		public object[] ToRow(DataTableEx dt) {
			List<object> row = new List<object>();

			foreach (DataColumnEx dtc in dt.Columns) {
				if (dtc.Key == "HOST") {
					row.Add(HostModel.ToString());
				}
				else if (dtc.Key == "FILENAME") {
					row.Add(FileInfo.Name);
				}
				else if (dtc.Key == "DIRECTORY") {
					row.Add(Directory);
				}
				else if (dtc.Key == "SIZE") {
					row.Add(FileInfo.Size);
				}
				else if (dtc.Key == "CREATED") {
					row.Add(FileInfo.CreatedTime);
				}
				else if (dtc.Key == "MODIFIED") {
					row.Add(FileInfo.ModifiedTime);
				}
				else if (dtc.Key == "ACCESSED") {
						row.Add(FileInfo.LastAccessTime);
				}
				else if (dtc.Key == "CONTENTS_HASH") {
					row.Add(ContentsHash?.ToHexString(false));
				}
				else if (dtc.Key == "HASH") {
					row.Add(hash);
				}
				else {
					// An unknown column key gets null, so the row length always equals the column
					// count.
					row.Add(null);
				}
			}

			return row.ToArray();
		}
	}

	public class MasterFileInfo {
		private DuplicateFilesReportModel model;
		public HostModel HostModel;
		public FileSystemItemModel FileInfo;
		public string Directory;
		public Byte[] ContentsHash;

		public MasterFileInfo(DuplicateFilesReportModel model, HostModel hostModel, FileSystemItemModel fi, string directory, Byte[] contentsHash) {
			this.model = model;
			HostModel = hostModel;
			FileInfo = fi;
			Directory = directory;
			ContentsHash = contentsHash;
		}

		public object[] ToRow(DataTableEx dt) {
			List<object> row = new List<object>();

			foreach (DataColumnEx dtc in dt.Columns) {
				if (dtc.Key == "HOST") {
					row.Add(HostModel.ToString());
				}
				else if (dtc.Key == "FILENAME") {
					row.Add(FileInfo.Name);
				}
				else if (dtc.Key == "DIRECTORY") {
					row.Add(Directory);
				}
				else if (dtc.Key == "SIZE") {
					row.Add(FileInfo.Size);
				}
				else if (dtc.Key == "CREATED") {
					row.Add(FileInfo.CreatedTime);
				}
				else if (dtc.Key == "MODIFIED") {
					row.Add(FileInfo.ModifiedTime);
				}
				else if (dtc.Key == "ACCESSED") {
					row.Add(FileInfo.LastAccessTime);
				}
				else if (dtc.Key == "CONTENTS_HASH") {
					row.Add(ContentsHash?.ToHexString(false));
				}
				else if (dtc.Key == "HASH") {
					// This value equals the hash that each DuplicateFileInfo stored for this key,
					// which ties a group's rows together.
					row.Add(GetHashCode());
				}
				else {
					row.Add(null);
				}
			}

			return row.ToArray();
		}

		public override bool Equals(object obj) {
			MasterFileInfo other = obj as MasterFileInfo;
			if (other == null) {
				return false;
			}

			// Names are compared case-insensitively, so "A.TXT" and "a.txt" match.
			if (model.MatchName && string.Compare(FileInfo.Name, other.FileInfo.Name, true) != 0) {
				return false;
			}

			if (model.MatchSize && FileInfo.Size != other.FileInfo.Size) {
				return false;
			}

			if (model.MatchModifiedDate && FileInfo.ModifiedTime != other.FileInfo.ModifiedTime) {
				return false;
			}

			// The contents comparison is skipped when this side has no hash.
			if (model.MatchContentsHash && ContentsHash != null && !ContentsHash.IsEquivalent(other.ContentsHash)) {
				return false;
			}

			return true;
		}

		public override int GetHashCode() {
			int hash = HostModel.Id.GetHashCode();

			if (model.MatchName) {
				// The name is lowercased so that names equal under the case-insensitive Equals
				// also hash alike. Each enabled field is XORed into the host Id's hash.
				hash ^= FileInfo.Name.ToLower().GetHashCode();
			}
			if (model.MatchSize) {
				hash ^= FileInfo.Size.GetHashCode();
			}
			if (model.MatchModifiedDate) {
				hash ^= FileInfo.ModifiedTime.GetHashCode();
			}
			if (model.MatchContentsHash && ContentsHash != null) {
				hash ^= ContentsHash.ToHexString(false).GetHashCode();
			}

			return hash;
		}
	}

	public class DuplicateFilesReport : BaseDirectoryReport<DuplicateFilesReportModel, DirectoryItemModel> {
		/// <summary>
		/// Maps each master to its later duplicates. The value stays null until a second equal file
		/// appears.
		/// </summary>
		private Dictionary<MasterFileInfo, List<DuplicateFileInfo>> items = new Dictionary<MasterFileInfo, List<DuplicateFileInfo>>();

		public DuplicateFilesReport(
			ReportModel reportModel,
			DateTime startDateTime,
			ISenderLogger logger) : base(reportModel, startDateTime, logger) {
			// Assigning ad here satisfies the base class's need for action data before the run
			// finishes.
			ad = new TableReportActionData(reportModel);
		}

		protected override async Task Process(HostModel hostModel, FileSystemItemModel fi, string directory) {
			Byte[] hash = null;
			if (ReportModel.MatchContentsHash) {
			  // Contents hashes are computed only when matching on them. Otherwise hash stays null
			  // and is ignored by equality.
			  hash = await fsService.ComputeFileHash(directory + hostModel.Separator + fi.Name);
			}

			MasterFileInfo key = new MasterFileInfo(ReportModel, hostModel, fi, directory, hash);
			// The first file for a key is only registered. A second equal file creates the list,
			// and further ones are appended. For example, with three equal files, the first is the
			// master and the list holds two entries.
			if (items.ContainsKey(key)) {
				List<DuplicateFileInfo> value = items[key];
				if (value == null) {
					value = new List<DuplicateFileInfo>();
					value.Add(new DuplicateFileInfo(key.GetHashCode(), hostModel, fi, directory, hash));
					items[key] = value;
				}
				else {
					value.Add(new DuplicateFileInfo(key.GetHashCode(), hostModel, fi, directory, hash));
				}
			}
			else {
				items.Add(key, null);
			}
		}

		protected override void FinalizeProcess(HostModel hostModel, string directory) {
			try {
				DataTableEx dt = CreateDataTable(directory);
				foreach (KeyValuePair<MasterFileInfo, List<DuplicateFileInfo>> kp in items) {
					// Masters without duplicates produce no rows.
					if (kp.Value == null || kp.Value.Count == 0) {
						continue;
					}

					dt.AddRow(kp.Key.ToRow(dt));

					foreach (DuplicateFileInfo dfi in kp.Value) {
						dt.AddRow(dfi.ToRow(dt));
					}

					dt.SortAndOrderByGroups();
				}

				ad.ContentModel.DataTables.Add(dt);
			}
			finally {
				// Clearing in finally empties the dictionary even if building the table fails, so
				// the next directory starts with no groups.
				items.Clear();
			}
		}
	}
}
