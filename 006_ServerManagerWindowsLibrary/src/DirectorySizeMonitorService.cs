/*
 * Adds up the size, file count and directory count of a monitored directory by walking it through
 * the base directory monitor, then grades those totals against configured limits. Execute starts
 * the walk for one directory, and the ProcessFiles and per-file Process overrides add into one
 * shared item result. FinalizeProcess turns the configured limits into byte thresholds and loads
 * the previous result for delta checks. It then runs the checks critical before warning, and each
 * check that fires stores a MonitorException and a state on the result. If no exception was
 * stored, the result is marked OK and given an end time.
 */
using ServerManagerLibrary;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.IO;
using XPlatformShared;
using Formatting = XPlatformShared.Formatting;
using System.Threading;

namespace ServerManagerWindowsLibrary
{
	/// <summary>
	/// Fixes the four generic model types of the base monitor to the directory-size models, so
	/// every hook below works on DirectorySizeMonitorItemResultModel.
	/// </summary>
	public class DirectorySizeMonitorService : BaseDirectoryMonitorService
		<
			DirectorySizeMonitorModel,
			DirectorySizeMonitorItemModel,
			DirectorySizeMonitorResultModel,
			DirectorySizeMonitorItemResultModel
		>
	{
		/// <summary>
		/// Adds no state of its own; every argument, including the previous result used for delta
		/// checks, goes to the base.
		/// </summary>
		public DirectorySizeMonitorService
		(
			Object sender,
			HostModel h,
			DirectorySizeMonitorModel m,
			SResultModel lastSrm,
			IFileSystemService fsService,
			ISenderLogger l,
			CancellationTokenSource cts
		) : base(sender, h, m, lastSrm, fsService, l, cts)
		{
		}
		/// <summary>
		/// Overrides the base factory hook so the item results it creates are directory-size
		/// results.
		/// </summary>
		protected override DirectorySizeMonitorItemResultModel CreateItemResultModel(string mask, string directory)
		{
			return new DirectorySizeMonitorItemResultModel(mask, directory);
		}
		/// <summary>
		/// Returns the walk's int result, or 0 when the walk throws.
		/// </summary>
		protected async override Task<int> Execute(string directory)
		{
			int result = 0;

			// One result model collects the counts for this whole directory walk; it is keyed by
			// the item model's name and the directory.
			DirectorySizeMonitorItemResultModel rm = new DirectorySizeMonitorItemResultModel(ItemModel.Name, directory);
			try
			{
				// An empty depth string starts the walk at the directory itself.
				result = await Process(directory, String.Empty, rm);
			}
			catch (Exception e)
			{
				// A failure is kept on the result instead of being rethrown, so the caller still
				// gets a result entry for this directory.
				rm.Exception = e;
			}

			// This runs on both the success and the failure path, so each Execute call adds
			// exactly one entry.
			ResultModel.Add(new SResultModel(rm));

			return result;
		}
		protected override Task<int> ProcessFiles(string directory, string depth, DirectorySizeMonitorItemResultModel rm)
		{
			// Counts the directory before the base enumerates its files.
			rm.DirectoryCount++;
			return base.ProcessFiles(directory, depth, rm);
		}

		/// <summary>
		/// Called once for each file item: it adds one to the file count and the item's Size to the
		/// running total. It does nothing asynchronous and finishes through a completed task.
		/// </summary>
		protected override async Task Process(FileSystemItemModel fi, string directory, string depth, DirectorySizeMonitorItemResultModel rm)
		{
			rm.FileCount++;
			rm.DirectorySize += fi.Size;
			await Task.CompletedTask;
		}

		//Needed for management service that ends Directory Size Monitors: 
		public void FinalizeProcessFromManagementServer(string directory, string depth, DirectorySizeMonitorItemResultModel result)
		{
			// Public pass-through so code outside the class hierarchy can run the protected
			// threshold evaluation on a result it holds.
			FinalizeProcess(directory, depth, result);
		}

		protected override void FinalizeProcess(string directory, string depth, DirectorySizeMonitorItemResultModel result)
		{
			// Disk capacity is only looked up on non-Unix hosts whose share is a disk share; in
			// every other case DiskSize is left as it was.
			Share share = new Share(directory);
			if (!Host.IsUnix && share.IsDiskShare)
			{
				// Uses the inherited ManagementScope and sends the disk service's log messages to
				// this service's Log.
				DiskInfoService diskService = new DiskInfoService(ManagementScope, false, (level, message) => { Log(level, message); });
				DiskInfoModel diskInfo = diskService.GetLogicalDisk(share.DriveLetter);
				result.DiskSize = diskInfo.Capacity;
			}

			if (ItemModel.WarningSizeModel.MaxUnits == SizeThresholdUnitTypes.Percent)
			{
				//Only set if Disk Share...
				if (result.DiskSize > 0)
				{
					// Multiplies before dividing so whole-percent limits keep their precision.
					// Example: a 500,000,000,000-byte disk with an 80 percent limit gives
					// 500,000,000,000 * 80 / 100 = 400,000,000,000 bytes, with integer truncation.
					ulong percent = result.DiskSize.Value * (ulong)ItemModel.WarningSizeModel.MaxThreshold / 100;
					result.DirectorySizeWarningThreshold = percent;
				}
			}
			else
			{
				// Other units are converted to bytes by their enum name, for example a threshold
				// of 10 in a gigabyte unit.
				result.DirectorySizeWarningThreshold = Formatting.BinarySize.ConvertToBytes
				(
					ItemModel.WarningSizeModel.MaxThreshold,
					ItemModel.WarningSizeModel.MaxUnits.ToString()
				);
			}

			if (ItemModel.CriticalSizeModel.MaxUnits == SizeThresholdUnitTypes.Percent)
			{
				//Only set if Disk Share...
				if (result.DiskSize > 0)
				{
					ulong percent = result.DiskSize.Value * (ulong)ItemModel.CriticalSizeModel.MaxThreshold / 100;
					result.DirectorySizeCriticalThreshold = percent;
				}
			}
			else
			{
				result.DirectorySizeCriticalThreshold = Formatting.BinarySize.ConvertToBytes
				(
					ItemModel.CriticalSizeModel.MaxThreshold,
					ItemModel.CriticalSizeModel.MaxUnits.ToString()
				);
			}

			// Finds the previous run's result for the same key and file name. When there is none,
			// the current size is used as the last size, so a byte delta comes out as zero.
			DirectorySizeMonitorItemResultModel loadedRM = LastResultModel?.Get<DirectorySizeMonitorItemResultModel>(result.Key, result.FileName);
			ulong lastKnownDirectorySize = loadedRM != null ? loadedRM.DirectorySize : result.DirectorySize;

			// The checks rely on the ResultState order where Critical is above Warning. Each later
			// check runs only while the state is below the level it could set, so a Critical
			// already found is never lowered to Warning.
			if (ItemModel.CriticalSizeModel.MaxEnabled)
			{
				Process(ItemModel.CriticalSizeModel, result, ResultState.Critical);
			}

			if (result.State < ResultState.Warning && ItemModel.WarningSizeModel.MaxEnabled)
			{
				Process(ItemModel.WarningSizeModel, result, ResultState.Warning);
			}

			if (result.State < ResultState.Critical && ItemModel.CriticalSizeModel.DeltaEnabled)
			{
				ProcessDelta(ItemModel.CriticalSizeModel, result, ResultState.Critical, lastKnownDirectorySize);
			}

			if (result.State < ResultState.Warning && ItemModel.WarningSizeModel.DeltaEnabled)
			{
				ProcessDelta(ItemModel.WarningSizeModel, result, ResultState.Warning, lastKnownDirectorySize);
			}

			if (result.State < ResultState.Critical)
			{
				ProcessFileCount(ItemModel.CriticalFileCountModel, result, ResultState.Critical);
			}

			if (result.State < ResultState.Warning)
			{
				ProcessFileCount(ItemModel.WarningFileCountModel, result, ResultState.Warning);
			}

			// A null Exception means no check fired and the walk did not fail; only then is the
			// state forced to OK.
			if (result.Exception == null)
			{
				result.State = ResultState.OK;
				result.EndTime = DateTime.Now;
			}
		}
		/// <summary>
		/// Compares the number of files visited with the configured count using the chosen operand.
		/// An operand that none of the cases handles never fires.
		/// </summary>
		void ProcessFileCount(CountMonitorModel countModel, DirectorySizeMonitorItemResultModel result, ResultState state)
		{
			if (countModel.Enabled)
			{
				bool triggered = false;
				switch (countModel.OperandType)
				{
					case OperandTypes.GreaterThan:
						if (result.FileCount > countModel.Count)
						{
							triggered = true;
						}
						break;
					case OperandTypes.GreaterThanOrEqual:
						if (result.FileCount >= countModel.Count)
						{
							triggered = true;
						}
						break;
					case OperandTypes.LessThan:
						if (result.FileCount < countModel.Count)
						{
							triggered = true;
						}
						break;
					case OperandTypes.LessThanOrEqual:
						if (result.FileCount <= countModel.Count)
						{
							triggered = true;
						}
						break;
					case OperandTypes.Equal:
						if (result.FileCount == countModel.Count)
						{
							triggered = true;
						}
						break;
					case OperandTypes.NotEqual:
						if (result.FileCount != countModel.Count)
						{
							triggered = true;
						}
						break;
				}
				if (triggered)
				{
					result.Threshold = $"{Resources.FILE_COUNT} {countModel.Theshold}";
					switch (state)
					{
						case ResultState.Warning:
							// The count is stored only in the threshold field that matches the
							// level being checked.
							result.FileCountWarningThreshold = countModel.Count;
							break;
						case ResultState.Critical:
							result.FileCountCriticalThreshold = countModel.Count;
							break;
					}

					result.Exception = new MonitorException(Resources.MONITOR_TRIGGERED, new Dictionary<string, object>
					{
						{ Resources.SIZE, result.DirectorySize.ToFileSystemString() },
						{ Resources.FILE_COUNT, result.FileCount.ToIntegerString() },
						{ Resources.LEVEL, state },
						{ Resources.THRESHOLD, result.Threshold }
					});
					result.State = state;
				}
			}
		}
		/// <summary>
		/// Checks the absolute size limit. Percent limits compare the directory's used-percent
		/// against the whole-number threshold, and other units compare bytes against the converted
		/// threshold.
		/// </summary>
		void Process(DiskMonitorSizeModel sizeModel, DirectorySizeMonitorItemResultModel result, ResultState state)
		{
			if (sizeModel.MaxEnabled)
			{
				if (sizeModel.MaxUnits == SizeThresholdUnitTypes.Percent)
				{
					// The cast drops any fraction, so a 79.9 percent limit is compared as 79.
					int pt = (int)sizeModel.MaxThreshold;
					bool triggered = false;
					switch (sizeModel.MaxOperandType)
					{
						case OperandTypes.GreaterThan:
							if (result.DirectorySizePercent > pt)
							{
								triggered = true;
							}
							break;
						case OperandTypes.GreaterThanOrEqual:
							if (result.DirectorySizePercent >= pt)
							{
								triggered = true;
							}
							break;
						case OperandTypes.LessThan:
							if (result.DirectorySizePercent < pt)
							{
								triggered = true;
							}
							break;
						case OperandTypes.LessThanOrEqual:
							if (result.DirectorySizePercent <= pt)
							{
								triggered = true;
							}
							break;
						case OperandTypes.Equal:
							if (result.DirectorySizePercent == pt)
							{
								triggered = true;
							}
							break;
						case OperandTypes.NotEqual:
							if (result.DirectorySizePercent != pt)
							{
								triggered = true;
							}
							break;
					}
					if (triggered)
					{
						result.Threshold = $"{Resources.SIZE} {sizeModel.MaxTheshold}";

						result.Exception = new MonitorException(Resources.MONITOR_TRIGGERED, new Dictionary<string, object>
						{
							{ Resources.SIZE, result.DirectorySize.ToFileSystemString() },
							{ Resources.USED_PERCENT, result.DirectorySizePercentString },
							{ Resources.LEVEL, state },
							{ Resources.THRESHOLD, result.Threshold }
						});
						result.State = state;
						// Returns right away so nothing below can change the state that was just
						// set.
						return;
					}
				}
				else
				{
					ulong size = Formatting.BinarySize.ConvertToBytes(sizeModel.MaxThreshold, sizeModel.MaxUnits.ToString());
					bool triggered = false;
					switch (sizeModel.MaxOperandType)
					{
						case OperandTypes.GreaterThan:
							if (result.DirectorySize > size)
							{
								triggered = true;
							}
							break;
						case OperandTypes.GreaterThanOrEqual:
							if (result.DirectorySize >= size)
							{
								triggered = true;
							}
							break;
						case OperandTypes.LessThan:
							if (result.DirectorySize < size)
							{
								triggered = true;
							}
							break;
						case OperandTypes.LessThanOrEqual:
							if (result.DirectorySize <= size)
							{
								triggered = true;
							}
							break;
						case OperandTypes.Equal:
							if (result.DirectorySize == size)
							{
								triggered = true;
							}
							break;
						case OperandTypes.NotEqual:
							if (result.DirectorySize != size)
							{
								triggered = true;
							}
							break;
					}
					if (triggered)
					{
						result.Threshold = $"{Resources.SIZE} {sizeModel.MaxTheshold}";

						result.Exception = new MonitorException(Resources.MONITOR_TRIGGERED, new Dictionary<string, object>
						{
							{ Resources.SIZE, result.DirectorySize.ToFileSystemString() },
							{ Resources.LEVEL, state },
							{ Resources.THRESHOLD, result.Threshold }
						});
						result.State = state;
					}
				}
			}
		}

		/// <summary>
		/// The change from the last known size fires when its absolute value reaches the threshold.
		/// When the last size is null or 0 nothing is checked, because the lifted comparison with
		/// null is false.
		/// </summary>
		void ProcessDelta(DiskMonitorSizeModel sizeModel, DirectorySizeMonitorItemResultModel result, ResultState state, ulong? lastKnownDirectorySize)
		{
			if (sizeModel.DeltaEnabled && result.State < state)
			{
				if (lastKnownDirectorySize > 0)
				{
					if (sizeModel.DeltaUnits == SizeThresholdUnitTypes.Percent)
					{
						// The change is measured against the new size. Example: last 800 and now
						// 1000 gives 100 * (1 - 0.8) = 20, an increase. Last 1000 and now 800
						// gives 100 * (1 - 1.25) = -25, a decrease. An empty directory gives 100.
						int percent = result.DirectorySize > 0 ? (int)(100 * (1 - ((decimal)lastKnownDirectorySize.Value / result.DirectorySize))) : 100;
						if (Math.Abs(percent) >= (int)sizeModel.DeltaThreshold)
						{
							result.Threshold = sizeModel.DeltaThresholdPercent;

							result.Exception = new MonitorException(Resources.MONITOR_TRIGGERED, new Dictionary<string, object>
						{
							{Resources.SIZE, result.DirectorySizeString},
							{percent >= 0 ? Resources.MONITOR_DELTA_INCREASED : Resources.MONITOR_DELTA_DECREASED, $"{percent}%" },
							{Resources.LEVEL, state},
							{Resources.THRESHOLD, result.Threshold }
						});
							result.State = state;
							return;
						}
					}
					else
					{
						ulong newSize = result.DirectorySize;
						ulong oldSize = lastKnownDirectorySize.Value;
						// When the directory shrank, the unsigned subtraction wraps around. Under
						// default unchecked arithmetic the cast to long then gives the negative
						// difference: new 100 and old 300 gives -200.
						long deltaSize = (long)(newSize - oldSize);
						ulong size = Formatting.BinarySize.ConvertToBytes((ulong)sizeModel.DeltaThreshold, sizeModel.DeltaUnits.ToString());

						if (Math.Abs(deltaSize) >= (long)size)
						{
							// Here the threshold text is built from the delta value and its unit
							// name, while the percent branch uses the model's ready-made percent
							// string.
							result.Threshold = $"{sizeModel.DeltaThreshold} {sizeModel.DeltaUnits}";

							result.Exception = new MonitorException(Resources.MONITOR_TRIGGERED, new Dictionary<string, object>
						{
							{Resources.SIZE, result.DirectorySizeString},
							{Resources.TEMPLATE_DIRECTORY_SIZE_THESHOLD_CHANGE, DeltaDirectorySizeString(deltaSize)},
							{Resources.LEVEL, state},
							{Resources.THRESHOLD, result.Threshold }
						});
							result.State = state;
						}
					}
				}
			}
		}
		/// <summary>
		/// Prints a leading minus sign for a shrink, then the formatted absolute size, because the
		/// binary formatter takes an unsigned value.
		/// </summary>
		string DeltaDirectorySizeString(long deltaSize)
		{
			string deltaSizeString = null;
			if (deltaSize < 0)
			{
				deltaSizeString = "-";
			}
			deltaSizeString += Formatting.BinarySize.Format((ulong)Math.Abs(deltaSize));
			return deltaSizeString;
		}
	}
}
