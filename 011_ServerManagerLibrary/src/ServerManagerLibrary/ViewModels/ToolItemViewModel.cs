namespace ServerManagerLibrary
{
    /// <summary>A tool pane of the console's dock site (explorer, server output, ...).</summary>
    public abstract class ToolItemViewModel : BaseViewModel
    {
        private bool isOpen = true;

        protected ToolItemViewModel(string title)
        {
            Title = title;
        }

        public string Title { get; }

        public bool IsOpen
        {
            get => isOpen;
            set
            {
                isOpen = value;
                NotifyPropertyChanged();
            }
        }

        public override string ToString() => Title;
    }
}
