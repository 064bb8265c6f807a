/*
 * Collects text-log entries for one filter action and adds context around each match. A rolling
 * cache of earlier entries is flushed into the filtered list when a match arrives, and a countdown
 * appends a set number of following entries. History records are built from the parent filter's
 * item model name.
 */
using ServerManagerLibrary;
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using XPlatformShared;

namespace ServerManagerService
{
    public class TextLogMonitorActionImpl : BaseActionImpl<TextLogEntry>
    {
        readonly TextLogMonitorFilterImpl parent;
        /// <summary>
        /// Following entries still to append after the last match. AddEntry resets it to
        /// FollowingEntryCount on each match, and CacheProximityEntry counts it down.
        /// </summary>
        int proximityCounter;
        public TextLogMonitorActionImpl(BaseMonitor monitor, TextLogMonitorFilterImpl parent,  FilterActionModel faModel) : base(monitor, faModel) {

            this.parent = parent;

        }

        protected override string Mask => parent.ItemModel.Name;

        /// <summary>
        /// A log name is given only when the parent watches exactly one file; with zero or several
        /// files it is null.
        /// </summary>
        protected override string LogName
        {

            get
            {
                if (parent.FileNames.Count == 1) {
                    return parent.FileNames[0];
                }
                return null;
            }
        }

        /// <summary>
        /// Non-empty key-value pairs are appended to the message on the same line, and the record's
        /// end time equals its start time.
        /// </summary>
        public override void LogToHistory(Level level, string message, Dictionary<string, object> kvps)
        {
            if (kvps != null && kvps.Count > 0)
            {
                message = message + " " + kvps.ToLine();
            }
            BaseResultModel resultModel = ResultFactory.Create(ResultTypes.FOLDER_MONITOR, parent.ItemModel.Name);
            resultModel.Message = message;
            resultModel.State = MonitorStatesHelper.MapToState(level);
            resultModel.EndTime = resultModel.StartTime;
            monitor.LogToHistory(new SResultModel(resultModel), false);
        }

        public override MonitorActionData CreateActionData(ExecutableState state, List<TextLogEntry> entries)
        {
            return new TextLogActionData(state, parent, faModel, entries);
        }


        public override void AddEntry(TextLogEntry e)
        {
            FilterActionModel f = faModel;
            if (f != null)
            {
                if (f.IncludePreviousEntries)
                {
                    // If the newest filtered entry is also in the cache, it and every older cached
                    // entry are dropped first so the same entries are not added twice.
                    if (filteredEntries.Count > 0 && proximityEntries.Count > 0)
                    {
                        // Example: with cache [A, B, C] and B as the newest filtered entry,
                        // overlap is 1, so only [C] is added.
                        int overlap = proximityEntries.IndexOf(filteredEntries[filteredEntries.Count - 1]);
                        if (overlap >= 0)
                        {
                            proximityEntries.RemoveRange(0, overlap + 1);
                        }
                    }
                    filteredEntries.AddRange(proximityEntries);
                    proximityEntries.Clear();
                }
                base.AddEntry(e);
                if (f.IncludeFollowingEntries)
                {
                    proximityCounter = f.FollowingEntryCount;
                }
                uint? proximityId = f.ProximityFilterId;
                // Lifted comparison: a null ProximityFilterId is not greater than zero, so the
                // proximity caches are cleared only when an id above zero is set.
                if (proximityId > 0)
                {
                    cacheProximityEntries.Clear();
                    filteredProximityEntries.Clear();
                }
            }

        }

        public override void CacheProximityEntry(TextLogEntry entry)
        {
            FilterActionModel f = faModel;
            if (f != null)
            {
                // The cache holds at most PreviousEntryCount entries and drops the oldest first.
                // Example: count 3 with cache [A, B, C] removes A before adding D.
                if (f.IncludePreviousEntries && f.PreviousEntryCount > 0)
                {
                    while (proximityEntries.Count >= f.PreviousEntryCount)
                    {
                        proximityEntries.RemoveAt(0);
                    }
                    proximityEntries.Add(entry);
                }
                // Following entries go straight into the filtered list until the counter set by
                // the last match reaches zero.
                if (f.IncludeFollowingEntries && proximityCounter > 0)
                {
                    filteredEntries.Add(entry);
                    proximityCounter -= 1;
                }

            }
        }

        protected override TextLogEntry CreateEntryNotFound(TimeSpan timeSpan)
        {
            return new TextLogEntry(timeSpan);
        }



    }
}
