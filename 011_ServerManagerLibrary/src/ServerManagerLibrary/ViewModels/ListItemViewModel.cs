namespace ServerManagerLibrary
{
    /// <summary>A text of a list being edited in a dialog (the SNMP community window): valid when it is not empty and has no spaces.</summary>
    public class ListItemViewModel : BaseViewModel
    {
        private string name;

        public ListItemViewModel() { }

        public ListItemViewModel(string name)
        {
            this.name = name;
        }

        public string Name
        {
            get => name;
            set
            {
                name = value;
                NotifyPropertyChanged();
            }
        }

        /// <summary>What the dialog tells when the text is not valid.</summary>
        public string ErrorMessage { get; set; }

        public bool Validate() => !string.IsNullOrWhiteSpace(Name) && !Name.Contains(" ");

        public override string ToString() => Name;
    }
}
