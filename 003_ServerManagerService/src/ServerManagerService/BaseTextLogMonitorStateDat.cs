/*
 * Tracks, for one host and one text-log template, which log files each template item is watched
 * on, and keeps the stored result in step with them. Each entry in the shared list is a set of
 * filters for one item, tied to the files that matched that item's name. Refresh rebuilds the sets
 * from the current host, template and file system, then calls SynchronizeResult to add or drop
 * per-file result items. Every read and write of the list happens under a lock on the list itself,
 * and the lookup methods return copies or new lists so callers never enumerate it directly.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ServerManagerLibrary;
using XPlatformShared;

namespace ServerManagerService
{
    /// <summary>
    /// Base state for text-log monitors; the type parameters pick the template collection model,
    /// the log type model found inside it, and the item model whose Name is used as the key for
    /// filter sets and result items.
    /// </summary>
    public abstract class BaseTextLogMonitorStateDat<TBaseTemplateLogCollectionModel, TTextLogBaseModel, TItemModel> : BaseCollectionMonitorStateDat, ITimerCallback
        where TBaseTemplateLogCollectionModel : BaseTemplateLogCollectionModel
        where TTextLogBaseModel : FileSystemBaseModel<TItemModel>
        where TItemModel : TextLogMonitorBaseItemModel
    {
        /// <summary>
        /// Passed to each FileSystemService that Refresh opens, so file lookups can be cancelled.
        /// </summary>
        private readonly CancellationTokenSource cts;

        public abstract Task OnTimerCallbackAsync(DateTime dt, ISenderLogger logger);
        protected abstract BaseMonitor CreateMonitor(HostModel hostModel, TemplateModel templateModel);
        /// <summary>
        /// Builds the result item that SynchronizeResult adds for one item name and one file,
        /// stamped with the result's new start time.
        /// </summary>
        protected abstract SResultModel CreateResultModel(string key, string fileName, DateTime startTime);
        protected override byte Version { get { return 1; } }
        /// <summary>
        /// Also the lock object for every member here; C# locks are reentrant, so a locked method
        /// may call GetItemModelFilterImpls, which locks again.
        /// </summary>
        protected List<TextLogItemModelFilterImpls> filterImplss = new List<TextLogItemModelFilterImpls>();

        public BaseTextLogMonitorStateDat(HostModel hostModel, TemplateModel templateModel, CancellationTokenSource cts) : base(hostModel, templateModel) { this.cts = cts; }
        public TextLogItemModelFilterImpls[] FilterImpls
        {
            // Returns a snapshot array, so a caller can iterate it while Refresh changes the list.
            get { lock (filterImplss) { return filterImplss.ToArray(); } }
        }
        public override void ResetState()
        {
            base.ResetState();

            lock (filterImplss)
            {
                filterImplss.Clear();
            }
        }
        /// <summary>
        /// Syncs the filter sets with the current host and template: sets of items the template no
        /// longer has go, each item's sets take its current filters, and each file now matching the
        /// item's name gets a set of its own (one gone drops out); an item with no matching file here
        /// (a mask with none yet, or the files of an agent's host) keeps one set with no file. The
        /// result list follows. A deleted host or template clears all sets; a disabled one leaves
        /// them as they are.
        /// </summary>
        public override void Refresh(BaseMonitor monitor)
        {
            lock (filterImplss)
            {
                HostModel hostModel = HostsObject.Instance.dat.GetItem(HostModel.Id);
                TemplateModel templateModel = TemplatesObject.Instance.dat.GetItem(TemplateModel.Id);
                // The host or template was deleted from its store, so no file may stay monitored.
                if (hostModel == null || templateModel == null)
                {
                    filterImplss.Clear();
                    return;
                }
                // Takes the stored copies so the enabled flags and item models read below are
                // current.
                HostModel = hostModel;
                TemplateModel = templateModel;
                var typeModel = (TemplateModel.TypeModel as TBaseTemplateLogCollectionModel)?.TypeModel as TTextLogBaseModel;
                // Leaves the existing sets untouched when execution is off or the template holds
                // no matching log type.
                if (!HostModel.ExecutionEnabledModel.Enabled || !TemplateModel.ExecutionEnabledModel.Enabled || typeModel == null)
                {
                    return;
                }

                // Drops sets of items the template no longer has; sets are matched by item name,
                // not by model instance.
                filterImplss.RemoveAll(impls => typeModel.GetItemModel(impls.ItemModel.Name) == null);
                try
                {
                    using (FileSystemService fss = new FileSystemService(HostModel, cts))
                    {
                        foreach (TItemModel itemModel in typeModel.ItemModels)
                        {
                            // Items implementing IUsePreviousDayModel pass their flag to the file
                            // match; for all other items it is false.
                            List<string> matchingFiles = fss.GetMatchingFiles(itemModel.Name, (itemModel as IUsePreviousDayModel)?.UsePreviousDay ?? false);
                            foreach (TextLogItemModelFilterImpls impls in GetItemModelFilterImpls(itemModel))
                            {
                                // ToArray takes a copy first, because RemoveFile changes the
                                // FileNames list this query reads.
                                foreach (string removal in impls.FileNames.Where(f => !matchingFiles.Contains(f)).ToArray())
                                {
                                    impls.RemoveFile(removal);
                                    MonitorsObject.Instance.ChildItemDeleted(HostModel.Id, CreateNodeModel(TemplateModel, itemModel.Name, removal));
                                }
                            }
                            // A set whose last file was removed is dropped; a set for a file that
                            // still matches keeps its filter state.
                            filterImplss.RemoveAll(impls => impls.ItemModel.Name == itemModel.Name && impls.FileNames.Count == 0);
                            foreach (string matchingFile in matchingFiles)
                            {
                                // A null lookup means no set holds this file yet, so one new set
                                // per file is made and a node is announced for it.
                                if (GetItemModelFilterImpls(itemModel, matchingFile) == null)
                                {
                                    var impls = new TextLogItemModelFilterImpls(monitor, itemModel);
                                    impls.AddFile(matchingFile);
                                    filterImplss.Add(impls);
                                    MonitorsObject.Instance.ChildItemCreated(HostModel.Id, CreateNodeModel(TemplateModel, itemModel.Name, matchingFile));
                                }
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    // A file-system error is logged and the steps below still run on the sets that
                    // are already present.
                    monitor.Log(e);
                }
                foreach (TItemModel itemModel in typeModel.ItemModels)
                {
                    List<TextLogItemModelFilterImpls> implses = GetItemModelFilterImpls(itemModel);
                    foreach (TextLogItemModelFilterImpls impls in implses)
                    {
                        impls.Refresh(monitor, itemModel);
                    }
                    // When nothing matched, one set with no file keeps the item present, so
                    // ContainsItemModel still returns true.
                    if (implses.Count == 0)
                    {
                        filterImplss.Add(new TextLogItemModelFilterImpls(monitor, itemModel));
                    }
                }
                // Runs inside the lock, so it sees the finished list.
                SynchronizeResult();
            }
        }
        /// <summary>
        /// Clears every set and logs one warning; with the list already empty, a repeated trigger
        /// neither logs nor changes anything until Refresh fills it again.
        /// </summary>
        public override void OnScheduleExclusionTriggered(DateTime dt, BaseMonitor monitor)
        {
            lock (filterImplss)
            {
                if (filterImplss.Count > 0)
                {
                    monitor.LogToHistory(Level.Warning, ServerManagerLibrary.Resources.MONITOR_SHUTDOWN_PER_EXCLISION_RULES);
                    filterImplss.Clear();
                }
            }
        }
        /// <summary>
        /// Returns the union of the files across the item's sets, without duplicates and in
        /// first-seen order.
        /// </summary>
        public string[] GetMatchingFiles(TItemModel itemModel)
        {
            List<string> ret = new List<string>();
            lock (filterImplss)
            {
                foreach (TextLogItemModelFilterImpls itemModelFilterImpl in GetItemModelFilterImpls(itemModel))
                {
                    if (itemModelFilterImpl != null)
                    {
                        foreach (string fileName in itemModelFilterImpl.FileNames)
                        {
                            if (!ret.Contains(fileName)) ret.Add(fileName);
                        }
                    }
                }
            }
            return ret.ToArray();
        }
        /// <summary>
        /// True for any set of the item, including a set with no file.
        /// </summary>
        public bool ContainsItemModel(TItemModel itemModel)
        {
            lock (filterImplss)
            {
                List<TextLogItemModelFilterImpls> ret = GetItemModelFilterImpls(itemModel);
                return ret != null && ret.Count > 0;
            }
        }
        public bool ContainsFileName(TItemModel itemModel, string fileName)
        {
            lock (filterImplss)
            {
                foreach (TextLogItemModelFilterImpls itemModelFilterImpl in GetItemModelFilterImpls(itemModel))
                {
                    if (itemModelFilterImpl.FileNames.Contains(fileName)) return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Returns a new list, but the sets in it are the shared instances, so changes made to them
        /// show up in the state.
        /// </summary>
        public List<TextLogItemModelFilterImpls> GetItemModelFilterImpls(TItemModel itemModel)
        {
            List<TextLogItemModelFilterImpls> ret = new List<TextLogItemModelFilterImpls>();
            lock (filterImplss)
            {
                foreach (TextLogItemModelFilterImpls itemModelFilterImpl in filterImplss)
                {
                    if (itemModelFilterImpl.ItemModel.Name == itemModel.Name)
                    {
                        ret.Add(itemModelFilterImpl);
                    }
                }
            }
            return ret;
        }
        /// <summary>
        /// Returns the first set of the item that holds the file, or null; Refresh relies on the
        /// null to decide whether to create a set.
        /// </summary>
        public TextLogItemModelFilterImpls GetItemModelFilterImpls(TItemModel itemModel, string fileName)
        {
            lock (filterImplss)
            {
                TextLogItemModelFilterImpls ret = null;
                foreach (TextLogItemModelFilterImpls itemModelFilterImpl in filterImplss)
                {
                    if (itemModelFilterImpl.ItemModel.Name == itemModel.Name && itemModelFilterImpl.ContainsFile(fileName))
                    {
                        ret = itemModelFilterImpl;
                        break;
                    }
                }
                return ret;
            }
        }
        /// <summary>
        /// Rebuilds the stored list result from the current sets in two passes: result items with
        /// no set that holds their key and file are removed, and for each set that no result item
        /// matches, one new item is added per file. An item whose name equals clientItemModel is
        /// skipped in both passes; with null, as Refresh passes, every item is checked.
        /// </summary>
        private void SynchronizeResult(TItemModel clientItemModel = null)
        {
            // The current result, if any, seeds a new model, and the changes are made on that new
            // model.
            TextLogMonitorResultModel srm = SResultModel?.ResultModel as TextLogMonitorResultModel;
            if (srm == null) srm = new TextLogMonitorResultModel();
            else srm = new TextLogMonitorResultModel(srm);
            srm.StartTime = DateTime.Now;

            bool isChanged = false;
            List<SResultModel> removeSrms = null;
            // Removals are only collected here, because the loop is still enumerating ResultItems.
            foreach (SResultModel srms in srm.ResultItems)
            {
                TextLogMonitorItemResultModel item = srms.ResultModel as TextLogMonitorItemResultModel;
                if (item != null && (clientItemModel == null || clientItemModel.Name != item.Key))
                {
                    bool found = false;
                    foreach (TextLogItemModelFilterImpls maskModelFilterImpl in filterImplss)
                    {
                        if (maskModelFilterImpl.ItemModel.Name == item.Key && maskModelFilterImpl.ContainsFile(item.FileName))
                        {
                            found = true;
                            break;
                        }
                    }
                    if (!found)
                    {
                        if (removeSrms == null) removeSrms = new List<SResultModel>();
                        removeSrms.Add(srms);
                    }
                }
            }
            if (removeSrms != null)
            {
                foreach (SResultModel removeSrm in removeSrms)
                {
                    srm.Remove(removeSrm);
                    isChanged = true;
                }
            }

            List<SResultModel> addSrms = null;
            foreach (TextLogItemModelFilterImpls maskModelFilterImpl in filterImplss)
            {
                if (clientItemModel == null || clientItemModel.Name != maskModelFilterImpl.ItemModel.Name)
                {
                    bool found = false;
                    foreach (SResultModel srms in srm.ResultItems)
                    {
                        TextLogMonitorItemResultModel item = srms.ResultModel as TextLogMonitorItemResultModel;
                        if (item != null && maskModelFilterImpl.ItemModel.Name == item.Key && maskModelFilterImpl.ContainsFile(item.FileName))
                        {
                            found = true;
                            break;
                        }
                    }
                    if (!found)
                    {
                        if (addSrms == null) addSrms = new List<SResultModel>();
                        foreach (string fileName in maskModelFilterImpl.FileNames)
                        {
                            // A set with two files and no matching result item adds two entries,
                            // one per file.
                            addSrms.Add(CreateResultModel(maskModelFilterImpl.ItemModel.Name, fileName, srm.StartTime));
                        }
                    }
                }
            }
            if (addSrms != null)
            {
                foreach (SResultModel addSrm in addSrms)
                {
                    srm.Add(addSrm);
                }
                isChanged = true;
            }
            if (isChanged)
            {
                // The refresh message is written only while the state is at most Warning. For
                // example, 3 files added and 1 removed put 3 under ADDED and 1 under REMOVED,
                // counting entries rather than sets.
                if (srm.State <= ResultState.Warning)
                {
                    int removed = removeSrms != null ? removeSrms.Count : 0;
                    int added = addSrms != null ? addSrms.Count : 0;
                    srm.Message = ServerManagerLibrary.Resources.TEXT_LOG_MONITOR_REFRESH_STATE.AppendKvps(new System.Collections.Generic.Dictionary<string, object> { { ServerManagerLibrary.Resources.ADDED, added }, { ServerManagerLibrary.Resources.REMOVED, removed } });
                }

                // Saved only when something changed.
                Save(null, null, new SResultModel(srm));
            }
        }

        /// <summary>
        /// Builds the tree node announced when a file is added or removed: it carries the template
        /// id, the item name as Key, the full file name, and a caption taken from the UNC path.
        /// </summary>
        private NodeModel CreateNodeModel(TemplateModel templateModel, string key, string fileName)
        {
            return new NodeModel()
            {
                Id = templateModel.Id,
                State = ResultState.OK,
                Key = key,
                FileName = fileName,
                Text = Share.GetCaptionFromUnc(fileName),
                Type = NodeTypes.TextLogMonitorFile
            };
        }
    }
}
