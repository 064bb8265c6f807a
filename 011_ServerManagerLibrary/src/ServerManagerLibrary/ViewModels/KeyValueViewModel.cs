namespace ServerManagerLibrary
{
    /// <summary>A key and its value in the key values window (SelectKeyValueWindow); an edit marks the model to save.</summary>
    public class KeyValueViewModel : BaseViewModel
    {
        public KeyValueViewModel(SelectKeyValueViewModel parentVM, KeyValueModel model)
        {
            ParentVM = parentVM;
            Model = model;
        }

        public SelectKeyValueViewModel ParentVM { get; }

        public KeyValueModel Model { get; }

        /// <summary>The key.</summary>
        public string Name
        {
            get => Model.Name;
            set
            {
                Model.Name = value;
                Model.IsDirty = true;
                NotifyPropertyChanged();
            }
        }

        public string Value
        {
            get => Model.Value;
            set
            {
                Model.Value = value;
                Model.IsDirty = true;
                NotifyPropertyChanged();
            }
        }

        public override string ToString() => Name;
    }
}
