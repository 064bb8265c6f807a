/*
 * Keeps, per monitored item, a list of entries that pair an item model with the files it currently
 * matches, and keeps the stored collection result in step with that list. A subclass's Refresh
 * calls the protected Refresh with its FileSystemBaseModel. That pass drops entries and file names
 * the file system no longer matches, adds one entry per newly matching file, and raises child
 * deleted or created events through MonitorsObject for each file change. After a pass without
 * exceptions, SynchronizeResult builds the RM from the previous one, removes result items that
 * have no matching entry, adds items for entries that lack one, and saves when anything changed.
 * Subclasses supply the result models, the node models and the monitor used when a time-masked
 * file rolls over.
 */
using ServerManagerLibrary;
using System;
using System.Collections.Generic;
using System.Threading;
using ServerManagerWindowsLibrary;


namespace ServerManagerService
{
    public abstract class BaseFileCollectionMonitorStateDat<IM, RM, IRM> : BaseCollectionMonitorStateDat
                                                                            where IM : NameItemModel
                                                                            where RM : BaseListCollectionResultModel
                                                                            where IRM : BaseFileResultModel
    {
        /// <summary>
        /// Each entry holds one item model and its file names. Several entries can share an item
        /// name, because Refresh gives each newly found file its own entry.
        /// </summary>
        protected List<TextLogItemModelImpls<IM>> implss = new List<TextLogItemModelImpls<IM>>();
        /// <summary>
        /// Handed to the FileSystemService that each Refresh pass creates.
        /// </summary>
        private readonly CancellationTokenSource cts;

        public BaseFileCollectionMonitorStateDat(HostModel hostModel, TemplateModel templateModel, CancellationTokenSource cts)
            : base(hostModel, templateModel)
        {
            this.cts = cts;
        }

        /// <summary>
        /// Returns an array copied under the lock, so later changes to the list do not show up in
        /// it.
        /// </summary>
        public TextLogItemModelImpls<IM>[] Impls { get { lock (implss) { return implss.ToArray(); } } }

        /// <summary>
        /// Collects every entry whose item model has the same Name as itemModel. Matching is by
        /// name only, so an entry with no files, such as a placeholder added by Refresh, is
        /// included. Returns an empty list, never null, when nothing matches.
        /// </summary>
        public List<TextLogItemModelImpls<IM>> GetItemModelImpls(IM itemModel)
        {
            List<TextLogItemModelImpls<IM>> imples = new List<TextLogItemModelImpls<IM>>();
            lock (implss)
            {
                foreach (TextLogItemModelImpls<IM> _impls in implss)
                {
                    if (_impls.ItemModel.Name == itemModel.Name)
                        imples.Add(_impls);
                }
            }

            return imples;
        }

        /// <summary>
        /// Returns the first entry with the same item name that contains fileName, or null when
        /// none does.
        /// </summary>
        public TextLogItemModelImpls<IM> GetItemModelImpls(IM itemModel, string fileName)
        {
            lock (implss)
            {
                TextLogItemModelImpls<IM> impls = null;
                foreach (TextLogItemModelImpls<IM> _impls in implss)
                {
                    if (_impls.ItemModel.Name == itemModel.Name && _impls.ContainsFile(fileName))
                    {
                        impls = _impls;
                        break;
                    }
                }

                return impls;
            }
        }

        /// <summary>
        /// Merges the file names of all entries for the item's name, keeping first-seen order and
        /// dropping duplicates; entries holding a.log and a.log, b.log give a.log, b.log.
        /// GetItemModelImpls takes the same lock again on the same thread, which Monitor allows.
        /// </summary>
        public string[] GetMatchingFiles(IM itemModel)
        {
            List<string> matchingFiles = new List<string>();
            lock (implss)
            {
                foreach (TextLogItemModelImpls<IM> impls in GetItemModelImpls(itemModel))
                {
                    if (impls != null)
                    {
                        foreach (string matchingFile in impls.FileNames)
                        {
                            if (!matchingFiles.Contains(matchingFile))
                                matchingFiles.Add(matchingFile);
                        }
                    }
                }
            }
            return matchingFiles.ToArray();
        }

        public abstract void Refresh(BaseMonitor monitor);

        protected abstract RM CreateRM();
        protected abstract RM CreateRM(RM model);

        protected abstract SResultModel CreateSRM(string key, string fileName, DateTime startTime);

        /// <summary>
        /// Reconciles the entries with the files that exist now, in two passes over one
        /// FileSystemService. The first pass removes entries and file names that no longer apply,
        /// and the second adds files not yet tracked. usePreviousDay is read from items that
        /// implement IUsePreviousDayModel and defaults to false. Any exception is logged to monitor
        /// and the method returns before SynchronizeResult, so the stored result is left as it was.
        /// </summary>
        protected void Refresh(BaseMonitor monitor, FileSystemBaseModel<IM> typeModel)
        {
            try
            {
                using (FileSystemService fss = new FileSystemService(HostModel, cts))
                {
                    // update file system
                    List<TextLogItemModelImpls<IM>> removals = null;
                    // Entries to drop are collected here and removed after the loop, because
                    // removing from implss inside this foreach would make its enumerator throw.
                    foreach (TextLogItemModelImpls<IM> impls in implss)
                    {
                        IM itemModel = typeModel.GetItemModel(impls.ItemModel.Name);
                        // The item name no longer resolves in typeModel, so its entry is dropped
                        // with all its files and no per-file delete event is raised.
                        if (itemModel == null)
                        {
                            if (removals == null) removals = new List<TextLogItemModelImpls<IM>>();
                            removals.Add(impls);
                        }
                        // remove impl if the monitored item no longer contains it.
                        else if (!typeModel.ContainsItemModel(impls.ItemModel))
                        {
                            if (removals == null) removals = new List<TextLogItemModelImpls<IM>>();
                            removals.Add(impls);
                        }
                        else
                        {
                            bool usePreviousDay = false;
                            if (itemModel is IUsePreviousDayModel)
                                usePreviousDay = ((IUsePreviousDayModel)itemModel).UsePreviousDay;

                            // get matching files
                            List<string> matchingFiles = fss.GetMatchingFiles(itemModel.Name, usePreviousDay);

                            // cycle through impls's filenames
                            foreach (string removal in impls.FileNames.ToArray())
                            {
                                // The enclosing loop walks a copy of FileNames, since RemoveFile
                                // below changes it. A tracked file that the current match no
                                // longer returns is removed and reported as a deleted child.
                                if (!matchingFiles.Contains(removal))
                                {
                                    // if we have a mask and it is dependent on time to find the correct file it may be due to it passing midnight....  so recalculate to see if a different file is now correct.
                                    if (CBPath.IsDateTimeMask(itemModel.Name) && !usePreviousDay)
                                        CreateMonitor().ExecuteAsync(new object[] { itemModel, removal }).GetAwaiter().GetResult();

                                    // The file is removed only after the monitor call above, which
                                    // blocks through GetAwaiter().GetResult() until the run
                                    // against the old file ends.
                                    impls.RemoveFile(removal);

                                    // CreateNodeModel may return null; then no event is raised,
                                    // but the file is still dropped.
                                    NodeModel nodeModel = CreateNodeModel(TemplateModel, impls.ItemModel.Name, removal);
                                    if (nodeModel != null)
                                        MonitorsObject.Instance.ChildItemDeleted(HostModel.Id, nodeModel);

                                    // An entry left with no files is queued for removal once; the
                                    // Contains check stops a second add when several of its files
                                    // drop out. Entries that were already empty are not caught
                                    // here, because this loop never runs for them.
                                    if (impls.FileNames.Count == 0)
                                    {
                                        if (removals == null) removals = new List<TextLogItemModelImpls<IM>>();
                                        if (!removals.Contains(impls))
                                            removals.Add(impls);
                                    }
                                }
                            }
                        }
                    }

                    if (removals != null)
                    {
                        foreach (TextLogItemModelImpls<IM> removal in removals)
                            implss.Remove(removal);
                    }

                    // look for new files that now exist
                    foreach (IM itemModel in typeModel.ItemModels)
                    {
                        bool usePreviousDay = false;
                        if (itemModel is IUsePreviousDayModel)
                            usePreviousDay = ((IUsePreviousDayModel)itemModel).UsePreviousDay;

                        // get matching files
                        List<string> matchingFiles = fss.GetMatchingFiles(itemModel.Name, usePreviousDay);

                        // A file counts as new only if no entry for the same item name already
                        // holds it. Each new file gets its own entry and a created event.
                        foreach (string matchingFile in matchingFiles)
                        {
                            bool isNew = true;
                            foreach (TextLogItemModelImpls<IM> impls in implss)
                            {
                                if (impls.ItemModel.Name == itemModel.Name && impls.ContainsFile(matchingFile))
                                {
                                    isNew = false;
                                    break;
                                }
                            }

                            if (isNew)
                            {
                                TextLogItemModelImpls<IM> impls = new TextLogItemModelImpls<IM>(itemModel);
                                impls.AddFile(matchingFile);

                                NodeModel nodeModel = CreateNodeModel(TemplateModel, itemModel.Name, matchingFile);
                                if (nodeModel != null)
                                    MonitorsObject.Instance.ChildItemCreated(HostModel.Id, nodeModel);

                                implss.Add(impls);
                            }
                        }

                        // With no matching files, a placeholder entry without files is added if
                        // the item has no entry at all. When not-found errors are ignored this
                        // happens for any name; otherwise only for names that CBPath.IsMask
                        // accepts.
                        if (matchingFiles.Count == 0)
                        {
                            if (!typeModel.IgnoreFileSystemNotFoundErrors)
                            {
                                if (CBPath.IsMask(HostModel, itemModel.Name))
                                {
                                    List<TextLogItemModelImpls<IM>> implses = GetItemModelImpls(itemModel);
                                    if (implses == null || implses.Count == 0)
                                    {
                                        TextLogItemModelImpls<IM> impls = new TextLogItemModelImpls<IM>(itemModel);
                                        implss.Add(impls);
                                    }
                                }
                            }
                            else
                            {
                                List<TextLogItemModelImpls<IM>> implses = GetItemModelImpls(itemModel);
                                if (implses == null || implses.Count == 0)
                                {
                                    TextLogItemModelImpls<IM> impls = new TextLogItemModelImpls<IM>(itemModel);
                                    implss.Add(impls);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                monitor.Log(e);
                return;
            }

            SynchronizeResult();
        }

        protected abstract BaseMonitor CreateMonitor();

        protected abstract NodeModel CreateNodeModel(TemplateModel templateModel, string key, string fileName);

        /// <summary>
        /// Builds this pass's result from the current entries. The previous RM, if any, goes to
        /// CreateRM(rm); otherwise CreateRM() starts a new one. StartTime is set to now before any
        /// new item is created with it. Result items are matched to entries by item name as Key and
        /// by FileName, and Save runs only when an item was removed or the additions list was
        /// created.
        /// </summary>
        private void SynchronizeResult()
        {
            RM rm = SResultModel == null ? null : SResultModel.ResultModel as RM;
            if (rm == null) rm = CreateRM();
            else rm = CreateRM(rm);
            rm.StartTime = DateTime.Now;

            bool save = false;

            // remove irrelevant srms
            List<SResultModel> removals = null;
            // Only items whose ResultModel is an IRM are checked; all others are kept as they are.
            foreach (SResultModel srm in rm.ResultItems)
            {
                IRM irm = srm.ResultModel as IRM;
                if (irm != null)
                {
                    bool found = false;
                    foreach (TextLogItemModelImpls<IM> impls in implss)
                    {
                        if (impls.ItemModel.Name == irm.Key && impls.ContainsFile(irm.FileName))
                        {
                            found = true;
                            break;
                        }
                    }

                    if (!found)
                    {
                        if (removals == null)
                            removals = new List<SResultModel>();
                        removals.Add(srm);
                    }
                }
            }

            if (removals != null)
            {
                foreach (SResultModel removal in removals)
                {
                    rm.Remove(removal);
                    save = true;
                }
            }

            // add srms that are missing
            List<SResultModel> additions = null;
            // An entry counts as present when any one of its files already has a result item. Only
            // entries with none get a new item for each of their file names, all stamped with
            // rm.StartTime. An entry with no files creates the additions list but puts nothing in
            // it.
            foreach (TextLogItemModelImpls<IM> impls in implss)
            {
                bool found = false;
                foreach (SResultModel srm in rm.ResultItems)
                {
                    // This casts to BaseFileResultModel rather than IRM, so any file result can
                    // mark an entry as present, not only the subclass's type.
                    BaseFileResultModel irm = srm.ResultModel as BaseFileResultModel;
                    if (irm != null && impls.ItemModel.Name == irm.Key && impls.ContainsFile(irm.FileName))
                    {
                        found = true;
                        break;
                    }
                }

                if (!found)
                {
                    if (additions == null) additions = new List<SResultModel>();
                    foreach (string fileName in impls.FileNames)
                        additions.Add(CreateSRM(impls.ItemModel.Name, fileName, rm.StartTime));
                }
            }

            if (additions != null)
            {
                foreach (SResultModel addition in additions)
                    rm.Add(addition);
                save = true;
            }

            // save messages with counts
            if (save)
            {
                // The message is only replaced while the run is not yet judged (Running or before). The
                // counts are items, for example 2 files added and 1 removed gives "Added 2,
                // Removed 1".
                if (rm.State <= ResultState.Running)
                {
                    int removalsCount = removals == null ? 0 : removals.Count;
                    int additionsCount = additions == null ? 0 : additions.Count;
                    rm.Message = Resources.DAT_FILE_COLLECTION_REFRESHED_STATE + "  " + new Dictionary<string, object>() { { Resources.ADDED, additionsCount }, { Resources.REMOVED, removalsCount } }.ToLine();
                }
                Save(null, null, new SResultModel(rm), false);
            }
        }
    }
}
