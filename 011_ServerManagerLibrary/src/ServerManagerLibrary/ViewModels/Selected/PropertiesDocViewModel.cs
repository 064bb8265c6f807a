using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace ServerManagerLibrary
{
    /// <summary>
    /// A properties document: DocumentItemTemplateSelector shows it in PropertiesDocView, whose
    /// PropertiesDocSelector picks the view of its kind (host, template, report, schedule, ...). It
    /// edits copies of the objects in its tabs (TabItemSelector picks each tab's view) and stores them
    /// through the service object of their kind when saved: Create for a new one, Update otherwise.
    /// </summary>
    public class PropertiesDocViewModel : DocumentViewModel, IObjectViewModel
    {
        private readonly string objectId;
        private List<byte[]> saved;

        /// <summary>A document that edits no object of the service's kinds.</summary>
        protected PropertiesDocViewModel() : this(null, null, new BasePkNameModel[0]) { }

        protected PropertiesDocViewModel(TreeNodeViewModel node, string objectId, IEnumerable<BasePkNameModel> models) : base(node)
        {
            this.objectId = objectId;
            Models = models.ToList();
            saved = Models.Select(Bytes).ToList();
        }

        /// <summary>The objects edited.</summary>
        public List<BasePkNameModel> Models { get; }

        /// <summary>The tabs, in the order shown.</summary>
        public ObservableCollection<BaseViewModel> TabVMs { get; } = new ObservableCollection<BaseViewModel>();

        /// <summary>True for an object not stored yet, or when a setting differs from what was last stored.</summary>
        public bool IsDirty => Models.Any(m => m.Id == 0) || !Models.Select(Bytes).SequenceEqual(saved, new BytesComparer());

        /// <summary>Stores the objects (a new one takes the id the service gives it); reload shows the explorer again.</summary>
        public async Task Save(bool reload)
        {
            foreach (var model in Models)
            {
                if (model.Id == 0)
                    model.Id = ((BasePkNameModel)await MainViewModel.Instance.InvokeAsync(objectId, "Create", model)).Id;
                else
                    await MainViewModel.Instance.InvokeAsync(objectId, "Update", model);
            }
            saved = Models.Select(Bytes).ToList();
            if (reload)
                await MainViewModel.Instance.LoadExplorerAsync();
        }

        private static byte[] Bytes(BaseModel model)
        {
            using (var ms = new MemoryStream())
            {
                var bw = new BinaryWriter(ms);
                model.SerializeOut(bw);
                bw.Flush();
                return ms.ToArray();
            }
        }

        private class BytesComparer : IEqualityComparer<byte[]>
        {
            public bool Equals(byte[] x, byte[] y) => x.SequenceEqual(y);

            public int GetHashCode(byte[] obj) => obj.Length;
        }
    }

    /// <summary>
    /// The properties document of one object of kind M, shown by its explorer node: it edits a copy
    /// of the node's model. A kind with no tabs of its own shows one list of its settings (the
    /// settings of its type included); a kind made of types offers them while the object is new.
    /// </summary>
    public class PropertiesDocViewModel<M> : PropertiesDocViewModel where M : BaseGroupAssignmentModel
    {
        public PropertiesDocViewModel(BaseGroupAssigmentViewModel<M> node) : this(node, node.Model.Clone<M>()) { }

        /// <summary>Edits the model itself (a copy the caller made), as a dialog does.</summary>
        protected PropertiesDocViewModel(BaseGroupAssigmentViewModel<M> node, M model) : base(node, ((IObjectViewModels)node.Root).ObjectId, new[] { model })
        {
            ShowTabs();
        }

        public M Model => (M)Models[0];

        public string Name
        {
            get => Model.Name;
            set
            {
                Model.Name = value;
                NotifyPropertyChanged();
            }
        }

        /// <summary>The types a new object can be made of; none once it is stored.</summary>
        public virtual IEnumerable<object> AvailableTypes => new object[0];

        /// <summary>The object's type; a new type gives the object the settings of that type.</summary>
        public virtual object Type
        {
            get => null;
            set { }
        }

        protected virtual void AddTabs()
        {
            TabVMs.Add(new ModelFieldsTabViewModel(Resources.GENERAL, Models));
        }

        private void ShowTabs()
        {
            TabVMs.Clear();
            AddTabs();
        }

        /// <summary>Makes the object one of another type and shows the tabs of that type.</summary>
        protected void ChangeType(Action change)
        {
            change();
            ShowTabs();
            NotifyPropertyChanged(nameof(Type));
        }

        /// <summary>The members of enum T that create makes settings for, offered while the object is new.</summary>
        protected IEnumerable<object> TypesWith<T>(Func<T, object> create)
        {
            return Model.IsNew ? Enum.GetValues(typeof(T)).Cast<T>().Where(t => create(t) != null).Cast<object>().ToList() : new List<object>();
        }

        public override string ToString() => Model.Name;
    }
}
