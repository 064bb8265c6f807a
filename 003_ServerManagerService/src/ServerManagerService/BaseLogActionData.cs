/*
 * Passes the entries that a log monitor's rule matched to its actions, and fills their metadata
 * and message tags from them. The constructor copies the entries into an array, so later changes
 * to the caller's list are not seen. The filter name is looked up in the filters store by id on
 * every read. ReplaceTags runs the base replacements first and then fills the log, filter and
 * entry tags.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ServerManagerLibrary;
using XPlatformShared;

namespace ServerManagerService
{
    /// <summary>
    /// What a log monitor's rule tells its actions: the entries that matched, the rule and the
    /// filter implementation they came through. Adds the log, filter and entry count to the
    /// metadata, and the {LOG}, {FILTER} and {ENTRY} tags ({ENTRY}: the first entry's text).
    /// </summary>
    public abstract class BaseLogActionData<E> : MonitorActionData where E : BaseEntry
    {
        protected readonly ILogMonitorFilterImpl<E> filterImpl;
        public FilterActionModel FilterActionModel { get; }
        public E[] Entries { get; }

        protected BaseLogActionData(ExecutableState state, ILogMonitorFilterImpl<E> filterImpl, FilterActionModel filterActionModel, MonitorModel model, List<E> entries)
            : base(state, model)
        {
            this.filterImpl = filterImpl;
            FilterActionModel = filterActionModel;
            // A null list becomes an empty array, so Entries.Length and the first-entry checks
            // below never meet null.
            Entries = entries?.ToArray() ?? new E[0];
        }

        /// <summary>The log the entries come from.</summary>
        public virtual string Log => filterImpl.ItemModelName;

        /// <summary>
        /// A null action model makes FilterId &gt; 0 false, as does an id of 0, so both cases give
        /// null without a store lookup.
        /// </summary>
        public FilterModel FilterModel => FilterActionModel?.FilterId > 0 ? FiltersObject.Instance.dat.GetItem(FilterActionModel.FilterId) : null;
        public string FilterName => FilterActionModel?.FilterId > 0 ? FiltersObject.Instance.dat.GetItem(FilterActionModel.FilterId)?.Name : null;

        protected override Dictionary<string, object> SimpleMetaData
        {
            get
            {
                var meta = base.SimpleMetaData;
                meta[Resources.LOG] = Log;
                // The filter key is left out of the metadata rather than stored as null.
                if (FilterName != null)
                    meta[Resources.FILTER] = FilterName;
                meta[Resources.COUNT] = Entries.Length;
                return meta;
            }
        }

        private static string EntryText(BaseEntry entry)
        {
            switch (entry)
            {
                case SyslogEntry syslogEntry: return syslogEntry.Message;
                case TextLogEntry textLogEntry: return textLogEntry.Message;
                case CBEventLogEntry eventLogEntry: return eventLogEntry.Message;
                // Entry types not listed here fall back to ToString.
                default: return entry.ToString();
            }
        }

        public override string ReplaceTags(string buf, bool iterateItems, bool isHtml)
        {
            buf = base.ReplaceTags(buf, iterateItems, isHtml);
            // A null buffer from the base replacement is returned unchanged.
            if (buf == null)
                return buf;
            var log = Log ?? string.Empty;
            // For HTML output the log name goes through ToHtml before insertion, while {FILTER}
            // below is inserted as is.
            if (buf.Contains("{LOG}"))
                buf = buf.Replace("{LOG}", isHtml ? log.ToHtml(true) : log);
            if (buf.Contains("{FILTER}"))
                buf = buf.Replace("{FILTER}", FilterName ?? string.Empty);
            if (buf.Contains("{ENTRY}"))
            {
                // Only the first entry is used. With three matched entries, {ENTRY} gets only the
                // first one's text, and a null text becomes an empty string.
                var entry = Entries.Length > 0 ? EntryText(Entries[0]) ?? string.Empty : string.Empty;
                buf = buf.Replace("{ENTRY}", isHtml ? entry.ToHtml(true) : entry);
            }
            return buf;
        }
    }
}
