namespace ServerManagerLibrary
{
    /// <summary>
    /// A name the console proposes until the user types one: once the user has typed, the
    /// proposal no longer overwrites it.
    /// </summary>
    public class AutoGenerateNameViewModel : BaseViewModel
    {
        private string name;

        public string Name
        {
            get => name;
            set
            {
                name = value;
                NotifyPropertyChanged();
            }
        }

        public bool IsValueSetByUser { get; set; }

        /// <summary>Takes the proposed name unless the user has typed one.</summary>
        public void Propose(string proposal)
        {
            if (!IsValueSetByUser)
                Name = proposal;
        }
    }
}
