using System;
using System.Threading;
using System.Collections.Generic;
using ServerManagerLibrary;
using ServerManagerWindowsLibrary;
using System.IO;
using XPlatformShared;
using XPlatformShared.IO;
using System.Text;
using System.Threading.Tasks;


namespace ServerManagerService
{
    /// <summary>
    /// Persisted run state for one monitor or report: run times, current result, first and last
    /// triggered results, and the history of earlier triggered results. Also holds a semaphore that
    /// callers use to keep runs from overlapping.
    /// </summary>
    public abstract class BaseStateDat : BaseDat
	{
        /// <summary>
        /// Count of one, so at most one holder runs at a time. It is separate from lock(this),
        /// which only guards fields and saving.
        /// </summary>
        readonly SemaphoreSlim isRunningSemaphoreSlim = new SemaphoreSlim(1, 1);

        const byte BASE_VERSION_0 = 0;
        protected const byte BASE_VERSION_1 = 1;

        const byte VERSION_2          = 2;
		const byte VERSION_3          = 3;
		const byte VERSION_4          = 4;

		/// <summary>
		/// The outer header is stamped with version 1. The real layout version is a second byte (2
		/// to 4) written right after the base data.
		/// </summary>
		protected override byte Version { get { return BASE_VERSION_1; } }
		protected override DatFileTypes FileType { get { return DatFileTypes.AlertState; } }

		public DateTime? LastTimeExecuted { get; set; }
		public DateTime? NextTimeToExecute { get; set; }
		public SResultModel SResultModel { get; set; }
		public bool DropNextRecoveryAction;

		List<SResultModel> previousResultModels = new List<SResultModel>();

        DateTime? startedAt;

        SResultModel firstTriggeredResultModel;

        ///<summary>
        ///the last result seen.  This could be the same as the first result due to a trigger
        ///</summary>
		SResultModel lastTriggeredResultModel;

        /// <summary>
        /// The SResultModel property is always null at this point, so every instance starts with an
        /// empty result until SerializeIn replaces it.
        /// </summary>
        protected BaseStateDat(string fileName) : base(fileName, true)
		{
            if (SResultModel == null)
            {
                SResultModel = new SResultModel();
            }
		}

		public void CreateInstance()
		{
			lock (this)
			{
                string folder = new FileInfo(FileName).Directory.FullName;
                if (!Directory.Exists(folder))
                {
                    Directory.CreateDirectory(folder);
                }

				// FileMode.Create truncates any existing file, so this rewrites the whole state
				// from memory rather than merging with it.
				using (var fs = XFile.Open(FileName, FileMode.Create, FileAccess.Write, FileShare.None))
				using (var bw = new BinaryWriter(fs, Encoding.UTF8))
				{
					SerializeOut(bw);
				}
			}
		}

        public void SetTriggers(SResultModel srm)
        {
            // Stores a copy, so later changes to the caller's object do not alter the saved
            // triggers. The first trigger is kept until ResetState clears it.
            srm = new SResultModel(srm);
            if (firstTriggeredResultModel == null)
			{
				firstTriggeredResultModel = srm;
			}

			lastTriggeredResultModel = srm;
		}

		public SResultModel FirstTriggeredResultModel
        {
            get
            {
                return firstTriggeredResultModel;
            }

            set
            {
                if (value != null)
                {
                    firstTriggeredResultModel = new SResultModel(value);
                }
                else
                {
                    firstTriggeredResultModel = null;
                }
            }
        }

        public SResultModel LastTriggeredResultModel
		{
			get
			{
				return lastTriggeredResultModel;
			}

			set
			{
                if (value != null)
                {
                    lastTriggeredResultModel = new SResultModel(value);
                }
                else
                {
                    lastTriggeredResultModel = null;
                }
            }
		}

		public virtual SResultModel ClearAlertState(string message)
		{
			lock (this)
			{
				// Only clears results at Warning or worse. The history is dropped along with it,
				// so the counts go back to zero.
				if (SResultModel.State >= ResultState.Warning)
				{
					SResultModel.ResultModel.Clear(message);
					ClearPreviousResultModels();
					isDirty = true;
				}

				if (DropNextRecoveryAction)
				{
					DropNextRecoveryAction = false;
					isDirty = true;
				}

				if (isDirty)
				{
					Save();
				}
			}

			return SResultModel;
		}

		//this results in the state starting over
		public virtual void ResetState()
		{
			lock (this)
			{
				FirstTriggeredResultModel = null;
				LastTriggeredResultModel = null;
				ClearPreviousResultModels();
			}
		}

		public void ClearPreviousResultModels()
		{
			// The history list has its own lock, separate from lock(this), so reading the counts
			// does not wait on a save.
			lock (previousResultModels)
			{
				previousResultModels.Clear();
			}
		}

		public void AddResultModel(SResultModel srm)
		{
			lock (previousResultModels)
			{
				// Adds a copy. RemoveTriggeredResult therefore only matches the stored instance
				// (or by SResultModel equality), not the one that was passed in.
				previousResultModels.Add(new SResultModel(srm));
			}
		}

		public void RemoveTriggeredResult(SResultModel srm)
		{
			lock (previousResultModels)
			{
				previousResultModels.Remove(srm);
			}
		}

		public bool ContainsTriggeredResults()
		{
			lock (previousResultModels)
			{
				return (previousResultModels.Count > 0);
			}
		}

		public SResultModel[] PreviousResultModels
		{
			get
			{
				lock (previousResultModels)
				{
					return previousResultModels.ToArray();
				}
			}
		}

        public int WarningCount
        {
            get
            {
                lock (previousResultModels)
                {
                    int count = 0;
                    for (int i = 0; i < previousResultModels.Count; i++)
                    {
                        if (previousResultModels[i].State == ResultState.Warning)
                        {
                            count++;
                        }
                    }

                    return count;
                }
            }
        }
        public int CriticalCount
        {
            get
            {
                lock (previousResultModels)
                {
                    int count = 0;
                    for (int i = 0; i < previousResultModels.Count; i++)
                    {
                        if (previousResultModels[i].State == ResultState.Critical)
                        {
                            count++;
                        }
                    }

                    return count;
                }
            }
        }
        public int ErrorCount
        {
            get
            {
                lock (previousResultModels)
                {
                    int count = 0;
                    for (int i = 0; i < previousResultModels.Count; i++)
                    {
                        if (previousResultModels[i].State == ResultState.Error)
                        {
                            count++;
                        }
                    }

                    return count;
                }
            }
        }
		public int TriggeredResultCount
		{
			get
			{
				lock (previousResultModels)
				{
					return previousResultModels.Count;
				}
			}
		}

		/// <summary>
		/// Drops results whose StartTime is more than ts before now. Example: with ts of 1 hour, a
		/// result started 61 minutes ago is removed. Matches are collected first because a List
		/// cannot be changed while it is being enumerated.
		/// </summary>
		public void RemoveExpiredResults(TimeSpan ts)
		{
			var now = DateTime.Now;
			lock (previousResultModels)
			{
				List<SResultModel> list = null;
				foreach (var srm in previousResultModels)
				{
					if (now.Ticks - srm.StartTime.Ticks > ts.Ticks)
					{
						if (list == null)
						{
							list = new List<SResultModel>();
						}

						list.Add(srm);
					}
				}

				if (list != null)
				{
					foreach (var srm in list)
					{
						previousResultModels.Remove(srm);
					}
				}
			}
		}

        public DateTime? StartedAt
        {
            get
            {
                return startedAt;
            }

            set
            {
                // Every assignment writes the file, even when the value has not changed.
                lock (this)
                {
                    startedAt = value;

                    isDirty = true;

                    Save();
                }
            }
        }

		protected override void SerializeIn(BinaryReader br)
		{
			base.SerializeIn(br);
			var myVersion = version;
			// Files at base version 0 carry no inner version byte and are read as the oldest
			// layout. Their history count is skipped because myVersion stays 0.
			if(version > BASE_VERSION_0)
			{
				myVersion = br.ReadByte();
				if (myVersion < VERSION_2 || myVersion > VERSION_4)
				{
					throw new VersionException(this, version);
				}
			}

			LastTimeExecuted = br.ReadNullableDateTime();
			NextTimeToExecute = br.ReadNullableDateTime();
			// Read order must match SerializeOut exactly: version 4 added startedAt, and version 3
			// added the first and last trigger flags and records.
			if (myVersion > VERSION_3)
			{
				startedAt = br.ReadNullableDateTime();
			}

			DropNextRecoveryAction = br.ReadBoolean();

			SResultModel = new SResultModel(br);
			if (myVersion > VERSION_2)
			{
				if (br.ReadBoolean())
				{
					FirstTriggeredResultModel = new SResultModel(br);
				}

				if (br.ReadBoolean())
				{
					LastTriggeredResultModel = new SResultModel(br);
				}
			}

			if(myVersion >= VERSION_2)
			{
				uint modelsCount = br.ReadUInt32();
				lock (previousResultModels)
				{
					for (ulong idx = 0; idx < modelsCount; idx++)
					{
						previousResultModels.Add(new SResultModel(br));
					}
				}
			}
		}

		protected override void SerializeOut(BinaryWriter bw)
		{
			base.SerializeOut(bw);
			// Always writes the newest layout, so a file read as version 2 or 3 is upgraded the
			// next time it is saved.
			bw.Write(VERSION_4);

			bw.Write(LastTimeExecuted);
			bw.Write(NextTimeToExecute);
			bw.Write(startedAt);

            bw.Write(DropNextRecoveryAction);

			SResultModel.SerializeOut(bw);

			// A boolean presence flag comes before each optional model. SerializeIn relies on that
			// flag to know whether a record follows.
			if (FirstTriggeredResultModel == null)
			{
				bw.Write(false);
			}
			else
			{
				bw.Write(true);
				FirstTriggeredResultModel.SerializeOut(bw);
			}

			if (LastTriggeredResultModel == null)
			{
				bw.Write(false);
			}
			else
			{
				bw.Write(true);
				LastTriggeredResultModel.SerializeOut(bw);
			}

			lock (previousResultModels)
			{
				bw.Write((uint)previousResultModels.Count);
				foreach (var srm in previousResultModels)
				{
					srm.SerializeOut(bw);
				}
			}
        }

        public DateTime DateTime
        {
            get
            {
                return SResultModel.ResultModel.EndTime ?? SResultModel.ResultModel.StartTime;
            }
        }

        public ResultState MonitorState
        {
            get
            {
                return SResultModel.State;
            }
        }

        public byte RawMonitorState
        {
            get
            {
                return (byte)SResultModel.ResultModel.State;
            }
        }

        public string Message
        {
            get
            {
                return SResultModel.ResultModel.DisplayMessage;
            }
        }

        public bool ShouldTrigger(SResultModel resultModel)
        {
            switch (resultModel.State)
            {
                case ResultState.Warning:
                case ResultState.Critical:
                case ResultState.Error:
                    // Triggers only when the new state is worse than the current one, which relies
                    // on the ResultState enum order. A repeat of the same state does not trigger
                    // again.
                    if (MonitorState < resultModel.State)
                    {
                        return true;
                    }
                    break;
            }

            return false;
        }

        /// <summary>
        /// Due when the next time is set, positive and not later than now. A null or non-positive
        /// next time means it never runs.
        /// </summary>
        public bool PendingExecution(DateTime now)
        {
            var nextTime = NextTimeToExecute;
            return nextTime.HasValue && nextTime.Value.Ticks > 0 && nextTime.Value.Ticks <= now.Ticks;
        }

        public void SetNextTime(DateTime? nextTime = null)
        {
            lock (this)
            {
                //have to also check to see if the file exists, since delete only marks it for deletion
                if (File.Exists(FileName))
                {
                    if (NextTimeToExecute == null || NextTimeToExecute != nextTime)
                    {
                        // A new schedule clears startedAt, so a pending start time is not kept
                        // across a reschedule.
                        startedAt = null;
                        NextTimeToExecute = nextTime;

                        isDirty = true;
                        Save();
                    }
                }
                else 
                {
                    NextTimeToExecute = nextTime;
                    CreateInstance();
                }
            }
        }

        public void SetDropNextRecoveryAction(bool value)
        {
            lock (this)
            {
                if (DropNextRecoveryAction != value)
                {
                    DropNextRecoveryAction = value;
                    isDirty = true;
                    Save();
                }
            }
        }

        public void Save(DateTime? startTime, DateTime? nextTime, SResultModel srm, bool saveNextTime = false)
        {
            lock (this)
            {
                // Finishing a run always clears startedAt. A null nextTime leaves
                // NextTimeToExecute unchanged unless saveNextTime forces it to be cleared.
                startedAt = null;
                if (startTime != null)
                {
                    LastTimeExecuted = startTime;
                }

                if (nextTime != null || saveNextTime)
                {
                    NextTimeToExecute = nextTime;
                }

                SResultModel = srm;
                isDirty = true;
                Save();
            }
        }

        public async Task LockAsync(CancellationToken token)
        {
            await isRunningSemaphoreSlim.WaitAsync(token);
        }

        public async Task<bool> LockAsync(int timeout)
        {
            return await isRunningSemaphoreSlim.WaitAsync(timeout);
        }

        /// <summary>
        /// Zero timeout: returns false at once if the lock is already held. Each successful wait
        /// must be paired with UnLock.
        /// </summary>
        public async Task<bool> LockAsync()
        {
            return await isRunningSemaphoreSlim.WaitAsync(0);
        }

        public void Lock(CancellationToken token)
        {
            isRunningSemaphoreSlim.Wait(token);
        }

        /// <summary>
        /// Waits up to 200 ms for the lock.
        /// </summary>
        public bool Lock()
        {
            return Lock(200);
        }

        public bool Lock(int timeout)
        {
            return isRunningSemaphoreSlim.Wait(timeout);
        }

        public void UnLock()
        {
            isRunningSemaphoreSlim.Release();
        }

        /// <summary>
        /// Clears the cached event-log entries on each item so they are not carried into a later
        /// run. Save happens only when the result is a collection.
        /// </summary>
        public void OnStateDisabled()
        {
            var rc = SResultModel.ResultModel as IResultModelCollection;
            if (rc != null)
            {
                foreach (var srm in rc.ResultItems)
                {
                    var eventLogReport = srm.ResultModel as EventLogMonitorItemResultModel;
                    if (eventLogReport != null)
                    {
                        eventLogReport.LastEntries = null;
                        isDirty = true;
                    }
                }

                Save();
            }
        }
    }
}
