using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace ServerManagerLibrary
{
    /// <summary>
    /// A monitor result made of item results (one per folder, file or disk); its state is the most
    /// severe state of its items.
    /// </summary>
    [Serializable]
    public abstract class BaseListCollectionResultModel : BaseResultModel, IResultModelCollection
    {
        public List<SResultModel> Items { get; set; } = new List<SResultModel>();

        protected BaseListCollectionResultModel()
        {
        }

        protected BaseListCollectionResultModel(BinaryReader br) : base(br)
        {
        }

        /// <summary>A new result that takes over the items, state, message and times of the model.</summary>
        protected BaseListCollectionResultModel(BaseListCollectionResultModel model)
        {
            if (model != null)
            {
                Items.AddRange(model.Items);
                State = model.State;
                Message = model.Message;
                Exception = model.Exception;
                StartTime = model.StartTime;
                EndTime = model.EndTime;
            }
        }

        /// <summary>The item results, by the name the monitors use.</summary>
        public SResultModel[] ResultItems => Items.ToArray();

        public int Count => Items.Count;

        public void Add(SResultModel srm)
        {
            Items.Add(srm);
        }

        public void Add(BaseResultModel resultModel)
        {
            Add(new SResultModel(resultModel));
        }

        /// <summary>
        /// Removes every item result for that key and file.
        /// </summary>
        public void Remove(string key, string fileName)
        {
            Items.RemoveAll(i => IsMatch(i, key, fileName));
        }

        public void Remove(SResultModel srm)
        {
            Items.Remove(srm);
        }

        /// <summary>Removes the item results of the key, whatever their file.</summary>
        public void Remove(string key)
        {
            Items.RemoveAll(i => IsKey(i, key));
        }

        /// <summary>The first item result of the key (whatever its file), or null.</summary>
        public SResultModel Get(string key)
        {
            return Items.FirstOrDefault(i => IsKey(i, key));
        }

        private static bool IsKey(SResultModel srm, string key)
        {
            return srm.ResultModel is BaseItemResultModel irm && string.Equals(irm.Key, key, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The item result for that key and file, or null.
        /// </summary>
        public SResultModel Get(string key, string fileName)
        {
            return Items.FirstOrDefault(i => IsMatch(i, key, fileName));
        }

        /// <summary>The item result for that key and file, or null.</summary>
        public BaseItemResultModel GetResultItemModel(string key, string fileName)
        {
            return Get(key, fileName)?.ResultModel as BaseItemResultModel;
        }

        public T Get<T>(string key, string fileName) where T : BaseItemResultModel
        {
            return Get(key, fileName)?.ResultModel as T;
        }

        /// <summary>
        /// Adds the item result, replacing one with the same key and file.
        /// </summary>
        public void Set(BaseItemResultModel itemResultModel)
        {
            Remove(itemResultModel.Key, itemResultModel.FileName);
            Add(new SResultModel(itemResultModel));
        }

        /// <summary>Adds the item result's envelope, replacing one with the same key and file.</summary>
        public void Set(SResultModel srm)
        {
            if (srm.ResultModel is BaseItemResultModel irm)
            {
                Remove(irm.Key, irm.FileName);
            }
            Add(srm);
        }

        /// <summary>
        /// Sets the state to the most severe effective state of the items (ignored items count as
        /// OK), and ends the run.
        /// </summary>
        public void SetState()
        {
            var state = ResultState.Unknown;
            foreach (var item in Items)
            {
                var itemState = item.ResultModel?.EffectiveState ?? ResultState.Unknown;
                if (itemState == ResultState.Ignore)
                {
                    itemState = ResultState.OK;
                }
                if (itemState > state)
                {
                    state = itemState;
                }
            }
            if (Exception != null && state < ResultState.Error)
            {
                state = ResultState.Error;
            }
            State = state == ResultState.Unknown ? ResultState.OK : state;
            if (!EndTime.HasValue)
            {
                EndTime = DateTime.Now;
            }
        }

        private static bool IsMatch(SResultModel srm, string key, string fileName)
        {
            return srm.ResultModel is BaseItemResultModel irm
                && string.Equals(irm.Key, key, StringComparison.OrdinalIgnoreCase)
                && string.Equals(irm.FileName, fileName, StringComparison.OrdinalIgnoreCase);
        }

        public override void SerializeIn(BinaryReader br)
        {
            base.SerializeIn(br);
            var items = new List<SResultModel>();
            int count = br.ReadInt32();
            for (int i = 0; i < count; i++)
            {
                items.Add(new SResultModel(br));
            }
            Items = items;
        }

        public override void SerializeOut(BinaryWriter bw)
        {
            base.SerializeOut(bw);
            bw.Write(Items.Count);
            foreach (var item in Items)
            {
                item.SerializeOut(bw);
            }
        }
    }
}
