/*
 * Keeps the list of file names for one text-log item model and passes each addition or removal on
 * to every filter implementation the base class holds. It creates those implementations as
 * text-log filter implementations.
 */
using ServerManagerLibrary;
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using XPlatformShared;

namespace ServerManagerService
{
    public class TextLogItemModelFilterImpls : BaseLogItemModelFilterImpls<TextLogMonitorBaseItemModel, TextLogEntry>
    {
        public List<string> FileNames { get; private set; } = new List<string>();


        public TextLogItemModelFilterImpls(BaseMonitor monitor, TextLogMonitorBaseItemModel itemModel) : base(monitor, itemModel)
        {
        }

        protected override ILogMonitorFilterImpl<TextLogEntry> CreateFilterImpl(BaseMonitor monitor, TextLogMonitorBaseItemModel itemModel, FilterModel filterModel, FilterModel proximityFilterModel)
        {
            return new TextLogMonitorFilterImpl(monitor, itemModel, filterModel, proximityFilterModel);
        }

        /// <summary>
        /// Duplicates are not checked: adding the same name twice stores it twice and calls
        /// AddChild twice on each filter.
        /// </summary>
        public void AddFile(string fileName)
        {
            FileNames.Add(fileName);
            foreach (ILogMonitorFilterImpl<TextLogEntry> filterImpl in filterImpls.Values)
            {
                filterImpl.AddChild(fileName);
            }
        }

        public void RemoveFile(string fileName)
        {
            // List.Remove drops only the first matching name, but RemoveChild is still called on
            // each filter even when the name was absent.
            FileNames.Remove(fileName);
            foreach (ILogMonitorFilterImpl<TextLogEntry> filterImpl in filterImpls.Values)
            {
                filterImpl.RemoveChild(fileName);
            }
        }
        public bool ContainsFile(string fileName)
        {
            return FileNames.Contains(fileName);
        }
    }
}
