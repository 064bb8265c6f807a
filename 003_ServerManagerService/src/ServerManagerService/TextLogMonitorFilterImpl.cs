/*
 * Filter implementation for text logs that also keeps the list of files it is attached to.
 * AddChild appends without checking for duplicates, and RemoveChild removes one occurrence.
 */
using ServerManagerWindowsLibrary;
using ServerManagerLibrary;
using System.Collections.Generic;

namespace ServerManagerService
{
    public class TextLogMonitorFilterImpl : BaseLogMonitorFilterImpl<TextLogMonitorBaseItemModel, TextLogEntry, TextLogMonitorActionImpl>
    {
        private readonly List<string> fileNames = new List<string>();
        public TextLogMonitorFilterImpl(BaseMonitor monitor, TextLogMonitorBaseItemModel itemModel, FilterModel filterModel, FilterModel proximityFilteModel) : base(monitor, itemModel, filterModel, proximityFilteModel) { }
        protected override TextLogMonitorActionImpl CreateActionImpl(FilterActionModel faModel) { return new TextLogMonitorActionImpl(Monitor, this, faModel); }
        public override void AddChild(string fileName) { fileNames.Add(fileName); }
        public override void RemoveChild(string fileName) { fileNames.Remove(fileName); }
        public bool ContainsFile(string fileName) { return fileNames.Contains(fileName); }
        /// <summary>
        /// Returns the live list, not a copy.
        /// </summary>
        public List<string> FileNames { get { return fileNames; } }
    }
}
