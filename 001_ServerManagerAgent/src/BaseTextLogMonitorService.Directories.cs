using ServerManagerLibrary;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using XPlatformShared;

namespace ServerManagerAgent
{
    public abstract partial class BaseTextLogMonitorService<TBaseTemplateLogCollectionModel, TTextLogBaseModel, TItemModel, TItemResultModel>
    {
        /// <summary>
        /// The last result of each file (key: template id and file name), where the next read of
        /// the file goes on from; kept while the agent runs.
        /// </summary>
        private static readonly Dictionary<string, TItemResultModel> lastResults = new Dictionary<string, TItemResultModel>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Reads the files the mask matches in the directory and in every folder below it.
        /// </summary>
        private async Task CheckSubDirectoriesAsync(string directory, string mask, BaseListCollectionResultModel items)
        {
            await CheckDirectoryAsync(directory, mask, items);
            foreach (string subDirectory in Directory.GetDirectories(directory, "*", SearchOption.AllDirectories).OrderBy(i => i))
            {
                await CheckDirectoryAsync(subDirectory, mask, items);
            }
        }

        /// <summary>
        /// Reads each file the mask's file part matches in the directory, from where its last read
        /// stopped, and adds a result per file with the entries kept. A file that fails is
        /// recorded on its result and the next file is read.
        /// </summary>
        private async Task CheckDirectoryAsync(string directory, string mask, BaseListCollectionResultModel items)
        {
            TItemModel itemModel = ((TTextLogBaseModel)(object)tm.TypeModel).Items.First(i => i.Mask == mask);

            foreach (string fileName in Directory.GetFiles(directory, Path.GetFileName(mask)).OrderBy(i => i))
            {
                if (Canceled)
                {
                    throw new OperationCanceledException(Resources.CANCELED);
                }

                string key = t.Id + "|" + fileName;
                TItemResultModel itemRM = CreateItemResultModel(mask, fileName);

                // A file read for the first time has a previous result with no position.
                if (!lastResults.TryGetValue(key, out TItemResultModel previousResultItem))
                {
                    previousResultItem = CreateItemResultModel(mask, fileName);
                }
                try
                {
                    itemRM.Entries = await DownloadLog(itemModel, itemRM, previousResultItem);
                    itemRM.State = ResultState.OK;
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch (Exception e)
                {
                    itemRM.Exception = e;
                    Log(Level.Error, e.Message, fileName);
                }
                itemRM.EndTime = DateTime.Now;
                lastResults[key] = itemRM;
                items.Add(itemRM);
            }
        }
    }
}
