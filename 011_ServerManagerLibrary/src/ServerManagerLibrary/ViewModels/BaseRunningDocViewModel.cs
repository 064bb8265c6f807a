using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;

namespace ServerManagerLibrary
{
    /// <summary>
    /// What the documents of the executables running now share: a service object's StateUpdatedEvent tells when one
    /// starts (its status says running), which adds it, updates it while it runs and takes it away when it ends. A kind
    /// names its object, which item a status is about and the item of a new one.
    /// </summary>
    public abstract class BaseRunningDocViewModel<T> : DocumentViewModel, IDisposable where T : class
    {
        private readonly string objectId;
        private uint subscriptionId;

        protected BaseRunningDocViewModel(string objectId) : base(null)
        {
            this.objectId = objectId;
        }

        /// <summary>The running executables, each with its status.</summary>
        public ObservableCollection<T> ItemVMs { get; } = new ObservableCollection<T>();

        public override void InitializationComplete()
        {
            base.InitializationComplete();
            StartAsync().FireAndForget();
        }

        public async Task StartAsync()
        {
            subscriptionId = await MainViewModel.Instance.SubscribeAsync(objectId, "StateUpdatedEvent",
                args => MainViewModel.Instance.Context.Post(x => OnStateUpdated((uint[])args[0], (MonitorStatusModel)args[1]), null));
        }

        /// <summary>Adds an executable that started (one the explorer knows), updates it while it runs, takes it away when it ends.</summary>
        public void OnStateUpdated(uint[] keyIds, MonitorStatusModel status)
        {
            var item = ItemVMs.FirstOrDefault(i => IsItemOf(i, keyIds));
            if (!status.IsRunning)
            {
                if (item != null)
                    ItemVMs.Remove(item);
                return;
            }
            if (item == null)
            {
                item = CreateItem(keyIds);
                if (item == null)
                    return;
                ItemVMs.Add(item);
            }
            SetStatus(item, status);
        }

        /// <summary>Whether the item is the executable of these keys.</summary>
        protected abstract bool IsItemOf(T item, uint[] keyIds);

        /// <summary>The item of the executable of these keys; null when the explorer does not know it.</summary>
        protected abstract T CreateItem(uint[] keyIds);

        protected abstract void SetStatus(T item, MonitorStatusModel status);

        /// <summary>The document closed: the state changes are no longer sent.</summary>
        public void Dispose() => MainViewModel.Instance.UnSubscribeAsync(objectId, subscriptionId).FireAndForget();
    }
}
