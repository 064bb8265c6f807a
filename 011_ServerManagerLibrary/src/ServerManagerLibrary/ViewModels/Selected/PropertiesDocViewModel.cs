using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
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
            saved = Models.Select(m => m.ToBytes()).ToList();
        }

        /// <summary>The objects edited.</summary>
        public List<BasePkNameModel> Models { get; }

        /// <summary>The tabs, in the order shown.</summary>
        public ObservableCollection<BaseViewModel> TabVMs { get; } = new ObservableCollection<BaseViewModel>();

        /// <summary>True for an object not stored yet, or when a setting differs from what was last stored.</summary>
        public bool IsDirty => Models.Any(m => m.Id == 0) || Models.Where((m, i) => !m.ToBytes().SequenceEqual(saved[i])).Any();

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
            saved = Models.Select(m => m.ToBytes()).ToList();
            if (reload)
                await MainViewModel.Instance.LoadExplorerAsync();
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

        /// <summary>The types (of the model's Type) a new object can be made of, those CreateTypeModel gives settings; none once it is stored.</summary>
        public IEnumerable<object> AvailableTypes => Model.IsNew && TypeProperty != null
            ? Enum.GetValues(TypeProperty.PropertyType).Cast<object>().Where(t => CreateTypeModel(t) != null).ToList()
            : new List<object>();

        /// <summary>The object's type; a new type gives the object the settings of that type (its TypeModel) and the tabs of that type.</summary>
        public object Type
        {
            get => TypeProperty?.GetValue(Model);
            set
            {
                TypeProperty.SetValue(Model, value);
                Model.GetType().GetProperty("TypeModel").SetValue(Model, CreateTypeModel(value));
                ShowTabs();
                NotifyPropertyChanged();
            }
        }

        private System.Reflection.PropertyInfo TypeProperty => Model.GetType().GetProperty("TypeModel") == null ? null : Model.GetType().GetProperty("Type");

        /// <summary>The settings of a type of the kind; null for a type with none (or a kind made of no types).</summary>
        protected virtual object CreateTypeModel(object type) => null;

        protected virtual void AddTabs()
        {
            TabVMs.Add(new ModelFieldsTabViewModel(Resources.GENERAL, Models));
        }

        private void ShowTabs()
        {
            TabVMs.Clear();
            AddTabs();
        }

        public override string ToString() => Model.Name;
    }
}
