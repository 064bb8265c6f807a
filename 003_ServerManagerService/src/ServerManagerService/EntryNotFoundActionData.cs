/*
 * Describes a monitor trigger for expected log entries that were not found. It records the mask,
 * log, filter, time window, and the expected and actual counts, and exposes them as metadata for
 * the composed messages.
 */
using XPlatformShared;
using ServerManagerLibrary;
using System;
using System.Collections.Generic;

namespace ServerManagerService
{
    public class EntryNotFoundActionData : MonitorActionData
    {
        public string Mask;
        public string Log;
        public FilterModel FilterModel;
        public TimeSpan TimeSpan;
        public uint ExpectedCount;
        public int ActualCount;
        
        /// <summary>
        /// The base always receives Triggered as the state, so State stays Triggered while the
        /// level and result state below come from the trigger level.
        /// </summary>
        public EntryNotFoundActionData(TriggerLevelTypes triggerLevel, MonitorModel model, string mask, string log, FilterModel filterModel, TimeSpan ts, uint expectedCount, int actualCount) :
            base(ExecutableState.Triggered, model)
        {
            Mask = mask;
            Log = log;
            this.FilterModel = filterModel;
            TimeSpan = ts;
            ExpectedCount = expectedCount;
            ActualCount = actualCount;

            // These assignments override the values the base chain derived from Triggered;
            // shortMessage replaces the state text set there.
            Level = TriggerLevelHelper.MapToLevel(triggerLevel);
            ResultState = MonitorStatesHelper.Map(triggerLevel);
            shortMessage = Resources.LOG_ENTRY_NOT_FOUND;
        }

        protected override Dictionary<string, object> SimpleMetaData
        {
            get
            {
                var meta = base.SimpleMetaData;

                // Mask and Log are left out when they are empty.
                if (!string.IsNullOrEmpty(Mask))
                    meta.Add(Resources.MASK, Mask);
                if (!string.IsNullOrEmpty(Log))
                    meta.Add(Resources.LOG, Log);
                // A missing filter still produces a Filter entry, showing the NONE text; the time
                // span and both counts are always added.
                var fname = FilterModel != null ? FilterModel.Name : Resources.NONE;
                meta.Add(Resources.FILTER, fname);
                meta.Add(Resources.TIME_SPAN, TimeSpan.ToDetailString());
                meta.Add(Resources.EXPECTED, ExpectedCount.ToString());
                meta.Add(Resources.ACTUAL, ActualCount.ToString());

                return meta;
            }
        }
    }
}
